/*
 * Tests of the CAN database exports. A small node tree holds a standard message and an imported
 * multiplexed message; it is exported through the connector's extension to DBC text and to XML,
 * and the written lines or elements are checked. The DBC writer is also driven directly on a
 * hand-built database, to check name adaptation, comments, value tables, extended IDs and float
 * signals. Further tests cover the error texts for an empty tree, an unwritable path and a failed
 * export, and check that every resource string has text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using CALVETIX.Export.CanDB;
using CALVETIX.IPEmotion.Acquisition.MalApi;
using Xunit;
using static CanSend.Tests.Tree;
using CanDbResources = CALVETIX.Export.CanDB.Properties.Resources;
using Resources = CanSend.Configuration.Properties.Resources;
using Types = CALVETIX.Shared.Types;

namespace CanSend.Tests
{
    public class ExportTests
    {
        /// <summary>A standard message with an Intel and a Motorola signal, and an imported message multiplexed on its first byte.</summary>
        private static Tree Build()
        {
            // Engine (0x100, written as 256 in the DBC) has an Intel and a Motorola signal. Mux
            // (0x200, written as 512) has one plain signal, one selector and two signals that
            // share bits 16..31.
            Tree tree = new Tree();
            MalNode engine = tree.Message("Engine Data", 0x100);
            // The message has no rate of its own: its signal's 100 Hz gives its cycle time.
            engine.SampleRate = 0;
            Signal(engine, "Gear", Types.DataType.DATATYPE_SENSOR_UINT8, 0, 8).SampleRate = 100;
            Signal(engine, "Torque", Types.DataType.DATATYPE_SENSOR_INT16, 8, 16);
            // The test expects start bit 31 for this signal. That is the bit reached by counting
            // 16 bits upward from bit 32 within a byte, and from bit 7 on to bit 0 of the byte
            // before: 32..39, then 24..31.
            Signal(engine, "Speed", Types.DataType.DATATYPE_SENSOR_UINT16, 32, 16, Types.ByteOrder.Motorola);
            MalMessageCanDb mux = tree.CanDbMessage("Mux", 0x200);
            // A null extension leaves these signals as plain imported nodes; only the message node
            // carries them.
            mux.Add(new MalSignalCanDb("Plain", Types.DataType.DATATYPE_SENSOR_UINT8, 8, 8), null);
            mux.Add(new MalSignalCanDb("Mode", Types.DataType.DATATYPE_SENSOR_UINT8, 0, 8), null);
            // Both filters use mask 0xFF, which covers the first byte where Mode lies. The test
            // expects Mode to be written as the multiplexor "M" and the filter values 1 and 2 as
            // "m1" and "m2".
            mux.Add(new MalSignalCanDb("SpeedA", Types.DataType.DATATYPE_SENSOR_UINT16, 16, 16), null).FilterList.Add(new MalSignalDataFilter(0, 0xFF, 1));
            mux.Add(new MalSignalCanDb("SpeedB", Types.DataType.DATATYPE_SENSOR_UINT16, 16, 16), null).FilterList.Add(new MalSignalDataFilter(0, 0xFF, 2));
            return tree;
        }

        [Fact]
        public void DbcExportHoldsTheStandardAndTheImportedMultiplexedMessages()
        {
            Tree tree = Build();
            string file = Path.GetTempFileName();

            // An empty string is the success result; any other return value is an error text.
            Assert.Equal(string.Empty, tree.ConnectorExtension.ExportToCanDb(file));
            // Index 0 is the slot that MalNode.AddStatusInformation writes, so the success message
            // lands there as information.
            Assert.Equal(string.Format(Resources.CANDB_EXPORT_SUCCESSFULL, Resources.EXPORT_TYPE_CAN_DB, "CAN1", file), tree.Connector.Status[0].Text);
            // The file is read back as Latin-1, the encoding the writer test also decodes with.
            string dbc = File.ReadAllText(file, Encoding.Latin1);
            Assert.Contains("BU_: CanSystem CAN1", dbc);
            // The space in "Engine Data" becomes '_' because the DBC identifier only keeps ASCII
            // letters, digits and '_'. The message is written with DLC 8.
            Assert.Contains("BO_ 256 Engine_Data: 8 CAN1", dbc);
            Assert.Contains(" SG_ Gear : 0|8@1+ (1,0) [0|0] \"\" CanSystem", dbc);
            Assert.Contains(" SG_ Torque : 8|16@1- ", dbc);
            Assert.Contains(" SG_ Speed : 31|16@0+ ", dbc);
            Assert.Contains("BO_ 512 Mux: 8 CAN1", dbc);
            Assert.Contains(" SG_ Plain : 8|8@1+ ", dbc);
            Assert.Contains(" SG_ Mode M: 0|8@1+ ", dbc);
            Assert.Contains(" SG_ SpeedA m1: 16|16@1+ ", dbc);
            Assert.Contains(" SG_ SpeedB m2: 16|16@1+ ", dbc);
            Assert.Contains("BA_ \"GenMsgCycleTime\" BO_ 256 10;", dbc);
        }

        [Fact]
        public void ExportReportsNoChannelsAnInvalidNodeAndAFileItCannotCreate()
        {
            Tree tree = new Tree();
            string file = Path.GetTempFileName();
            // With no message under the connector, the export returns the no-channels text naming
            // the connector "CAN1".
            Assert.Equal(string.Format(Resources.CANDB_EXPORT_NO_CHANNELS_FOUND, Resources.EXPORT_TYPE_CAN_DB, "CAN1"), tree.ConnectorExtension.ExportToCanDb(file));

            Signal(tree.Message("First", 0x100), "A", Types.DataType.DATATYPE_SENSOR_UINT8, 0, 8);
            // The random directory does not exist, so creating the file fails; the same text is
            // expected as the return value and as status entry 0.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "CAN1.dbc");
            string creationFailed = string.Format(Resources.CANDB_FILE_CREATION_FAILED, Resources.EXPORT_TYPE_CAN_DB, missing);
            Assert.Equal(creationFailed, tree.ConnectorExtension.ExportToCanDb(missing));
            Assert.Equal(creationFailed, tree.Connector.Status[0].Text);

            // A second message with the same CAN ID 0x100 makes the export end with the general
            // failure text instead of writing a file.
            Signal(tree.Message("Second", 0x100), "B", Types.DataType.DATATYPE_SENSOR_UINT8, 0, 8);
            Assert.Equal(string.Format(Resources.CANDB_EXPORT_FAILED, Resources.EXPORT_TYPE_CAN_DB, "CAN1"), tree.ConnectorExtension.ExportToCanDb(file));
        }

        [Fact]
        public void XmlExportHoldsEachMessageWithIdDlcFrameTypeAndSignals()
        {
            Tree tree = Build();
            // With extended IDs switched on, both frames are expected as "CAN Extended", while the
            // ID elements stay 256 and 512 with no bit 31 added.
            tree.Connector.UseExtendedIDs = true;
            string file = Path.GetTempFileName();

            Assert.Equal(string.Empty, tree.ConnectorExtension.ExportToXMLCanDb(file));
            List<XElement> messages = XDocument.Load(file).Root.Element("Node").Elements("Message").ToList();
            Assert.Equal(new[] { "256", "512" }, messages.Select(m => m.Element("ID").Value));
            Assert.Equal(new[] { "8", "8" }, messages.Select(m => m.Element("DLC").Value));
            Assert.Equal(new[] { "CAN Extended", "CAN Extended" }, messages.Select(m => m.Element("Frametype").Value));
            // Signals are expected in the order they were added to Mux, not sorted by start bit.
            Assert.Equal(new[] { "Plain", "Mode", "SpeedA", "SpeedB" }, messages[1].Elements("Signal").Select(s => s.Element("Name").Value));
            Assert.Equal("M", messages[1].Elements("Signal").ElementAt(1).Element("MultiplexIndicator").Value);
            Assert.Equal("10", messages[0].Elements("Attribute").Single(a => a.Attribute("Name").Value == "GenMsgCycleTime").Element("Value").Value);
        }

        [Fact]
        public void DbcWriterAdaptsNamesAndWritesIdsCommentsValueTablesAndFloats()
        {
            string longName = new string('L', 40);
            string shortName = longName.Remove(32);
            VTabScaling table = new VTabScaling();
            table.Add(1, "one");
            table.Add(0, "zero");
            // 0x123 is written as 291. The double quotes inside the comment are expected as single
            // quotes in the CM_ line, so they cannot end the DBC string early.
            CanMessage first = new CanMessage(0x123, "1st message", 8, 10, true) { Comment = "says \"hi\"" };
            // Scaling (0.5, -1) and range (0, 1) appear as "(0.5,-1) [0|1]" in the SG_ line.
            first.AddSignal(new CanDBSignal("Gear", "gear \"x\"", "", 0x123, ByteOrder.INTEL, new CALVETIX.Export.CanDB.Range(0, 1),
                new DataFormat(0, DataType.UInt8, 8, false), new FactorOffsetScaling(0.5, -1), 10, table, null, null));
            // A 32-bit Float32 signal is expected as signed ("@1-") and gets "SIG_VALTYPE_ ... :
            // 1".
            first.AddSignal(new CanDBSignal(longName, null, "degC", 0x123, ByteOrder.INTEL, new CALVETIX.Export.CanDB.Range(-40, 100),
                new DataFormat(8, DataType.Float32, 32, true), new FactorOffsetScaling(1, 0), 10));
            // Same name as the first message, so the writer must make it unique as
            // "_1st_message_1". The test expects 20 to become a cycle time of 50, matching 1000 /
            // 20.
            CanMessage second = new CanMessage(0x1ABCDE | CanMessage.extendedIdBit, "1st message", 8, 20, true);
            // A second signal named Gear, in another message, is still renamed to Gear_1; the test
            // expects signal names to be unique across the database. Its Motorola start bit 7 is
            // written unchanged.
            second.AddSignal(new CanDBSignal("Gear", null, "", second.CanID, ByteOrder.MOTOROLA, new CALVETIX.Export.CanDB.Range(0, 1),
                new DataFormat(7, DataType.UInt8, 8, false), new FactorOffsetScaling(1, 0), 20));
            CanDB database = new CanDB("Net 1", 250000);
            database.AddNode("ECU", new List<CanMessage> { first, second });

            MemoryStream stream = new MemoryStream();
            CanDBWriter writer = new CanDBWriter(stream);
            writer.Write(database, true);
            string dbc = Encoding.Latin1.GetString(stream.ToArray());

            // 0x1ABCDE | 0x80000000 = 2149235934, the decimal ID expected in the BO_ and BA_
            // lines.
            uint extendedId = 0x1ABCDEu | 0x80000000u;
            Assert.Contains("BU_: Net_1 ECU", dbc);
            // "1st message": the space becomes '_', and the leading digit gets an extra '_' in
            // front, giving "_1st_message".
            Assert.Contains("BO_ 291 _1st_message: 8 ECU", dbc);
            Assert.Contains(" SG_ Gear : 0|8@1+ (0.5,-1) [0|1] \"\" Net_1", dbc);
            Assert.Contains($" SG_ {shortName} : 8|32@1- (1,0) [-40|100] \"degC\" Net_1", dbc);
            Assert.Contains($"BO_ {extendedId} _1st_message_1: 8 ECU", dbc);
            Assert.Contains(" SG_ Gear_1 : 7|8@0+ ", dbc);
            Assert.Contains("CM_ BO_ 291 \"says 'hi'\";", dbc);
            Assert.Contains("CM_ SG_ 291 Gear \"gear 'x'\";", dbc);
            Assert.Contains("BA_ \"Baudrate\" 250000;", dbc);
            Assert.Contains($"BA_ \"GenMsgCycleTime\" BO_ {extendedId} 50;", dbc);
            Assert.Contains($"BA_ \"SystemSignalLongSymbol\" SG_ 291 {shortName} \"{longName}\";", dbc);
            Assert.Contains("VAL_ 291 Gear 1 \"one\" 0 \"zero\";", dbc);
            Assert.Contains($"SIG_VALTYPE_ 291 {shortName} : 1;", dbc);
            // The list is expected to hold the three conform-name adaptations (network, message,
            // long signal) first, then the two uniqueness renames.
            Assert.Equal(new[]
            {
                string.Format(CanDbResources.NAME_ADAPTED_TO_CANDB_CONFORM_NAME, "Net 1", "Net_1"),
                string.Format(CanDbResources.NAME_ADAPTED_TO_CANDB_CONFORM_NAME, "1st message", "_1st_message"),
                string.Format(CanDbResources.NAME_ADAPTED_TO_CANDB_CONFORM_NAME, longName, shortName),
                string.Format(CanDbResources.MESSAGE_NAME_ADAPTED_TO_UNIQUE_NAME, "1st message", "_1st_message_1"),
                string.Format(CanDbResources.SIGNAL_NAME_ADAPTED_TO_UNIQUE_NAME, "Gear", "Gear_1"),
            }, writer.AdaptedNameMessageList);
        }

        [Fact]
        public void EveryResourceHasItsText()
        {
            foreach (Type type in new[] { typeof(Resources), typeof(CanDbResources) })
            {
                // Resource properties of generated resource classes are static and not public,
                // hence the binding flags. Each string one must be non-empty; the property name is
                // the failure message.
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(string)))
                {
                    Assert.False(string.IsNullOrEmpty((string)property.GetValue(null)), property.Name);
                }
            }
        }
    }
}
