/*
 * Holds the minimum and maximum of a signal's value, written as Min and Max elements.
 */
using System.Xml.Serialization;

namespace CALVETIX.Export.CanDB
{
	public class Range
	{
		public Range() { }

		public Range(double min, double max)
		{
			Min = min;
			Max = max;
		}

		[XmlElement("Min")]
		public double Min { get; set; }

		[XmlElement("Max")]
		public double Max { get; set; }
	}
}
