/*
 * Writes a whole CanDB tree to the given stream as XML with a CanDB root element.
 */
using System.IO;
using System.Xml.Serialization;

namespace CALVETIX.Export
{
	public static class XMLCanDbWriter
	{
		public static void Write(Stream stream, CanDB.CanDB canDb)
		{
			new XmlSerializer(typeof(CanDB.CanDB)).Serialize(stream, canDb);
		}
	}
}
