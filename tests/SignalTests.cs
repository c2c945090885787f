/*
 * Tests of signal placement and validation in standard messages. They cover where a new signal is
 * put in the free bits of its message, and how a data type change adapts start bit, bit count and
 * range. They also check which start bit, bit count and byte order edits are refused, what the
 * configuration check flags, and the bit-gap helpers in Tools. Messages are given small DLCs so
 * that gaps and limits are reached with few signals.
 */
using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Shared.Types;
using Xunit;
using static CanSend.Tests.Tree;
using Resources = CanSend.Configuration.Properties.Resources;

namespace CanSend.Tests
{
    public class SignalTests
    {
        /// <summary>
        /// The node is hung into the tree before InitAfterUserCreate runs, because placement looks
        /// at the signals already in the message.
        /// </summary>
        private static CanSendStandardPacket Create(MalNode message, MalPacket packet)
        {
            CanSendStandardPacket extension = new CanSendStandardPacket();
            message.Add(packet, extension);
            extension.InitAfterUserCreate();
            return extension;
        }

        [Fact]
        public void NewSignalTakesTheFirstWideEnoughGapElseTheWidestWithInformation()
        {
            // DLC 4 gives 32 bits. A fills bits 0..3 and B bits 8..15, leaving gaps 4..7 (4 bits)
            // and 16..31 (16 bits).
            MalNode message = new Tree().Message("Message", 0x100, 4);
            Signal(message, "A", DataType.DATATYPE_SENSOR_UINT8, 0, 4);
            Signal(message, "B", DataType.DATATYPE_SENSOR_UINT8, 8, 8);

            CanSendStandardPacket fits = Create(message, new MalPacket("Fits", DataType.DATATYPE_SENSOR_UINT8));
            // 8 bits do not fit the 4-bit gap, so the first wide enough gap, at 16, is taken.
            Assert.Equal((16, 8), (fits.CanStartBit, fits.CanBitCount));

            MalPacket limitedNode = new MalPacket("Limited", DataType.DATATYPE_SENSOR_UINT16);
            // Free now are 4..7 and 24..31. Neither holds 16 bits, so the wider one at 24 is taken
            // with 8 bits, and an information text reports 8 of 16.
            CanSendStandardPacket limited = Create(message, limitedNode);
            Assert.Equal((24, 8), (limited.CanStartBit, limited.CanBitCount));
            Assert.Equal(string.Format(Resources.CAN_BIT_COUNT_LIMITED_AFTER_SIGNAL_CREATION, 8, 16), limitedNode.Status[0].Text);

            // No gap holds 32 bits, and a float's width cannot be cut, so the signal is expected
            // to end with bit count 0.
            CanSendStandardPacket noRoom = Create(message, new MalPacket("Float", DataType.DATATYPE_SENSOR_FLOAT32));
            Assert.Equal(0, noRoom.CanBitCount);
        }

        [Fact]
        public void DataTypeChangeAdaptsBitCountStartBitAndRange()
        {
            // DLC 8. Changed fills bits 8..15 and Next 24..31, so bits 16..23 are free.
            MalNode message = new Tree().Message("Message", 0x100, 8);
            MalPacket changed = Signal(message, "Changed", DataType.DATATYPE_SENSOR_UINT8, 8, 8);
            Signal(message, "Next", DataType.DATATYPE_SENSOR_UINT8, 24, 8);

            // UINT16 needs 16 bits; 8..23 is free, so the start stays 8. The maximum becomes 2^16
            // - 1 = 65535.
            changed.DataType = DataType.DATATYPE_SENSOR_UINT16;
            Ext(changed).DataTypeChanged(changed.DataType);
            Assert.Equal((8, 16), (Ext(changed).CanStartBit, Ext(changed).CanBitCount));
            Assert.Equal(string.Format(Resources.CAN_BIT_COUNT_ADAPTED_DUE_TO_DATA_FORMAT, 8, 16), changed.Status[0].Text);
            Assert.Equal((65535.0, 65535.0), (changed.SensorMax, changed.PhysicalMax));

            // UINT32 would need bits 8..39, but Next starts at 24, so the count is held at 16 with
            // a limitation text.
            changed.DataType = DataType.DATATYPE_SENSOR_UINT32;
            Ext(changed).DataTypeChanged(changed.DataType);
            Assert.Equal(16, Ext(changed).CanBitCount);
            Assert.Equal(string.Format(Resources.LIMITED_BIT_COUNT_AFTER_DATA_TYPE_CHANGE, 16, 32), changed.Status[0].Text);

            // In a 4-byte message the only place for 32 float bits is bits 0..31, so the signal is
            // moved from start 8 to start 0.
            MalPacket single = Signal(new Tree().Message("Small", 0x100, 4), "Single", DataType.DATATYPE_SENSOR_UINT8, 8, 8);
            single.DataType = DataType.DATATYPE_SENSOR_FLOAT32;
            Ext(single).DataTypeChanged(single.DataType);
            Assert.Equal((0, 32), (Ext(single).CanStartBit, Ext(single).CanBitCount));
            Assert.Equal(string.Format(Resources.CAN_START_BIT_AND_CAN_BIT_COUNT_ADAPTED_DUE_TO_DATA_FORMAT, 8, 0, 8, 32), single.Status[0].Text);
            Assert.Equal((double)float.MaxValue, single.PhysicalMax);
        }

