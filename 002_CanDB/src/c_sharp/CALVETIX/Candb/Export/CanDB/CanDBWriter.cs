/*
 * Writes a CAN database model as CANdb text to a stream in code page 1252. The public Write(CanDB,
 * bool) drives the export. It first makes node names unique and scans for names longer than 32
 * characters. It then writes the sections in a fixed order: version, BS_, BU_, BO_/SG_, CM_
 * comments, attribute definitions and defaults, BA_ values, VAL_ tables and SIG_VALTYPE_ lines.
 * Every rename is recorded in AdaptedNameMessageList and sets the matching *NameChanged flag; the
 * internal helpers only write lines and depend on this order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using CALVETIX.Export.CanDB.Properties;

namespace CALVETIX.Export.CanDB
{
	public class CanDBWriter : StreamWriter
	{
		#region Constants

		private const int CODEPAGE_ANSI_LATIN_1 = 1252;

		private const string NEW_LINE = "\r\n";

		#endregion

		#region Members

		private const string CANDB_VERSION = @"VERSION ""HIPBNYYYYYYYYYYYYYYYYYYYYYYYYYYY""";

		#endregion

		#region Constructors and finalizers

		/// <summary>
		/// Code page 1252 is not built into .NET Core and later, so the provider must be registered
		/// before the instance constructor calls Encoding.GetEncoding(1252). The static constructor
		/// runs before the first instance is created.
		/// </summary>
		static CanDBWriter()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public CanDBWriter(Stream stream)
			: base(stream, Encoding.GetEncoding(CODEPAGE_ANSI_LATIN_1)) { }

		#endregion

		#region Public properties
		public bool SignalNameChanged { get; private set; }
		public bool MessageNameChanged { get; private set; }
		public bool NodeNameChanged { get; private set; }

		/// <summary>
		/// Created only in Write(CanDB, bool), so the node overload of Write may only run from
		/// there. It holds one formatted resource message per renamed network, node, message or
		/// signal.
		/// </summary>
		public List<string> AdaptedNameMessageList { get; private set; }
		#endregion

		/// <summary>
		/// Makes message names unique within this node and signal names unique across all of the
		/// node's messages, recording each change. Only after that does a second pass write each
		/// BO_ header with the node's short name as sender, followed by its SG_ lines.
		/// </summary>
		internal void Write(CanDBCanNode node, string networkName)
		{
			var uniqueCanMsgDictionary = new Dictionary<string, CanMessage>();
			var uniqueDbSignalDictionary = new Dictionary<string, CanDBSignal>();
			bool nameModified;
			foreach (var canMsg in node.TxCanMessageList)
			{
				// The name is checked before it is added, so the first holder keeps it and later
				// duplicates get a suffix; Add therefore never meets a duplicate key.
				nameModified = CreateUniqueMessageName(canMsg, uniqueCanMsgDictionary);
				uniqueCanMsgDictionary.Add(canMsg.ShortName, canMsg);
				if (nameModified)
				{
					MessageNameChanged = true;
					AdaptedNameMessageList.Add(string.Format(Resources.MESSAGE_NAME_ADAPTED_TO_UNIQUE_NAME, canMsg.Name, canMsg.ShortName));
				}
				else if (!canMsg.ShortName.Equals(canMsg.Name))
				{
					// A message name can differ without a suffix because the Name setter made it
					// conform and cut it to 32 characters.
					MessageNameChanged = true;
					AdaptedNameMessageList.Add(string.Format(Resources.NAME_ADAPTED_TO_CANDB_CONFORM_NAME, canMsg.Name, canMsg.ShortName));
				}
				foreach (var dbSignal in canMsg.Signals)
				{
					nameModified = CreateUniqueSignalName(dbSignal, uniqueDbSignalDictionary);
					uniqueDbSignalDictionary.Add(dbSignal.ShortName, dbSignal);
					if (nameModified)
					{
						SignalNameChanged = true;
						AdaptedNameMessageList.Add(string.Format(Resources.SIGNAL_NAME_ADAPTED_TO_UNIQUE_NAME, dbSignal.Name, dbSignal.ShortName));
					}
					else if (!dbSignal.ShortName.Equals(dbSignal.Name))
					{
						SignalNameChanged = true;
						AdaptedNameMessageList.Add(string.Format(Resources.NAME_ADAPTED_TO_CANDB_CONFORM_NAME, dbSignal.Name, dbSignal.ShortName));
					}
				}
			}

			var nodeName = node.ShortName;

			foreach (var canMsg in node.TxCanMessageList)
			{
				// Dlc falls back to the used bits rounded up to bytes when the message has no
				// fixed DLC.
				WriteLine(@"BO_ {0} {1}: {2} {3}", CanDbOutputHelpers.GetAdjustedCanID(canMsg), canMsg.ShortName, canMsg.Dlc, nodeName);
				foreach (var signal in canMsg.Signals)
				{
					Write(signal, networkName);
				}
			}
			WriteLine("");
		}

		internal void Write(CanDBSignal signal, string networkName)
		{
			// Placeholder {10} puts the multiplex data right after the name, and byte order is
			// written as its enum number (Motorola 0, Intel 1). The network name is appended as
			// receiver. InvariantCulture keeps a dot as decimal separator, so a factor is written
			// as 0.1 rather than 0,1.
			string signalFormat = " SG_ {0} {10}: {1}|{2}@{3}{4} ({5},{6}) [{7}|{8}] " + "\"{9}\" " + networkName;

			var culture = CultureInfo.InvariantCulture;

			WriteLine(signalFormat, signal.ShortName, signal.DataFormat.StartBit, signal.DataFormat.BitCount, (int)signal.ByteOrder, signal.Sign, signal.Scaling.Factor.ToString(culture),
				signal.Scaling.Offset.ToString(culture), signal.Range.Min.ToString(culture), signal.Range.Max.ToString(culture), signal.Unit, signal.MultiplexData);
		}

		/// <summary>
		/// An extended id gets the top bit set and is written in decimal: 0x123 becomes 2147483939.
		/// Double quotes in the comment become single quotes so the quoted text stays closed.
		/// </summary>
		internal void WriteComment(CanDBSignal signal, bool isExtended)
		{
			var canID = signal.CanID;

			if (isExtended)
			{
				canID |= CanMessage.extendedIdBit;
			}

			WriteLine("CM_ SG_ {0} {1} \"{2}\";", canID, signal.ShortName, signal.Comment.Replace('\"', '\''));
		}

		public void WriteSampleRate(CanMessage msg)
		{
			if (msg.SampleRate > 0)
			{
				// The uint cast truncates: rate 20 gives 50 and 50000, rate 3 gives 333 and
				// 333333. A rate of zero or less writes nothing.
				var sampleRate = (uint)(1000.0 / msg.SampleRate);
				var canId = CanDbOutputHelpers.GetAdjustedCanID(msg);
				WriteLine("BA_ \"GenMsgCycleTime\" BO_ {0} {1};", canId, sampleRate);
				sampleRate = (uint)(1000000.0 / msg.SampleRate);
				WriteLine("BA_ \"GenMsgCycleTimeus\" BO_ {0} {1};", canId, sampleRate);
			}
		}

		internal void WriteMessageComments(CanMessage msg)
		{
			var canId = CanDbOutputHelpers.GetAdjustedCanID(msg);

			if (!string.IsNullOrEmpty(msg.Comment))
			{
				WriteLine(@"CM_ BO_ {0} ""{1}"";", canId, msg.Comment.Replace('\"', '\''));
			}
		}

		internal void WriteSignalComments(CanMessage msg)
		{
			var canId = CanDbOutputHelpers.GetAdjustedCanID(msg);

			foreach (var signal in msg.Signals)
			{
				if (!string.IsNullOrEmpty(signal.Comment))
				{
					WriteLine(@"CM_ SG_ {0} {1} ""{2}"";", canId, signal.ShortName, signal.Comment.Replace('\"', '\''));
				}
			}
		}

		internal void WriteMessageLongNames(CanMessage msg)
		{
			var canId = CanDbOutputHelpers.GetAdjustedCanID(msg);

			// Only names over 32 characters need the long-symbol attribute, because ShortName was
			// cut to 32; the quoted value carries the full conform name.
			if (msg.AdaptedName.Length > 32)
			{
				WriteLine(@"BA_ ""SystemMessageLongSymbol"" BO_ {0} ""{1}"";", canId, msg.AdaptedName);
			}
		}

		internal void WriteSignalLongNames(CanMessage msg)
		{
			var canId = CanDbOutputHelpers.GetAdjustedCanID(msg);

			foreach (var signal in msg.Signals)
			{
				if (signal.AdaptedName.Length > 32)
				{
					WriteLine(@"BA_ ""SystemSignalLongSymbol"" SG_ {0} {1} ""{2}"";", canId, signal.ShortName, signal.AdaptedName);
				}
			}
		}

		internal void WriteSignalVTabs(CanMessage msg)
		{
			var canId = CanDbOutputHelpers.GetAdjustedCanID(msg);

			foreach (var signal in msg.Signals)
			{
				var scaling = signal.VTabScaling;

				if (scaling != null && scaling.Count > 0)
				{
					// Write without a newline starts the VAL_ line; WriteVTabEntries appends the
					// value/text pairs in reverse index order and closes it with ';'. Signals with
					// a null or empty table are skipped.
					Write("VAL_ {0} {1}", canId, signal.ShortName);
					WriteVTabEntries(scaling, (int)signal.BitSize);
				}
			}
		}

		private void WriteVTabEntries(VTabScaling scaling, int signalBitSize)
		{
			for (var i = scaling.Count - 1; i >= 0; i--)
			{
				var x = scaling.Numbers[i];
				Write(" {0} \"{1}\"", x, scaling.GetText(x).Replace('\"', '\''));
			}

			WriteLine(";");
		}

		internal void WriteSampleRates(CanDBCanNode node)
		{
			foreach (var canMsg in node.TxCanMessageList)
			{
				WriteSampleRate(canMsg);
			}
		}

		internal void WriteFloatSignalTypes(CanMessage canMsg)
		{
			foreach (var signal in canMsg.Signals)
			{
				if (signal.DataFormat.DataType == DataType.Float32 || signal.DataFormat.DataType == DataType.Float64)
				{
					// Only float signals get this line; the type code is BitCount / 32, so 32 bits
					// give 1 and 64 give 2.
					WriteLine("SIG_VALTYPE_ " + CanDbOutputHelpers.GetAdjustedCanID(canMsg) + " " + signal.ShortName + " : " + signal.DataFormat.BitCount / 32 + ";");
				}
			}
		}

		#region Public methods

		public void Write(CanDB canDb, bool includeSampleRates)
		{
			try
			{
				AdaptedNameMessageList = new List<string>();

				// The network name is made conform but not made unique; it heads BU_ and is the
				// receiver on every SG_ line.
				var networkName = CanDbOutputHelpers.GetConformIdentifier(canDb.NetworkName);
				if (networkName != canDb.NetworkName)
				{
					AdaptedNameMessageList.Add(string.Format(Resources.NAME_ADAPTED_TO_CANDB_CONFORM_NAME, canDb.NetworkName, networkName));
				}
				var uniqueNodeDictionary = new Dictionary<string, CanDBCanNode>();
				foreach (var node in canDb.Nodes)
				{
					var nameModified = CreateUniqueNodeName(node, uniqueNodeDictionary);
					uniqueNodeDictionary.Add(node.ShortName, node);
					if (nameModified)
					{
						AdaptedNameMessageList.Add(string.Format(Resources.NODE_NAME_ADAPTED_TO_UNIQUE_NAME, node.Name, node.ShortName));
						NodeNameChanged = true;
					}
					else if (!node.ShortName.Equals(node.Name))
					{
						NodeNameChanged = true;
						AdaptedNameMessageList.Add(string.Format(Resources.NAME_ADAPTED_TO_CANDB_CONFORM_NAME, node.Name, node.ShortName));
					}
				}
				// These flags decide whether long-symbol definitions, defaults and values are
				// written at all. Messages are no longer scanned once both the message and signal
				// flags are set.
				bool hasLongSignalNames = false;
				bool hasLongMessageNames = false;
				bool hasLongNodeNames = false;

				foreach (var node in canDb.Nodes)
				{
					if (node.AdaptedName.Length > 32)
					{
						hasLongNodeNames = true;
						if (hasLongSignalNames && hasLongMessageNames)
						{
							break;
						}
					}
					if (hasLongSignalNames && hasLongMessageNames)
					{
						continue;
					}
					foreach (var message in node.TxCanMessageList)
					{
						if (message.AdaptedName.Length > 32)
						{
							hasLongMessageNames = true;
						}
						if (!hasLongSignalNames)
						{
							foreach (var signal in message.Signals)
							{
								if (signal.AdaptedName.Length > 32)
								{
									hasLongSignalNames = true;
									break;
								}
							}
							if (hasLongSignalNames && hasLongMessageNames)
							{
								break;
							}
						}
					}
				}

				WriteLine(CANDB_VERSION + NEW_LINE);
				WriteLine("BS_: " + NEW_LINE);

				// BU_ lists the network name first, then each unique node short name, separated by
				// spaces.
				String networkNames = networkName;
				foreach (var nodeNameKey in uniqueNodeDictionary.Keys)
				{
					networkNames = networkNames + " " + nodeNameKey;
				}
				WriteLine("BU_: " + networkNames);
				WriteLine(NEW_LINE);

				// This pass also renames messages and signals, so it must come before the comment
				// and attribute sections, which print ShortName.
				foreach (var node in canDb.Nodes)
				{
					Write(node, networkName);
				}

				WriteLine(String.Empty);

				foreach (var node in canDb.Nodes)
				{
					foreach (var canMsg in node.TxCanMessageList)
					{
						WriteMessageComments(canMsg);
					}

					foreach (var canMsg in node.TxCanMessageList)
					{
						WriteSignalComments(canMsg);
					}
				}

				WriteLine(string.Empty);
				// Baudrate is always defined; cycle-time attributes are defined only when sample
				// rates are requested, which matches the BA_ values written below.
				WriteLine(@"BA_DEF_        ""Baudrate"" INT 0 1000000;");
				if (includeSampleRates)
				{
					WriteLine(@"BA_DEF_ BO_    ""GenMsgSendType"" STRING;");
					WriteLine(@"BA_DEF_ BO_    ""GenMsgCycleTime"" INT 1 1000;");
					WriteLine(@"BA_DEF_ BO_    ""GenMsgCycleTimeus"" INT 1000 1000000;");
				}
				if (hasLongSignalNames)
				{
					WriteLine(@"BA_DEF_ SG_    ""SystemSignalLongSymbol"" STRING;");
				}
				if (hasLongMessageNames)
				{
					WriteLine(@"BA_DEF_ BO_    ""SystemMessageLongSymbol"" STRING;");
				}
				if (hasLongNodeNames)
				{
					WriteLine(@"BA_DEF_ BU_    ""SystemNodeLongSymbol"" STRING;");
				}

				WriteLine(string.Empty);
				// Defaults are written under the same conditions as the definitions above, so each
				// default has a definition.
				WriteLine(@"BA_DEF_DEF_    ""Baudrate"" " + canDb.Baudrate + ";");
				if (includeSampleRates)
				{
					WriteLine(@"BA_DEF_DEF_    ""GenMsgSendType"" ""cyclic"";");
					WriteLine(@"BA_DEF_DEF_    ""GenMsgCycleTime"" 100;");
					WriteLine(@"BA_DEF_DEF_    ""GenMsgCycleTimeus"" 100000;");
				}
				if (hasLongSignalNames)
				{
					WriteLine(@"BA_DEF_DEF_    ""SystemSignalLongSymbol"" """";");
				}
				if (hasLongMessageNames)
				{
					WriteLine(@"BA_DEF_DEF_    ""SystemMessageLongSymbol"" """";");
				}
				if (hasLongNodeNames)
				{
					WriteLine(@"BA_DEF_DEF_    ""SystemNodeLongSymbol"" """";");
				}
				WriteLine(string.Empty);

				WriteLine(@"BA_ ""Baudrate"" " + canDb.Baudrate + ";");
				if (includeSampleRates)
				{
					foreach (var node in canDb.Nodes)
					{
						WriteSampleRates(node);
					}
				}
				if (hasLongNodeNames)
				{
					foreach (var node in canDb.Nodes)
					{
						// The 32-character test is repeated because the flag only says that some
						// node exceeds it.
						if (node.AdaptedName.Length > 32)
						{
							WriteLine(@"BA_ ""SystemNodeLongSymbol"" BU_ {0} ""{1}"";", node.ShortName, node.AdaptedName);
						}
					}
				}

				if (hasLongMessageNames)
				{
					foreach (var node in canDb.Nodes)
					{
						foreach (var msg in node.TxCanMessageList)
						{
							WriteMessageLongNames(msg);
						}
					}
				}
				if (hasLongSignalNames)
				{
					foreach (var node in canDb.Nodes)
					{
						foreach (var msg in node.TxCanMessageList)
						{
							WriteSignalLongNames(msg);
						}
					}
				}

				WriteLine(string.Empty);
				foreach (var node in canDb.Nodes)
				{
					foreach (var msg in node.TxCanMessageList)
					{
						WriteSignalVTabs(msg);
					}
				}

				WriteLine(string.Empty);
				foreach (var node in canDb.Nodes)
				{
					foreach (var msg in node.TxCanMessageList)
					{
						WriteFloatSignalTypes(msg);
					}
				}

				WriteLine(string.Empty);
				Flush();
			}
			catch (Exception ex)
			{
				// Flush is skipped on failure. The original exception is kept as the inner
				// exception, and a line break is appended to its message.
				throw new ApplicationException(ex.Message + NEW_LINE, ex);
			}
		}

		/// <summary>
		/// Builds name_idx with at most 32 characters by cutting the name to make room for the
		/// suffix. 'Speed' with 3 gives 'Speed_3'; a 40-character name with 12 keeps 29 characters
		/// plus '_12'.
		/// </summary>
		private string CreateValidCanDBIdentifier(string name, int idx)
		{
			var namePostfix = "_" + idx;
			var length = Math.Max(0, Math.Min(name.Length, 32 - namePostfix.Length));
			return name.Substring(0, length) + namePostfix;
		}
		/// <summary>
		/// Rebuilds from the original ShortName with suffixes 1, 2, 3 until the dictionary lacks
		/// the candidate, stores the result in ShortName and returns true if a suffix was needed.
		/// With 'ECU' and 'ECU_1' taken, another 'ECU' becomes 'ECU_2'.
		/// </summary>
		private bool CreateUniqueNodeName(CanDBCanNode node, Dictionary<string, CanDBCanNode> nodeNames)
		{
			var nodeName = node.ShortName;
			var nameModified = false;
			int i = 1;
			while (nodeNames.ContainsKey(node.ShortName))
			{
				node.ShortName = CreateValidCanDBIdentifier(nodeName, i);
				i += 1;
				nameModified = true;
			}
			return nameModified;
		}

		/// <summary>
		/// Same suffix loop as for nodes; the dictionary passed in is per node, so equal names in
		/// different nodes stay.
		/// </summary>
		private bool CreateUniqueMessageName(CanMessage msg, Dictionary<string, CanMessage> msgNames)
		{
			var msgName = msg.ShortName;
			var nameModified = false;
			int i = 1;
			while (msgNames.ContainsKey(msg.ShortName))
			{
				msg.ShortName = CreateValidCanDBIdentifier(msgName, i);
				i += 1;
				nameModified = true;

			}
			return nameModified;
		}
		/// <summary>
		/// Same suffix loop; the dictionary spans all messages of one node.
		/// </summary>
		private bool CreateUniqueSignalName(CanDBSignal sig, Dictionary<string, CanDBSignal> sigNames)
		{
			bool nameModified = false;
			var sigName = sig.ShortName;
			int i = 1;
			while (sigNames.ContainsKey(sig.ShortName))
			{
				sig.ShortName = CreateValidCanDBIdentifier(sigName, i);
				i += 1;
				nameModified = true;
			}
			return nameModified;
		}
		#endregion
	}
}
