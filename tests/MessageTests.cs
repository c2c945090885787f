/*
 * Tests of the CAN ID and DLC rules for messages. They cover ID conflict errors between standard
 * and imported messages and how activation and configuration steps clear them, the free ID that a
 * newly created message gets, and the refusal of ID or DLC edits. They also check looking up
 * messages by ID on the module and on the ECU configuration. Each test builds a fresh tree and
 * calls the extension hooks in the order the host would.
 */
using System.Linq;
using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Shared.Types;
using Xunit;
using static CanSend.Tests.Tree;
using Resources = CanSend.Configuration.Properties.Resources;

namespace CanSend.Tests
{
    public class MessageTests
    {
        [Fact]
        public void ConfigurationCheckFlagsCanIdConflictUntilOneMessageMoves()
        {
            Tree tree = new Tree();
            // A standard and an imported message share ID 0x100, so both must get conflict status
            // 1.
            MalNode standard = tree.Message("Standard", 0x100);
            MalMessageCanDb imported = tree.CanDbMessage("Imported", 0x100);
            // A child of the connector that lists no CAN IDs is passed over.
            tree.Connector.Add(new MalNode("Group"), new CanSendEcu());

            tree.Check();
            Assert.Equal(StatusKind.Error, Kind(standard, 1));
            Assert.Equal(StatusKind.Error, Kind(imported, 1));
            // The text names the 11-bit ID kind and the shared ID 0x100.
            Assert.Equal(string.Format(Resources.ERROR_STATUS_CAN_ID_CONFLICT, Resources.CAN_ID_11_BIT, 0x100), standard.Status[1].Text);

            imported.CanID = 0x200;
            ((CanSendConfiguration)tree.Configuration.Extension).PreInitHardware();
            Assert.Empty(standard.Status);
            Assert.Empty(imported.Status);
        }

        [Fact]
        public void DeactivatingAMessageOrAParentOfAnImportedOneClearsTheConflict()
        {
            Tree tree = new Tree();
            MalNode first = tree.Message("First", 0x100);
            MalNode second = tree.Message("Second", 0x100);
            MalMessageCanDb imported = tree.CanDbMessage("Imported", 0x100);
            tree.Check();
            Assert.Equal(StatusKind.Error, Kind(second, 1));

            // The node flag is set first and then the extension is told; the check is expected to
            // read the flag.
            second.Active = false;
            Ext(second).OnActiveChanged(false);
            // First and Imported still share 0x100, so their errors stay; only the deactivated
            // Second is cleared.
            Assert.Equal(StatusKind.Error, Kind(first, 1));
            Assert.Equal(StatusKind.Error, Kind(imported, 1));
            Assert.Empty(second.Status);

            // With the protocol above the imported message inactive, its message no longer counts,
            // leaving First alone on 0x100.
            tree.Protocol.Active = false;
            ((CanSendProtocolFreerunning)tree.Protocol.Extension).OnActiveChanged(false);
            Assert.Empty(first.Status);
            Assert.Empty(imported.Status);
        }

        [Fact]
        public void NewMessageKeepsAFreeCanIdAndOtherwiseGetsTheNextFreeOne()
        {
            Tree tree = new Tree();
            // 0x100 is taken by a standard message and 0x101 by an imported one; both count as
            // taken.
            tree.Message("Taken", 0x100);
            tree.CanDbMessage("Imported", 0x101);

            MalNode free = tree.Message("Free", 0x300);
            Ext(free).InitAfterUserCreate();
            Assert.Equal(0x300u, Ext(free).CanID);

            // 0x100 is taken and 0x101 is taken by the imported message, so the search moves on to
            // 0x102.
            MalNode moved = tree.Message("Moved", 0x100);
            Ext(moved).InitAfterUserCreate();
            Assert.Equal(0x102u, Ext(moved).CanID);
        }

