/*
 * Holds the linear scaling of a signal, a factor and an offset, each written as its own XML
 * element.
 */
using System.Xml.Serialization;

namespace CALVETIX.Export.CanDB
{
	public class FactorOffsetScaling
	{
		public FactorOffsetScaling() { }

		public FactorOffsetScaling(double factor, double offset)
		{
			Factor = factor;
			Offset = offset;
		}

		[XmlElement("Factor")]
		public double Factor { get; set; }

		[XmlElement("Offset")]
		public double Offset { get; set; }
	}
}
