using System;
using System.Linq;
using System.Text;
using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Shared.Types;
using Properties = CanSend.Configuration.Properties;

namespace CanSend
{
    /// <summary>
    /// This class provides some helper functions to check configured settings for validity and to convert parameters.
    /// </summary>
    class Tools
    {
        // 11 bit ID = Standard ID is limited to 2048 (0-2047)
        public const UInt32 StandardCanIdLimit = 2048;

        // 29 bit ID = Extended ID is limited to 536870912 (0 - 536870911)
        public const UInt32 ExtendedCanIdLimit = 536870912;

        // Extended ID Flag (bit #31) for CAN ID (pass it with & to a valid MsgId to see if it is an extended ID)
        public const uint ExtendedCanIdFlag = 0x80000000;

        /// <summary>
        /// Determines whether the CAN message ID is in the extended 29 bit format or not.
        /// </summary>
        /// <param name="canIdUnderTest">The message ID to check</param>
        /// <returns>True = extended ID (flag is set); False = standard ID (11 bit)</returns>
        internal static bool IsExtendedId(UInt32 canIdUnderTest)
        {
            // Only bit 31 is tested, so a bare 29-bit value without the flag (e.g. 0x1FFFFFFF)
            // reports false.
            return (canIdUnderTest & ExtendedCanIdFlag) != 0;
        }

        /// <summary>
        /// Calculate the number of data bits within a CAN message.
        /// </summary>
        /// <param name="dlc">DLC (1-8) of the CAN message</param>
        /// <returns>Number of data bits of the CAN message</returns>
        internal static byte CanDataBitCount(byte dlc)
        {
            // Limit to 8 data bytes:
            if (dlc > 8)
            {
                dlc = 8;
            }

            // A DLC above 8 is clamped, so the result is at most 64 and the byte cast never wraps.
            // Example: dlc 3 gives 24; dlc 0 gives 0.
            return (byte)(8 * dlc);
        }

        /// <summary>
        /// Calculate the highest data bit index within a CAN message.
        /// </summary>
        /// <param name="dlc">DLC (1-8) of the CAN message</param>
        /// <returns>Highest data bit index of the CAN message</returns>
        internal static byte DataBitIndexMax(byte dlc)
        {
            // Example: dlc 8 gives 63. For dlc 0 the count stays 0 rather than wrapping the byte
            // to 255.
            byte count = CanDataBitCount(dlc);
            if (count > 0)
            {
                --count;
            }

            return count;
        }

        /// <summary>
        /// Computes a string representation for this CAN identifier.
        /// </summary>
        /// <param name="extendedIdentifier">If set to <c>true</c> [extended identifier].</param>
        /// <returns>
        /// String with the length corresponding to the formatting mask.
        /// </returns>
        internal static string IdentifierFormatString(bool extendedIdentifier)
        {
            // No format arguments are passed, so the resource text must hold no {n} placeholder,
            // or String.Format throws FormatException.
            if (extendedIdentifier)
            {
                return String.Format(Properties.Resources.CAN_ID_29_BIT);
            }
            else
            {
                return String.Format(Properties.Resources.CAN_ID_11_BIT);
            }
        }

        /// <summary>
        /// Gets the length of the gap
        /// </summary>
        /// <param name="dlc">The DLC (1-8) of the CAN message</param>
        /// <param name="usedBitMask">The bitmask to scan</param>
        /// <param name="startIndex">The start index from where to scan the gap length</param>
        /// <returns>The free (unused) bit count</returns>
        internal static byte GetGapLengthAtIndex(byte dlc, UInt64 usedBitMask, byte startIndex)
        {
            // Only bits below the data bit count are scanned, so used bits at or above it are
            // ignored. A startIndex at or past the count returns 0. Example: dlc 1 gives 8 bits;
            // with usedBitMask 0b0000_0100, startIndex 0 gives 2 and startIndex 3 gives 5.
            byte count = CanDataBitCount(dlc);
            byte length = 0;
            UInt64 bitMask = 1;

            // First bit free?
            if (startIndex < count)
            {
                // The guard keeps the shift below 64. C# masks a ulong shift count to six bits, so
                // a larger startIndex would otherwise wrap to a low bit.
                bitMask <<= startIndex;
                for (; startIndex < count; ++startIndex, bitMask <<= 1)
                {
                    if ((bitMask & usedBitMask) != 0)
                    {
                        break;  // gap terminated
                    }

                    ++length;
                }
            }

            return length;
        }

