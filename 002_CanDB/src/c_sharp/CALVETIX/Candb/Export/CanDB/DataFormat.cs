/*
 * Gives a signal's bit layout: start bit, data type, bit count and signedness. CanDBSignal takes
 * its sign character and BitSize from it.
 */
using System.Xml.Serialization;

namespace CALVETIX.Export.CanDB
{
	public class DataFormat
	{
		public DataFormat() { }

		public DataFormat(uint startBit, DataType dataType, uint bitCount, bool signed)
		{
			StartBit = startBit;
			DataType = dataType;
			BitCount = bitCount;
			Signed = signed;
		}

		[XmlElement("StartBit")]
		public uint StartBit { get; set; }

		[XmlElement("DataType")]
		public DataType DataType { get; set; }

		[XmlElement("BitCount")]
		public uint BitCount { get; set; }

		[XmlElement("Signed")]
		public bool Signed { get; set; }
	}
}
