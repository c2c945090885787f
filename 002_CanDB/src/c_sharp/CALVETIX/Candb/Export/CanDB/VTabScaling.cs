/*
 * Add keeps the two lists in step, and the serializer writes all Number elements first, then all
 * Text elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CALVETIX.Export.CanDB
{
	/// <summary>A value table: raw values in ascending order, each with its text.</summary>
	public class VTabScaling
	{
		[XmlElement("Number")]
		public List<long> Numbers = new List<long>();

		[XmlElement("Text")]
		public List<string> Texts = new List<string>();

		[XmlIgnore]
		public int Count
		{
			get { return Numbers.Count; }
		}

		public void Add(long number, string text)
		{
			// BinarySearch needs Numbers sorted. A found number only has its text replaced.
			// Otherwise ~i is the insertion index: adding 5 to [1, 9] gives i = -2 and ~i = 1, so
			// [1, 5, 9].
			var i = Numbers.BinarySearch(number);
			if (i >= 0)
			{
				Texts[i] = text;
				return;
			}
			Numbers.Insert(~i, number);
			Texts.Insert(~i, text);
		}

		public string GetText(long number)
		{
			return Texts[Numbers.IndexOf(number)];
		}
	}
}
