/*
 * Describes one signal of a CAN message for export: name, comment, unit, CAN ID, byte order,
 * range, bit layout, factor/offset scaling and sampling rate. It can also carry a value table,
 * multiplexing and named attributes. The XML-ignored properties derive from these what a DBC line
 * needs: the sign character, the multiplex marker and the bit size.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CALVETIX.Export.CanDB
{
	public class CanDBSignal
	{
		private string name;

		/// <summary>
		/// Written as repeated Attribute elements. AddAttribute only appends, so attributes with
		/// the same name are all kept.
		/// </summary>
		[XmlElement("Attribute")]
		public List<CanDbAttribute> Attributes = new List<CanDbAttribute>();

		public CanDBSignal() { }

		public CanDBSignal(string name, string comment, string unit, uint canId, ByteOrder byteOrder, Range range,
			DataFormat dataFormat, FactorOffsetScaling scaling, double samplingRate)
		{
			Name = name;
			Comment = comment;
			Unit = unit;
			CanID = canId;
			ByteOrder = byteOrder;
			Range = range;
			DataFormat = dataFormat;
			Scaling = scaling;
			SamplingRate = samplingRate;
		}

		public CanDBSignal(string name, string comment, string unit, uint canId, ByteOrder byteOrder, Range range,
			DataFormat dataFormat, FactorOffsetScaling scaling, double samplingRate, VTabScaling vTabScaling,
			string multiplexIndicator, ulong? multiplexSwitch)
			: this(name, comment, unit, canId, byteOrder, range, dataFormat, scaling, samplingRate)
		{
			// A null table, indicator or switch is left out of the XML, and MultiplexData turns a
			// null indicator into an empty string.
			VTabScaling = vTabScaling;
			MultiplexIndicator = multiplexIndicator;
			MultiplexSwitch = multiplexSwitch;
		}

		[XmlElement("Name")]
		public string Name
		{
			get { return name; }
			set
			{
				// GetConformIdentifier can add a leading '_', so the identifier can be one
				// character longer than the name: "1Speed" becomes "_1Speed". Any identifier over
				// 32 characters is cut to its first 32 for ShortName.
				name = value;
				AdaptedName = CanDbOutputHelpers.GetConformIdentifier(name);
				ShortName = AdaptedName.Length > 32 ? AdaptedName.Remove(32) : AdaptedName;
			}
		}

		[XmlIgnore]
		public string AdaptedName { get; private set; }

		[XmlIgnore]
		public string ShortName { get; set; }

		[XmlElement("Comment")]
		public string Comment { get; set; }

		[XmlElement("Unit")]
		public string Unit { get; set; }

		[XmlElement("ID")]
		public uint CanID { get; set; }

		[XmlElement("ByteOrder")]
		public ByteOrder ByteOrder { get; set; }

		[XmlElement("Range")]
		public Range Range { get; set; }

		[XmlElement("DataFormat")]
		public DataFormat DataFormat { get; set; }

		[XmlElement("Scaling")]
		public FactorOffsetScaling Scaling { get; set; }

		[XmlElement("SamplingRate")]
		public double SamplingRate { get; set; }

		[XmlElement("ValueTable")]
		public VTabScaling VTabScaling { get; set; }

		[XmlElement("MultiplexIndicator")]
		public string MultiplexIndicator { get; set; }

		[XmlElement("MultiplexSwitch")]
		public ulong? MultiplexSwitch { get; set; }

		/// <summary>
		/// Not serialized. It lets a caller carry its own object along with the signal.
		/// </summary>
		[XmlIgnore]
		public object Tag { get; set; }

		/// <summary>"+" for an unsigned, "-" for a signed signal, as a DBC writes it.</summary>
		[XmlIgnore]
		public string Sign
		{
			// DataFormat must be set before this or BitSize is read, because both go through it.
			get { return DataFormat.Signed ? "-" : "+"; }
		}

		/// <summary>What stands between the signal's name and the colon of its DBC line: "M", "m" with the switch value, or nothing.</summary>
		[XmlIgnore]
		public string MultiplexData
		{
			// An indicator of "m" with switch 2 gives "m2". If the switch is null, the
			// concatenation gives just "m". "M" is returned as it is, and a null indicator gives
			// "".
			get { return MultiplexIndicator == "m" ? "m" + MultiplexSwitch : MultiplexIndicator ?? string.Empty; }
		}

		[XmlIgnore]
		public uint BitSize
		{
			get { return DataFormat.BitCount; }
		}

		public void AddAttribute(CanDbAttribute attribute)
		{
			Attributes.Add(attribute);
		}
	}
}
