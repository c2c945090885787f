/*
 * Holds one named attribute whose value is either text or a number, with Name written as an XML
 * attribute.
 */
using System.Xml.Serialization;

namespace CALVETIX.Export.CanDB
{
	public class CanDbAttribute
	{
		public CanDbAttribute() { }

		public CanDbAttribute(string name, string value)
		{
			Name = name;
			StringValue = value;
		}

		public CanDbAttribute(string name, double value)
		{
			Name = name;
			Value = value;
		}

		[XmlAttribute("Name")]
		public string Name { get; set; }

		[XmlElement("StringValue")]
		public string StringValue { get; set; }

		/// <summary>
		/// Always written, as 0 after the text constructor, while a null StringValue is left out.
		/// </summary>
		[XmlElement("Value")]
		public double Value { get; set; }
	}
}