        [Fact]
        public void SignalEditsAreRefusedWhenOverlappingBeyondTheDlcOrTooWide()
        {
            // DLC 2 gives bits 0..15. Low fills 0..7 and High 8..15.
            MalNode message = new Tree().Message("Message", 0x100, 2);
            Signal(message, "Low", DataType.DATATYPE_SENSOR_UINT8, 0, 8);
            CanSendStandardPacket high = Ext(Signal(message, "High", DataType.DATATYPE_SENSOR_UINT8, 8, 8));
            CanSendStandardPacket wide = Ext(Signal(new Tree().Message("Other", 0x100, 2), "Wide", DataType.DATATYPE_SENSOR_UINT16, 8, 8));
            CanSendStandardPacket real = Ext(Signal(new Tree().Message("Float", 0x100, 4), "Real", DataType.DATATYPE_SENSOR_FLOAT32, 0, 32));

            // Start 4 with 8 bits would share bits 4..7 with Low.
            Assert.Equal(string.Format(Resources.CAN_START_BIT_INVALID, 4), high.CanStartBitChanging((byte)4));
            // Start 12 with 8 bits ends at bit 19; the text gives 15, the last bit of two bytes.
            Assert.Equal(string.Format(Resources.ERROR_CAN_INCONSISTENT_DATA_RANGE, 15), high.CanStartBitChanging((byte)12));
            Assert.Equal(string.Empty, high.CanStartBitChanging((byte)8));
            // 9 bits exceed the 8 bits of UINT8.
            Assert.Equal(string.Format(Resources.ERROR_CAN_BIT_COUNT_BIGGER_THAN_MAX, 8), high.CanBitCountChanging((byte)9));
            Assert.Equal(string.Format(Resources.ERROR_CAN_INCONSISTENT_DATA_RANGE, 15), wide.CanBitCountChanging((byte)12));
            // A Float32 must keep exactly 32 bits.
            Assert.Equal(string.Format(Resources.ERROR_CAN_BIT_COUNT_FIX_FOR_FLOAT, 32), real.CanBitCountChanging((byte)16));
            Assert.Equal(string.Empty, high.CanByteOrderChanging(ByteOrder.Motorola));

            MalNode overlapped = new Tree().Message("Overlapped", 0x100, 2);
            Signal(overlapped, "Low", DataType.DATATYPE_SENSOR_UINT8, 8, 8);
            // Low lies at 8..15 and Grows at 0..7; 12 bits would take Grows to bit 11 and into
            // Low.
            Assert.Equal(Resources.ERROR_CAN_BIT_COUNT_OVERLAPPING_SIGNALS,
                Ext(Signal(overlapped, "Grows", DataType.DATATYPE_SENSOR_UINT16, 0, 8)).CanBitCountChanging((byte)12));
        }