        /// <summary>
        /// Gets the maximum gap size (free space) in the sensor's CAN message
        /// </summary>
        /// <param name="dlc">Data length code (=number of data bytes) for the message</param>
        /// <param name="usedBits">Used bits of all packets</param>
        /// <returns>
        ///   <para>
        /// The number of free (unused) bits or zero if no free space was found
        /// </para>
        /// </returns>
        internal static byte GetMaximumGapLength(byte dlc, UInt64 usedBits)
        {
            byte startIndex;

            // Use another overload of GetMaximumGapLength where we do not need the start index:
            return GetMaximumGapLength(dlc, usedBits, out startIndex);
        }

        /// <summary>
        /// Gets the maximum gap size (free space) in the sensor's CAN message
        /// </summary>
        /// <param name="dlc">Data length code (=number of data bytes) for the message</param>
        /// <param name="usedBits">Used bits of all packets</param>
        /// <param name="startIndex">Returns the start index of the largest gap, or the data bit count if no bit is free.</param>
        /// <returns>
        ///   <para>
        /// The number of free (unused) bits or zero if no free space was found
        /// </para>
        /// </returns>
        internal static byte GetMaximumGapLength(byte dlc, ulong usedBits, out byte startIndex)
        {
            byte count = CanDataBitCount(dlc);
            byte maximumGap = 0;
            byte length = 0;
            byte idx = 0;

            startIndex = count; // no free bit, default set
            // Example: dlc 1 with bit 4 used has gaps 0..3 (length 4) and 5..7 (length 3), so this
            // returns 4 with startIndex 0. For dlc 0 it returns 0 with startIndex 0.
            while (idx < count)
            {
                length = GetGapLengthAtIndex(dlc, usedBits, idx);
                // The strict comparison keeps the lowest start index when two gaps have equal
                // length.
                if (maximumGap < length)
                {
                    startIndex = idx;
                    maximumGap = length;
                }

                // Jumping by the gap length lands on the used bit that ended it, or on count. Each
                // pass therefore moves idx by at least one, and the loop ends.
                idx += length;

                // Not free, set index starting with the next bit:
                if (length == 0)
                {
                    ++idx;
                }
            }

            return maximumGap;
        }

        /// <summary>
        /// Gets the index of first gap in the sensor's CAN message
        /// </summary>
        /// <param name="dlc">Data length code (=number of data bytes) for the message</param>
        /// <param name="usedBits">Used bits of all packets</param>
        /// <returns>
        ///   <para>
        /// The index of the first gap (free space) or the data bit count if no free space was found
        /// </para>
        /// </returns>
        internal static byte GetIndexOfFirstGap(byte dlc, UInt64 usedBits)
        {
            // Minimum size of a gap is one bit:
            byte minimumLength = 1;

            // Determine gap by using another overload of GetIndexOfFirstGapWithMinimumLength where we set minimum length:
            return GetIndexOfFirstGapWithMinimumLength(dlc, usedBits, minimumLength);
        }

        /// <summary>
        /// Gets the index of first gap in the sensor's CAN message
        /// </summary>
        /// <param name="dlc">Data length code (=number of data bytes) for the message</param>
        /// <param name="usedBits">Used bits of all packets</param>
        /// <param name="minimumLength">The minimum length of the looked for gap</param>
        /// <returns>
        ///   <para>
        /// The index of the first gap (free space) with a specified minimum length or the data bit count if no such free space was found
        /// </para>
        /// </returns>
        internal static byte GetIndexOfFirstGapWithMinimumLength(byte dlc, UInt64 usedBits, byte minimumLength)
        {
            byte count = CanDataBitCount(dlc);
            byte free = count;
            byte length = 0;
            byte idx = 0;

            // Minimum size of the gap is one bit if it is not specified (i.e. zero):
            if (minimumLength == 0)
            {
                minimumLength = 1;
            }

            // The minimum count must not exceed the available bits
            if (minimumLength <= count)
            {
                // Example: dlc 1 with bit 2 used has gaps 0..1 and 3..7. Minimum length 3 returns
                // 3; minimum length 9 skips the loop and returns 8.
                while (idx < count)
                {
                    length = GetGapLengthAtIndex(dlc, usedBits, idx);
                    // Shorter gaps are skipped whole. The first gap long enough wins, even if a
                    // longer one follows.
                    if (length >= minimumLength)
                    {
                        free = idx;
                        break;
                    }

                    idx += length;

                    // Not free, set index starting with the next bit:
                    if (length == 0)
                    {
                        ++idx;
                    }
                }
            }

            return free;
        }