        [Fact]
        public void AvailableCanIdLooksBelowATakenBlockAtTheTopAndKeepsStandardAndExtendedApart()
        {
            Tree tree = new Tree();
            tree.Message("Top", 0x7FF);
            MalNode below = tree.Message("Below", 0x7FF);
            Ext(below).InitAfterUserCreate();
            Assert.Equal(0x7FEu, Ext(below).CanID);

            MalNode further = tree.Message("Further", 0x7FF);
            Ext(further).InitAfterUserCreate();
            Assert.Equal(0x7FDu, Ext(further).CanID);

            // IDs with bit 31 set form the extended range. There 0x80000100 is taken and the next
            // one up, 0x80000101, is expected.
            tree.Message("Extended", 0x80000100);
            MalNode extended = tree.Message("NextExtended", 0x80000100);
            Ext(extended).InitAfterUserCreate();
            Assert.Equal(0x80000101u, Ext(extended).CanID);
        }

        [Fact]
        public void CanIdEditIsRefusedWhenTakenOrOutOfRange()
        {
            Tree tree = new Tree();
            tree.Message("Taken", 0x100);
            CanSendStandardMessageModule message = Ext(tree.Message("Edited", 0x200));

            Assert.Equal(string.Empty, message.CanIdChanging(0x300u));
            // 0x1FFFFFFF is the highest 29-bit ID, so with bit 31 it is still accepted.
            Assert.Equal(string.Empty, message.CanIdChanging(0x80000000u | 0x1FFFFFFF));
            // The refusal names the taken ID 0x100 and also 0x101.
            Assert.Equal(string.Format(Resources.CAN_ID_USED_BY_OTHER_COMPONENT, Resources.CAN_ID_11_BIT, 0x100, 0x101), message.CanIdChanging(0x100u));
            Assert.Equal(Resources.CAN_ID_OUT_OF_RANGE_HEX, message.CanIdChanging(0x800u));
            Assert.Equal(Resources.CAN_ID_OUT_OF_RANGE_HEX, message.CanIdChanging(0x80000000u | 0x20000000));
        }

        [Fact]
        public void DlcEditIsRefusedBelowWhatTheSignalsNeedAndAChangedDlcRechecksThem()
        {
            Tree tree = new Tree();
            MalNode message = tree.Message("Message", 0x100);
            // Bits 16..31 end in the fourth byte, so a DLC of 3 is refused with 4 and a DLC of 4
            // passes.
            MalPacket signal = Signal(message, "Signal", DataType.DATATYPE_SENSOR_UINT16, 16, 16);

            Assert.Equal(string.Format(Resources.ERROR_DLC_SETTING_CONFLICT, 4), Ext(message).DlcChanging((byte)3));
            Assert.Equal(string.Empty, Ext(message).DlcChanging((byte)4));

            // The parameter is set directly, bypassing DlcChanging; DlcChanged then has to flag
            // the signal that no longer fits 2 bytes.
            message.SetParameter(CanSendStandardMessageModule.PARAMETER_DLC, (byte)2);
            Ext(message).DlcChanged((byte)2);
            Assert.Equal(StatusKind.Error, Kind(signal, CanSendStandardPacket.STATUS_ERROR_CAN_INCONSISTENT_DATA_RANGE));

            // After adding this Motorola signal at start bit 0 with 8 bits, the test expects a DLC
            // of 8 to be required.
            Signal(message, "Motorola", DataType.DATATYPE_SENSOR_UINT8, 0, 8, ByteOrder.Motorola);
            Assert.Equal(string.Format(Resources.ERROR_DLC_SETTING_CONFLICT, 8), Ext(message).DlcChanging((byte)4));
        }

        [Fact]
        public void MessagesAreFoundByCanIdOnTheModuleAndOnActiveEcus()
        {
            Tree tree = new Tree();
            MalNode standard = tree.Message("Standard", 0x100);
            tree.Message("Other", 0x101);
            MalMessageCanDb imported = tree.CanDbMessage("Imported", 0x100);

            // The module returns only its standard message with 0x100, not Other (0x101) and not
            // the imported message.
            Assert.Equal(new[] { standard.Extension }, ((CanSendStandardModule)tree.Module.Extension).GetMessageWithId(0x100));
            CanSendEcuConfiguration ecus = (CanSendEcuConfiguration)tree.EcuConfiguration.Extension;
            Assert.Equal(new IMalMessageCanDb[] { imported }, ecus.GetMessageWithId(0x100));

            // Setting Active alone, with no OnActiveChanged call, already hides the imported
            // message from the ECU lookup.
            tree.Protocol.Active = false;
            Assert.Empty(ecus.GetMessageWithId(0x100));
        }
    }
}
