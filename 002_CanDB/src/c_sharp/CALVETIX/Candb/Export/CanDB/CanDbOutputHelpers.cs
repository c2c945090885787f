using System.Text;

namespace CALVETIX.Export.CanDB
{
	public static class CanDbOutputHelpers
	{
		/// <summary>A DBC identifier: letters, digits and '_' only, not starting with a digit.</summary>
		public static string GetConformIdentifier(string name)
		{
			var identifier = new StringBuilder();
			foreach (var c in name ?? string.Empty)
			{
				var conform = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
				identifier.Append(conform ? c : '_');
			}
			if (identifier.Length > 0 && char.IsDigit(identifier[0]))
			{
				identifier.Insert(0, '_');
			}
			return identifier.ToString();
		}

		public static byte GetBitLength(DataType dataType)
		{
			switch (dataType)
			{
				case DataType.UInt8:
				case DataType.SInt8:
					return 8;
				case DataType.UInt16:
				case DataType.SInt16:
					return 16;
				case DataType.UInt32:
				case DataType.SInt32:
				case DataType.Float32:
					return 32;
				default:
					return 64;
			}
		}

		/// <summary>The CAN ID as a DBC writes it: bit 31 set for an extended frame.</summary>
		public static uint GetAdjustedCanID(CanMessage msg)
		{
			return msg.IsExtended ? msg.CanID | CanMessage.extendedIdBit : msg.CanID;
		}
	}
}