        /// <summary>
        /// Determines a bit mask from an interval (useful when the physically used bits are not stored).
        /// </summary>
        /// <param name="startIndex">Index within the C word.</param>
        /// <param name="count">The count.</param>
        /// <returns>
        /// A UInt64 with bits set starting at startIndex and spanning count bits.
        /// </returns>
        internal static ulong DetermineBitmaskFromInterval(byte startIndex, byte count)
        {
            // Example: startIndex 4, count 8 gives 0xFF0. A count of 0, or a startIndex of 64 or
            // more, gives 0 without an exception.
            UInt64 bitMask = 0;
            UInt64 bit = 1;

            if (startIndex < 64)
            {
                bit <<= startIndex;
                if (count > 64)
                {
                    count = 64;
                }

                // The sum is computed as int, so it cannot wrap. The clamp makes the interval end
                // at bit 63. Example: startIndex 60, count 8 becomes count 4, giving
                // 0xF000000000000000.
                if ((startIndex + count) > 64)
                {
                    count = (byte)(64 - startIndex);
                }

                // end is at most 64 after the clamps, so it fits a byte.
                byte end = (byte)(startIndex + count);
                while (startIndex < end)
                {
                    bitMask |= bit;
                    ++startIndex;
                    bit <<= 1;
                }
            }

            return bitMask;
        }

        /// <summary>
        /// Determine a Bit Mask from CAN settings like Byte Order, Start Bit and Bit Count.
        /// </summary>
        /// <param name="byteOrder">The byte order of the signal</param>
        /// <param name="dlc">The data length code (0..8) of the message</param>
        /// <param name="startBit">Start Bit of the signal</param>
        /// <param name="bitCount">Bit Count of the signal</param>
        /// <returns>A Bit Mask with the signal bits set.</returns>
        internal static UInt64 DetermineBitmaskFromCanSettings(ByteOrder byteOrder, byte dlc, byte startBit, byte bitCount)
        {
            // The mask is limited only to 64 bits, not to the bits that dlc allows.
            UInt64 bitMask = 0;

            // This branch guards the call: CanSettingsToInterval throws NotImplementedException
            // for every other byte order, which therefore yields 0 here.
            if (byteOrder == ByteOrder.BYTEORDER_INTEL)
            {
                byte startIndex;
                byte count;
                Tools.CanSettingsToInterval(byteOrder, dlc, startBit, bitCount, out startIndex, out count);
                bitMask = Tools.DetermineBitmaskFromInterval(startIndex, count);
            }
            else
            {
                bitMask = 0;
            }

            return bitMask;
        }

        /// <summary>
        /// Gets start index and bit count from CAN settings.
        /// </summary>
        /// <param name="byteOrder">The byte order.</param>
        /// <param name="dlc">The dlc (=number of data bytes in the CAN message). This limits the range of the values the sensor can hold</param>
        /// <param name="startBit">The start bit in the sensor's CAN message</param>
        /// <param name="bitCount">The bit count.</param>
        /// <param name="startIndex">Start index value that corresponds to the CAN message as an image (=internal bit numbering within the UI)</param>
        /// <param name="count">The bit count that corresponds to the image of the CAN message.</param>
        internal static void CanSettingsToInterval(ByteOrder byteOrder, byte dlc, byte startBit, byte bitCount, out byte startIndex, out byte count)
        {
            switch (byteOrder)
            {
                case ByteOrder.BYTEORDER_INTEL:
                    // For Intel order the interval is the CAN setting unchanged. dlc plays no part
                    // and nothing is clamped.
                    startIndex = startBit;
                    count = bitCount;
                    break;

                default:
                    // Callers must check for Intel order first, as DetermineBitmaskFromCanSettings
                    // and IsCanSignalSettingsConsistent do.
                    throw new System.NotImplementedException("Byte orders other than INTEL are not supported");
            }
        }

