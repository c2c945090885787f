/*
 * Holds one CAN network for export: its name, baud rate and nodes. XmlSerializer writes the nodes
 * as repeated Node elements under a CanDB root.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CALVETIX.Export.CanDB
{
	[XmlRoot("CanDB")]
	public class CanDB
	{
		public CanDB()
		{
			Nodes = new List<CanDBCanNode>();
		}

		public CanDB(string networkName, uint baudrate)
			: this()
		{
			NetworkName = networkName;
			Baudrate = baudrate;
		}

		[XmlElement("NetworkName")]
		public string NetworkName { get; set; }

		[XmlElement("Baudrate")]
		public uint Baudrate { get; set; }

		[XmlElement("Node")]
		public List<CanDBCanNode> Nodes { get; set; }

		public void AddNode(string name, List<CanMessage> messages)
		{
			// The new node's ID is the count before adding, so IDs run 0, 1, 2 as nodes are
			// appended.
			var node = new CanDBCanNode((uint)Nodes.Count, name);
			node.TxCanMessageList.AddRange(messages);
			Nodes.Add(node);
		}
	}
}