        [Fact]
        public void CheckFlagsOverlapsAndBadSettingsAndForgetsADeletedSignal()
        {
            Tree tree = new Tree();
            // First (0..7) and Second (4..11) overlap in bits 4..7 of a 2-byte message.
            MalNode message = tree.Message("Message", 0x100, 2);
            MalPacket first = Signal(message, "First", DataType.DATATYPE_SENSOR_UINT8, 0, 8);
            MalPacket second = Signal(message, "Second", DataType.DATATYPE_SENSOR_UINT8, 4, 8);
            MalNode bad = tree.Message("Bad", 0x101, 8);
            // In Bad, TooWide has 12 bits for an 8-bit type, Beyond reaches bit 67 of a 64-bit
            // message, and ShortFloat has 16 bits for a float.
            MalPacket tooWide = Signal(bad, "TooWide", DataType.DATATYPE_SENSOR_UINT8, 0, 12);
            MalPacket beyond = Signal(bad, "Beyond", DataType.DATATYPE_SENSOR_UINT8, 60, 8);
            MalPacket shortFloat = Signal(bad, "ShortFloat", DataType.DATATYPE_SENSOR_FLOAT32, 16, 16);
            // 17 'Ä' fail and 16 pass against the limit 32, so the limit does not count plain
            // characters; in UTF-8 these names are 34 and 32 bytes.
            MalPacket longName = Signal(bad, new string('Ä', 17), DataType.DATATYPE_SENSOR_UINT8, 32, 8);

            tree.Check();
            Assert.Equal(StatusKind.Error, Kind(first, CanSendStandardPacket.STATUS_ERROR_BITMASK_CONFLICT));
            Assert.Equal(StatusKind.Error, Kind(second, CanSendStandardPacket.STATUS_ERROR_BITMASK_CONFLICT));
            Assert.Equal(StatusKind.Error, Kind(tooWide, CanSendStandardPacket.STATUS_ERROR_CAN_BIT_COUNT_BIGGER_THAN_MAX));
            Assert.Equal(StatusKind.Error, Kind(beyond, CanSendStandardPacket.STATUS_ERROR_CAN_INCONSISTENT_DATA_RANGE));
            Assert.Equal(StatusKind.Error, Kind(shortFloat, CanSendStandardPacket.STATUS_ERROR_CAN_BIT_COUNT_FIX_FOR_FLOAT));
            Assert.Equal(string.Format(Resources.CHANNEL_NAME_TOO_LONG, longName.Name, 32), longName.Status[CanSendStandardPacket.STATUS_ERROR_NAME_TOO_LONG].Text);
            longName.Name = new string('Ä', 16);
            Ext(longName).OnNameChanged(longName.Name);
            Assert.Null(Kind(longName, CanSendStandardPacket.STATUS_ERROR_NAME_TOO_LONG));

            // With one of the two overlapping signals inactive, the conflict is expected to drop
            // from error to warning on both.
            second.Active = false;
            Ext(second).OnActiveChanged(false);
            Assert.Equal(StatusKind.Warning, Kind(first, CanSendStandardPacket.STATUS_ERROR_BITMASK_CONFLICT));
            Assert.Equal(StatusKind.Warning, Kind(second, CanSendStandardPacket.STATUS_ERROR_BITMASK_CONFLICT));

            // Deleting Second has to remove the conflict entry it caused on First.
            Ext(second).CleanupBeforeUserDelete();
            Assert.Null(Kind(first, CanSendStandardPacket.STATUS_ERROR_BITMASK_CONFLICT));
        }

        [Fact]
        public void GapSearchAndBitMasksStayWithinTheDlc()
        {
            // For one byte with bits 0..3 taken (0x0F), a 4-bit gap starts at 4. A 5-bit gap is
            // not found, and the result is 8, one past the last bit; the same happens when 9 bits
            // are asked of an empty byte.
            Assert.Equal(4, Tools.GetIndexOfFirstGapWithMinimumLength(1, 0x0F, 4));
            Assert.Equal(8, Tools.GetIndexOfFirstGapWithMinimumLength(1, 0x0F, 5));
            Assert.Equal(8, Tools.GetIndexOfFirstGapWithMinimumLength(1, 0x00, 9));
            // 0x0C takes bits 2 and 3, leaving gaps 0..1 and 4..7; the widest is 4 bits at 4. A
            // full byte gives 0 with start 8.
            Assert.Equal(4, Tools.GetMaximumGapLength(1, 0x0C, out byte start));
            Assert.Equal(4, start);
            Assert.Equal(0, Tools.GetMaximumGapLength(1, 0xFF, out start));
            Assert.Equal(8, start);
            // Bits 60..67 are cut at bit 63, leaving the top four bits of the 64-bit mask.
            Assert.Equal(0xF000000000000000UL, Tools.DetermineBitmaskFromInterval(60, 8));
            // With one byte, Intel bits 0..7 fit, but start 1 with 8 bits reaches bit 8 and does
            // not.
            Assert.True(Tools.IsCanSignalSettingsConsistent(ByteOrder.Intel, 1, 0, 8));
            Assert.False(Tools.IsCanSignalSettingsConsistent(ByteOrder.Intel, 1, 1, 8));
        }
    }
}