        /// <summary>
        /// Modifies start index and bit count according to an intended DLC.
        /// </summary>
        /// <param name="byteOrder">The byte order for the signal in the CAN message</param>
        /// <param name="dlc">The dlc (=number of data bytes for the CAN message). Start index and count will be limited to this maximum</param>
        /// <param name="startIndex">Start index within the image of the message (index 0 to 63 related to the bits available for the signal)</param>
        /// <param name="count">The bit count.</param>
        /// <param name="startBit">The start bit within the CAN message</param>
        /// <param name="bitCount">The bit count within the CAN message</param>
        internal static void IntervalToCanSettings(ByteOrder byteOrder, byte dlc, byte startIndex, byte count, out byte startBit, out byte bitCount)
        {
            // Example: dlc 2 gives 16 bits; startIndex 10, count 12 becomes startBit 10, bitCount
            // 6. startIndex 20 becomes startBit 16, bitCount 0.
            byte bits = Tools.CanDataBitCount(dlc);
            switch (byteOrder)
            {
                case ByteOrder.BYTEORDER_INTEL:
                    // Do not start beyond the available bits
                    if (startIndex >= bits)
                    {
                        startIndex = bits;
                    }

                    // If set do not exceed C size
                    if (count > bits)
                    {
                        count = bits;
                    }

                    // Limit bit count, so that the value does not exceed C size:
                    if ((startIndex + count) > bits)
                    {
                        // The start is clamped first, so bits - startIndex is never negative and
                        // the cast cannot wrap.
                        count = (byte)(bits - startIndex);
                    }

                    startBit = startIndex;
                    bitCount = count;
                    break;
                default:
                    // Other byte orders pass through with no clamping against dlc.
                    startBit = startIndex;
                    bitCount = count;
                    break;
            }
        }

        /// <summary>
        /// Determines whether a UTF-8 encoded string in a specified length (=number of bytes) is (valid).
        /// </summary>
        /// <param name="stringUnderTest">The input string.</param>
        /// <param name="lengthMax">Length (in bytes) that specifies the maximum number of bytes the UTF-8 encoded string represented by the input string is allowed to have.</param>
        /// <returns>Is true if the given string in UTF-8 format is (does not exceed) shorter than the specified length</returns>
        internal static bool IsUTF8ByteLengthValid(string stringUnderTest, UInt16 lengthMax)
        {
            bool isStringValid = false;

            // A null or empty string is always invalid, so a lengthMax of 0 never passes.
            if (!String.IsNullOrEmpty(stringUnderTest))
            {
                // Bytes are counted, not characters. Example: "ä" takes 2 bytes and "€" takes 3.
                byte[] utf8NameBytes = System.Text.Encoding.UTF8.GetBytes(stringUnderTest);
                // A byte length equal to lengthMax is still valid.
                if (utf8NameBytes.Length <= lengthMax)
                {
                    isStringValid = true;
                }
            }

            return isStringValid;
        }

        /// <summary>
        /// Determines whether two bit masks do not overlap.
        /// </summary>
        /// <param name="bitMask1">The first bit mask</param>
        /// <param name="bitMask2">The second bit mask</param>
        /// <returns>
        ///   <c>true</c> if no bits overlap; otherwise, <c>false</c>.
        /// </returns>
        internal static bool IsMergedBitMaskValid(UInt64 bitMask1, UInt64 bitMask2)
        {
            // return valid if no bits overlap:
            return (bitMask1 & bitMask2) == 0;
        }

        /// <summary>
        /// Determines whether a given parameter value for CAN byte order is valid or not.
        /// </summary>
        /// <param name="byteOrder">The actual byte order.</param>
        /// <returns>True if byte order is valid; otherwise false.</returns>
        internal static bool IsByteOrderValid(ByteOrder byteOrder)
        {
            return true;
        }

        /// <summary>
        /// Determines whether all necessary information to do a reverse conversion to a start bit bit count pair is given and
        /// this reverse conversion would yield the same bit counts than the original ones.
        /// </summary>
        /// <param name="byteOrder">The byte order.</param>
        /// <param name="dlc">The CAN message size in bytes.</param>
        /// <param name="startBit">The start bit.</param>
        /// <param name="bitCount">The bit count.</param>
        /// <returns>
        ///   <c>true</c> if reverse conversion to CAN settings would yield the same results, <c>false</c> if not.
        /// </returns>
        internal static bool IsCanSignalSettingsConsistent(ByteOrder byteOrder, byte dlc, byte startBit, byte bitCount)
        {
            bool settingsAreConsistent = false;

            // Keep for clarity:
            byte maxData = Tools.CanDataBitCount(dlc);

            // Intel byte order is supported at the moment:
            if (byteOrder == ByteOrder.BYTEORDER_INTEL)
            {
                // scan settings (C style order)
                byte startIndex;
                byte count;
                // The Intel mapping is an identity, but IntervalToCanSettings clamps to the dlc.
                // Any clamping makes the round trip differ, so this returns false. Example: dlc 1,
                // startBit 4, bitCount 8 gives 12 > 8, and the count is clamped to 4.
                Tools.CanSettingsToInterval(byteOrder, dlc, startBit, bitCount, out startIndex, out count);

                // reverse the conversion
                byte tempStartBit;
                byte tempBitCount;
                Tools.IntervalToCanSettings(byteOrder, dlc, startIndex, count, out tempStartBit, out tempBitCount);

                // Is the backward conversion consistent and fit into the bit image of the CAN message?
                settingsAreConsistent = (startIndex + count) <= maxData;
                settingsAreConsistent &= (startBit == tempStartBit);
                settingsAreConsistent &= (bitCount == tempBitCount);
            }
            else
            {
                // Not yet supported, assume always "consistent" for now
                settingsAreConsistent = true;
            }

            return settingsAreConsistent;
        }


