/*
 * Describes one sending node, with an ID, a name and the CAN messages it transmits, which are
 * written as repeated Message elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CALVETIX.Export.CanDB
{
	public class CanDBCanNode
	{
		private string name;

		public CanDBCanNode()
		{
			TxCanMessageList = new List<CanMessage>();
		}

		public CanDBCanNode(uint id, string name)
			: this()
		{
			ID = id;
			Name = name;
		}

		[XmlElement("ID")]
		public uint ID { get; set; }

		[XmlElement("Name")]
		public string Name
		{
			get { return name; }
			set
			{
				// XmlSerializer also sets the name through this setter, so the unwritten
				// AdaptedName and ShortName come back on reading. ShortName keeps only the first
				// 32 characters.
				name = value;
				AdaptedName = CanDbOutputHelpers.GetConformIdentifier(name);
				ShortName = AdaptedName.Length > 32 ? AdaptedName.Remove(32) : AdaptedName;
			}
		}

		[XmlIgnore]
		public string AdaptedName { get; private set; }

		[XmlIgnore]
		public string ShortName { get; set; }

		[XmlElement("Message")]
		public List<CanMessage> TxCanMessageList { get; set; }
	}
}