        /// <summary>
        /// Force byteorder to INTEL/BIG since the reworked exports for channels of the IMwRxPduSignal type support only those values for setting byteorder.
        /// </summary>
        /// <returns>CAN export specific byteorder.</returns>
        internal static CALVETIX.Export.CanDB.ByteOrder ConvertByteOrderForCANdbExport(ByteOrder byteOrder)
        {
            CALVETIX.Export.CanDB.ByteOrder exportByteOrder = CALVETIX.Export.CanDB.ByteOrder.INTEL;

            // Both big-endian and big-word map to MOTOROLA. Intel and any value not listed map to
            // INTEL.
            switch (byteOrder)
            {
                case CALVETIX.Shared.Types.ByteOrder.BYTEORDER_INTEL:
                        exportByteOrder = CALVETIX.Export.CanDB.ByteOrder.INTEL;
                        break;
                        case CALVETIX.Shared.Types.ByteOrder.BYTEORDER_BIGENDIAN:
                        case CALVETIX.Shared.Types.ByteOrder.BYTEORDER_BIGWORD:
                        exportByteOrder = CALVETIX.Export.CanDB.ByteOrder.MOTOROLA;
                        break;
                    default:
                        exportByteOrder = CALVETIX.Export.CanDB.ByteOrder.INTEL;
                        break;
            }

            return (exportByteOrder);
        }


        /// <summary>
        /// Converts the data type to the data type used by the CAN database export.
        /// </summary>
        /// <param name="dataType">The data type.</param>
        /// <returns>CAN export specific data type to use.</returns>
        internal static CALVETIX.Export.CanDB.DataType ConvertDataTypeForCANdbExport(CALVETIX.Shared.Types.DataType dataType)
        {
            CALVETIX.Export.CanDB.DataType exportDataType = CALVETIX.Export.CanDB.DataType.UInt16;

            // Types not listed here, including any not shown in this switch, keep the UInt16
            // default.
            switch (dataType)
            {
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_INT8:
                    exportDataType = CALVETIX.Export.CanDB.DataType.SInt8;
                    break;
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_UINT8:
                    exportDataType = CALVETIX.Export.CanDB.DataType.UInt8;
                    break;
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_INT16:
                    exportDataType = CALVETIX.Export.CanDB.DataType.SInt16;
                    break;
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_UINT16:
                    exportDataType = CALVETIX.Export.CanDB.DataType.UInt16;
                    break;
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_INT32:
                    exportDataType = CALVETIX.Export.CanDB.DataType.SInt32;
                    break;
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_UINT32:
                    exportDataType = CALVETIX.Export.CanDB.DataType.UInt32;
                    break;
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_INT64:
                    exportDataType = CALVETIX.Export.CanDB.DataType.SInt64;
                    break;
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_UINT64:
                    exportDataType = CALVETIX.Export.CanDB.DataType.UInt64;
                    break;
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_FLOAT32:
                    exportDataType = CALVETIX.Export.CanDB.DataType.Float32;
                    break;
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_FLOAT64:
                    exportDataType = CALVETIX.Export.CanDB.DataType.Float64;
                    break;
            }

            return (exportDataType);
        }



        internal static bool IsSigned(CALVETIX.Shared.Types.DataType dataType)
        {
            bool retval = true;
            // Only the four unsigned integer types give false. Float types and any other value
            // report signed.
            switch (dataType)
            {
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_UINT8:
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_UINT16:
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_UINT32:
                case CALVETIX.Shared.Types.DataType.DATATYPE_SENSOR_UINT64:
                    retval = false;
                    break;
            }
            return retval;
        }

        internal static bool IsSigned(CALVETIX.Export.CanDB.DataType dataType)
        {
            bool retval = true;
            // As in the overload above, only the four unsigned integer types give false. Float
            // types and any other value report signed.
            switch (dataType)
            {
                case CALVETIX.Export.CanDB.DataType.UInt8:
                case CALVETIX.Export.CanDB.DataType.UInt16:
                case CALVETIX.Export.CanDB.DataType.UInt32:
                case CALVETIX.Export.CanDB.DataType.UInt64:
                    retval = false;
                    break;
            }
            return retval;
        }
    }
}
