using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Shared.Types;
using System;
using System.Linq;
using Properties = CanSend.Configuration.Properties;

namespace CanSend
{
    /// <summary>
    /// Represents a CAN packet in the Sensor Configuration UI.
    /// This class is instantiated for each CAN packet that the user creates in the UI.
    /// The package CanSend.Configuration must be compiled as a DLL which is then imported in the Sensor Configuration UI.
    /// The new extension can then be used from the Sensor Configuration UI directly for MAL files
    /// that were opened or created within this configuration tool.
    /// </summary>
    public class CanSendStandardPacket : IMalNodeExtension, ICheckConfiguration
    {
        /// <summary>
        /// Definition of parameter keys. These definitions need to be known by this plugin's UI and by the MAL SDK modules.
        /// Used parameters are persisted with the MAL file and loaded from file (even outside the plugin).
        /// </summary>
        private const string PARAMETER_CAN_START_BIT = "canStartBit";
        /// <summary>
        /// These keys are stored in MAL files. Changing a string means values saved under the old
        /// key are no longer read.
        /// </summary>
        private const string PARAMETER_CAN_BIT_COUNT = "canBitCount";
        private const string PARAMETER_CAN_BYTE_ORDER = "canByteOrder";

        /// <summary>
        /// Definition of status flags that can be set for and removed from a MAL node.
        /// </summary>
        public const ushort STATUS_INFORMATION = 0;
        /// <summary>
        /// Codes 1 to 7 are errors cleared together by ClearStatus. STATUS_INFORMATION is removed
        /// only in DataTypeChanged when no message was produced.
        /// </summary>
        public const ushort STATUS_ERROR_BITMASK_CONFLICT = 1;
        public const ushort STATUS_ERROR_ORDER_NOT_SUPPORTED = 2;
        public const ushort STATUS_ERROR_NAME_TOO_LONG = 3;
        public const ushort STATUS_ERROR_CAN_INCONSISTENT_DATA_RANGE = 4;
        public const ushort STATUS_ERROR_CAN_BIT_COUNT_FIX_FOR_FLOAT = 5;
        public const ushort STATUS_ERROR_CAN_BIT_COUNT_BIGGER_THAN_MAX = 6;
        public const ushort STATUS_ERROR_CAN_BIT_COUNT_LESS_THAN_MIN = 7;

        // MAL will usually store names in UTF-8 encoding. We define the max. length of 32 Bytes in UTF-8.
        private const ushort CHANNEL_NAME_UTF8_LENGTH_MAX_IN_BYTES = 32;

        /// <summary>
        /// Data that is relevant for individual MAL node instances. Note that this POCO class is instantiated once for each
        /// channel or packet defined by the user. Therefore, a members can only store data for its own packet.
        /// Shared data, e.g., for multiple packets, needs to be maintained in CanSendStandardMessageModule.
        /// </summary>
        private IMalNode malNode;

        /// <summary>
        /// Flag to suppress error status for invalid CAN signal settings (CAN start bit, bit count etc.) while MAL parameters are set.
        /// The UI may set the parameters step by step due to MAL parameter dependencies. Then after a single parameter has been set and before the dependent parameters
        /// have not yet been set the new parameter setting could temporarily lead to an error state (but e.g. within valid range) which would flicker in the UI.
        /// By default, this flag is initialized to false. Before a CAN parameter is set by this class
        /// this flag gets set to true and reset to false at the end of the update process.
        /// </summary>
        private bool SuppressErrorMessageOnCanSettingsChange;

        /// <summary>
        /// Initializes a new instance of the <see cref="CanSendStandardPacket"/> class.
        /// This is the constructor of the MAL node extension. The public (default) constructor is used in the Sensor Configuration UI
        /// when an instance is created.
        /// </summary>
        public CanSendStandardPacket()
        {
            this.SuppressErrorMessageOnCanSettingsChange = false;
        }



        /// <summary>
        /// Gets the bit mask of all used bits of this packet.
        /// </summary>
        /// <value>
        /// A bit field where zero (0) indicates bits free for use and one (1) indicates bits in use. (LSB = bit 0)
        /// </value>
        public UInt64 UsedBitMask
        {
            get
            {
                byte dlc = this.GetDlc();
                // The mask depends on the parent's current DLC, so it changes when the module's
                // DLC changes, even if this packet's parameters do not.
                return Tools.DetermineBitmaskFromCanSettings(this.CanByteOrder, dlc, this.CanStartBit, this.CanBitCount);
            }
        }

        /// <summary>
        /// Updates the <see cref="CanStartBit"/> and the <see cref="CanBitCount"/> parameters according to the values provided.
        /// </summary>
        /// <param name="startIndex">Start index of the useful data interval inside an image of a CAN data frame.</param>
        /// <param name="count">The number of data to use within the CAN data frame.</param>
        public void UseDataInterval(byte startIndex, byte count)
        {
            byte startBit;
            byte bitCount;
            byte dlc = this.GetDlc();
            Tools.IntervalToCanSettings(this.CanByteOrder, dlc, startIndex, count, out startBit, out bitCount);
            // Start bit is written before bit count. Each setter suppresses validation only for
            // its own write, so the intermediate pair (new start bit, old count) is not rejected.
            this.CanStartBit = startBit;
            this.CanBitCount = bitCount;
        }

        /// <summary>
        /// Called after the user interactively created this Channel node and assigned this extension to it.
        /// Try to select a meaningful default, or prepare settings that wait for user information.
        /// </summary>
        public void InitAfterUserCreate()
        {
            CanSendStandardMessageModule msg = this.MalNode.ParentExtension as CanSendStandardMessageModule;
            String logMessage = String.Empty;
            UInt64 occupiedMask = 0;
            byte dlc = this.GetDlc();
            byte dCount = Tools.CanDataBitCount(dlc);
            byte requiredCount = 1;
            byte desiredCount = 8;
            byte startIndex = 0;
            byte maximumGap = 0;

            // For standard packets we take over the data width from the MAL channel (i.e. PacketChannel)
            IMalPacket packetChannel = this.MalNode as IMalPacket;

            // Byteorder other than INTEL not supported at the moment, ignore channel
            if (this.CanByteOrder != ByteOrder.BYTEORDER_INTEL)
            {
                // Returning here also skips CheckSignalsInMessageIncludeThis, so the module is not
                // asked to re-check after a non-Intel channel is created.
                return;
            }

            // Desired width in bits follows the channel's data size. Example: DataSize 4 gives 32,
            // DataSize 8 gives 64. For floats, requiredCount equals this width, so only a gap of
            // the full width is accepted. For integers, any gap of at least one bit is accepted.
            desiredCount = (byte)(8 * packetChannel.DataSize);
            if (packetChannel.DataType.IsFloat())
            {
                requiredCount = desiredCount;
            }

			// Search for a gap to fit the packet in if CanSendStandardMessageModule has been passed,
			// otherwise - as e.g. when importing a channel node from a CAN database - keep the default.
            if (msg != null)
            {
                occupiedMask = msg.GetUsedBitMask(this);

                // Case A: We have a gap big enough for the desired count, limit nothing:
                startIndex = Tools.GetIndexOfFirstGapWithMinimumLength(dlc, occupiedMask, desiredCount);
                // The code treats an index at or beyond dCount as "no gap of desiredCount bits
                // found".
                if (startIndex < dCount)
                {
                    maximumGap = desiredCount;
                }

                // Case B: We don't have a gap big enough for the desired count, limit the count to the biggest gap we can find:
                else
                {
                    maximumGap = Tools.GetMaximumGapLength(dlc, occupiedMask, out startIndex);

                    // Required bit count to hold the floating point number (if a float is hold) is missing (and no gap big enough), then reset:
                    if (maximumGap < requiredCount)
                    {
                        // Setting startIndex to dCount with a gap of 0 makes the check below fail.
                        // The start bit and bit count then keep their defaults and no interval is
                        // written.
                        maximumGap = 0;
                        startIndex = dCount;
                    }
                }
            }

            // Use the bits until a value is reached that does not fit for the signal
            if ((startIndex < dCount) && (maximumGap > 0))
            {
                this.UseDataInterval(startIndex, maximumGap);
                // Example: desiredCount 32 and the largest free gap is 12 bits. The signal gets 12
                // bits, and the information status reports 12 of 32.
                if (maximumGap != desiredCount)
                {
                    logMessage = String.Format(Properties.Resources.CAN_BIT_COUNT_LIMITED_AFTER_SIGNAL_CREATION, maximumGap, desiredCount);
                    this.malNode.AddStatusInformation(logMessage);
                }
            }

            // Inform the UI to update the view because the new channel has added to the module regardless whether useful data was found or not.
            this.CheckSignalsInMessageIncludeThis();
        }

        /// <summary>
        /// Registers the node. The CanSend_ChannelExtension is fully loaded.
        /// Additional activation requiring other modules may be performed.
        /// </summary>
        public void InitAfterLoad()
        {
        }

        /// <summary>
        /// Should unregister the node. Called when the node is about to be
        /// permanently removed by user (not sensor).
        /// </summary>
        public void CleanupBeforeUserDelete()
        {
            // The node is excluded explicitly because it is still a child of the module while this
            // runs.
            CheckSignalsInMessageExcludeThis();
        }

        /// <summary>
        /// Gets or sets the linked MAL node.
        /// </summary>
        public IMalNode MalNode
        {
            get { return this.malNode; }
            set { this.malNode = value; }
        }


        /// <summary>
        /// Gets the CAN start bit. (CAN start bit within CAN data)
        /// </summary>
        /// <value>
        /// Bit index of the signal's start bit.
        /// </value>
        public byte CanStartBit
        {
            get
            {
                // If GetParameter returns null, Convert.ToByte yields 0. A stored value outside
                // 0..255 throws OverflowException.
                return Convert.ToByte(this.malNode.GetParameter(CanSendStandardPacket.PARAMETER_CAN_START_BIT));
            }

            set
            {
                try
                {
                    // The flag makes CanStartBitChanging and CanBitCountChanging accept any value
                    // while this write is in progress. The finally block resets it even if
                    // SetParameter throws; otherwise range and overlap checks would stay switched
                    // off for this packet.
                    this.SuppressErrorMessageOnCanSettingsChange = true;
                    this.malNode.SetParameter(CanSendStandardPacket.PARAMETER_CAN_START_BIT, value);
                }
                finally
                {
                    this.SuppressErrorMessageOnCanSettingsChange = false;
                }
            }
        }


        /// <summary>
        /// Gets the CAN bit count. (CAN bit count of data) This includes the Start Bit.
        /// </summary>
        /// <value>
        /// Number of bits (for example for an unsigned 13 bit channel the bit count would be 13).
        /// </value>
        public byte CanBitCount
        {
            get
            {
                return Convert.ToByte(this.malNode.GetParameter(CanSendStandardPacket.PARAMETER_CAN_BIT_COUNT));
            }

            set
            {
                try
                {
                    this.SuppressErrorMessageOnCanSettingsChange = true;
                    this.malNode.SetParameter(CanSendStandardPacket.PARAMETER_CAN_BIT_COUNT, value);
                }
                finally
                {
                    this.SuppressErrorMessageOnCanSettingsChange = false;
                }
            }
        }


        /// <summary>
        /// Gets the byte order of the Signal. (CAN Byte Order)
        /// </summary>
        /// <value>
        /// Byte order of the Signal. (CAN Byte Order)
        /// </value>
        public ByteOrder CanByteOrder
        {
            get
            {
                // A stored value that does not match a defined ByteOrder member still casts
                // without error; IsByteOrderValid decides whether it is supported.
                return (ByteOrder)Convert.ToUInt32(this.malNode.GetParameter(CanSendStandardPacket.PARAMETER_CAN_BYTE_ORDER));
            }

            set
            {
                // No suppression flag is set here, so CanByteOrderChanging validates every write
                // of this parameter.
                this.malNode.SetParameter(CanSendStandardPacket.PARAMETER_CAN_BYTE_ORDER, value);
            }
        }


        /// <summary>
        /// Gets a value indicating whether the UI allows editing the CAN start bit. Used to disable
        /// the UI element if required.
        /// </summary>
        /// <value>
        /// <c>true</c> to allow editing; otherwise, <c>false</c>.
        /// </value>
        public object canStartBitEnableEdit
        {
            get
            {
                IMalPacket signal = this.MalNode as IMalPacket;
                if (signal != null)
                {
                    // Only FLOAT64 locks the start bit. FLOAT32 keeps the start bit editable,
                    // while both float types lock the bit count.
                    if (signal.DataType == DataType.DATATYPE_SENSOR_FLOAT64)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the UI allows editing the CAN bit count. Used to disable
        /// the UI element if required.
        /// </summary>
        /// <value>
        /// <c>true</c> to allow editing; otherwise, <c>false</c>.
        /// </value>
        public object canBitCountEnableEdit
        {
            get
            {
                IMalPacket signal = this.MalNode as IMalPacket;
                if (signal != null)
                {
                    // Float bit counts are fixed to the type width, see CanBitCountChanging, so
                    // editing is disabled for both float types.
                    if (signal.DataType.IsFloat())
                    {
                        return false;
                    }
                }

                return true;
            }
        }



        /// <summary>
        /// This callback is called when the parameter value for data type is changed. The CAN settings
        /// and the sensor range are adapted to the new data type.
        /// </summary>
        /// <param name="newValue">The new data type.</param>
        public void DataTypeChanged(object newValue)
        {
            // Byteorder other than INTEL not supported at the moment, ignore channel
            if (this.CanByteOrder != ByteOrder.BYTEORDER_INTEL)
            {
                return;
            }

            DataType selectedType = (DataType)newValue;
            String logMessage = String.Empty;

            double sensorBinaryMax = 0;

            bool isFloat = false;
            ByteOrder canOrder = this.CanByteOrder; // ByteOrder of the signal
            byte dlc = this.GetDlc();         // DLC of the packet, determines the used CAN databytes range
            byte dCount = Tools.CanDataBitCount(dlc); // Number of bits available in the CAN data
            byte startBit = this.CanStartBit; // Start bit of the signal
            byte bitCount = this.CanBitCount; // Bit count of the signal
            byte newStartBit;                 // Adapted start bit of the signal
            byte newBitCount;                 // Adapted bit count of the signal
            byte gap;                         // Number of free (unused) bits available after startIndex
            IMalPacket packet = this.MalNode as IMalPacket; // Used to adapt MAL params SensorMax, PhysicalMin, PhysicalMax
            byte startIndex;                  // startIndex of the signal (CanStartBit converted to byte order)
            byte count;                       // count of the signal (CanBitCount converted to byte order)
            byte desiredCount;                // Desired bit count of the signal
            UInt64 usedMask = 0;                              // All bits used by other packets in the CanSendStandardMessageModule
            CanSendStandardMessageModule msg = this.MalNode.ParentExtension as CanSendStandardMessageModule;

            // Example: a 2-byte integer type gives suggestedBitCount 16; FLOAT64 gives 64.
            byte dataSize = (byte)selectedType.GetDataSize();
            int suggestedBitCount = 8 * dataSize;       // Max. required bit count to hold the selected type
            desiredCount = (byte)suggestedBitCount;     // Desired bit count can be reduced later if e.g. gaps are too small
            isFloat = selectedType.IsFloat();

            // Calculate start index and bit count in CAN points of view:
            Tools.CanSettingsToInterval(canOrder, dlc, startBit, bitCount, out startIndex, out count);

            // Do we have a CanSendStandardMessageModule?
            if (msg != null)
            {
                // Obtain bits already occupied by another packet:
                usedMask = msg.GetUsedBitMask(this);

                // Determine gap after startIndex:
                gap = Tools.GetGapLengthAtIndex(dlc, usedMask, startIndex);
                // Only integer types are shrunk to the free gap after startIndex. A float keeps
                // its full width even if that overlaps another packet; CheckSignalsInMessage at
                // the end of this method re-evaluates the module.
                if (!isFloat && (desiredCount > gap))
                {
                    desiredCount = gap;     // Limit to the available bits that are not occupied
                }
                // A gap of 0 at startIndex would give a 0-bit signal. It is raised to 1 bit, which
                // then overlaps whatever occupies that index.
                if (desiredCount < 1)
                {
                    desiredCount = 1;       // Again signals need more than 0 bits
                }
            }

            // Do we need to log why we could not keep the count?
            if (desiredCount != suggestedBitCount)
            {
                // Only the first message is kept. The later "adapted" texts are added only when
                // this one is empty.
                logMessage = String.Format(Properties.Resources.LIMITED_BIT_COUNT_AFTER_DATA_TYPE_CHANGE, desiredCount, suggestedBitCount);
            }

            // Has the bit count to be changed?
            if (count != desiredCount)
            {
                // Float does not allow smaller counts, reduce start bit with increased bit count.
                // Range check: Move startIndex back if the required bit count does not fit anymore.
                if (isFloat && desiredCount <= dCount)
                {
                    // A float cannot be shortened, so the interval is shifted down until it ends
                    // at the last data bit. Example: dCount 64, FLOAT32 (desiredCount 32),
                    // startIndex 40: 40 > 64 - 32, so startIndex becomes 32 and the signal covers
                    // indices 32..63.
                    if (startIndex > (dCount - desiredCount))
                    {
                        startIndex = (byte)(dCount - desiredCount);
                    }
                }

                // Do we reach beyond the available bits?
                if (!isFloat || desiredCount <= dCount)
                {
                    Tools.IntervalToCanSettings(canOrder, dlc, startIndex, desiredCount, out newStartBit, out newBitCount);
                }
                else
                {
                    // Alternative startIndex (default to 0):
                    startIndex = 0;
                    // This branch is reached only for a float wider than the frame. dataSize is
                    // passed in the DLC position, so the interval is converted as if the frame
                    // were exactly as long as the type (4 bytes for FLOAT32, 8 for FLOAT64). The
                    // resulting start bit and count can lie outside the current DLC, which
                    // IsCanSignalSettingsConsistent reports as an inconsistent data range.
                    Tools.IntervalToCanSettings(canOrder, dataSize, startIndex, desiredCount, out newStartBit, out newBitCount);
                }

                // Changed bit count and start bit?
                if ((newBitCount != bitCount) && (newStartBit != startBit))
                {
                    // set values (bit count before start bit because the bit count will increase
                    // later requiring again changing start bit if it gets set before bit count):
                    this.CanBitCount = newBitCount;
                    this.CanStartBit = newStartBit;

                    // Log this only if we have not set a message text before:
                    if (String.IsNullOrEmpty(logMessage))
                    {
                        logMessage = String.Format(Properties.Resources.CAN_START_BIT_AND_CAN_BIT_COUNT_ADAPTED_DUE_TO_DATA_FORMAT, startBit, newStartBit, bitCount, newBitCount);
                    }
                }

                // Changed bit count?
                else if (newBitCount != bitCount)
                {
                    this.CanBitCount = newBitCount;

                    // Log this only if we have not set a message text before:
                    if (String.IsNullOrEmpty(logMessage))
                    {
                        logMessage = String.Format(Properties.Resources.CAN_BIT_COUNT_ADAPTED_DUE_TO_DATA_FORMAT, bitCount, newBitCount);
                    }
                }

                // Changed start bit?
                else if (newStartBit != startBit)
                {
                    this.CanStartBit = newStartBit;

                    // Log this only if we have not set a message text before:
                    if (String.IsNullOrEmpty(logMessage))
                    {
                        logMessage = String.Format(Properties.Resources.CAN_START_BIT_ADAPTED_DUE_TO_DATA_FORMAT, startBit, newStartBit);
                    }
                }
            }

            // Send the info message, it will be removed if empty:
            this.malNode.AddStatusInformation(logMessage);

            // If the message is empty, remove the full info status
            if (String.IsNullOrEmpty(logMessage))
            {
                this.malNode.RemoveStatus(STATUS_INFORMATION);
            }

            // Set the interval range the sensor can hold:
            switch (selectedType)
            {
                case DataType.DATATYPE_SENSOR_UINT64:
                    // UInt64.MaxValue and Int64.MaxValue are not exact doubles. They round to 2^64
                    // (18446744073709551616) and 2^63, so SensorMax is slightly above the true
                    // integer maximum.
                    sensorBinaryMax = UInt64.MaxValue;
                    break;
                case DataType.DATATYPE_SENSOR_INT64:
                    sensorBinaryMax = Int64.MaxValue;
                    break;
                case DataType.DATATYPE_SENSOR_FLOAT32:
                    sensorBinaryMax = float.MaxValue;
                    break;
                case DataType.DATATYPE_SENSOR_FLOAT64:
                    sensorBinaryMax = double.MaxValue;
                    break;
                default:
                    sensorBinaryMax = selectedType.BinaryMax();
                    break;
            }

            // SensorMax is written before PhysicalMax copies it, so the physical range takes the
            // new maximum. Any earlier physical scaling is replaced by the sensor range.
            // PhysicalMin takes SensorMin, which this method does not change.
            packet.SensorMax = sensorBinaryMax;
            packet.PhysicalMin = packet.SensorMin;
            packet.PhysicalMax = packet.SensorMax;

            // Check the signals in the module to prevent overlapping with this change:
            CheckSignalsInMessage();
        }

        /// <summary>
        /// This callback is called when the parameter value for active is changed.
        /// </summary>
        /// <param name="newValue">The new value of the parameter.</param>
        /// <returns>
        /// null or empty when no error. Otherwide it returns an error message that should be
        /// shown to the user as error message.
        /// </returns>
        public string OnActiveChanged(object newValue)
        {
            // Activation is never rejected; the module's signals are re-checked after every
            // change.
            this.CheckSignalsInMessage();

            return string.Empty;
        }

        /// <summary>
        /// This callback is called before the parameter value for the name is changed. So it is possible
        /// to reject an invalid value entered by the user.
        /// </summary>
        /// <param name="newValue">The new value of the parameter.</param>
        /// <returns>null or empty when no error. Otherwide it returns an error message that should be
        /// shown to the user as error message.</returns>
        public string OnValidateName(object newValue)
        {
            // Every name is accepted before the change. Length is checked afterwards in
            // OnNameChanged, so an over-long name is stored and marked with an error status
            // instead of being refused.
            return string.Empty;
        }

        /// <summary>
        /// This callback is called after the parameter value for the name is changed. It can be used when a MAL node
        /// need to react on name changes.
        /// </summary>
        /// <param name="newValue">The new value.</param>
        /// <returns>
        /// null or empty on success. Otherwise it returns an error message that should be
        /// shown to the user as error message.
        /// </returns>
        public string OnNameChanged(object newValue)
        {
            this.VerifyName();
            return string.Empty;
        }


        /// <summary>
        /// Overrides access to this parameter (CanStartBit) to have a chance to invalidate new values
        /// provided by the user.
        /// </summary>
        /// <param name="newValue">The new parameter value.</param>
        /// <returns>Returns an error message when the value is not allowed, <see cref="string.Empty"/> otherwise.</returns>
        public string CanStartBitChanging(object newValue)
        {
            string errorMessage = String.Empty;

            // Byteorder other than INTEL not supported at the moment, accept all values
            if (this.CanByteOrder != ByteOrder.BYTEORDER_INTEL)
            {
                return errorMessage;
            }

            // Other functions are already setting parameter, overriding their error messages might indicate an invalid value
            // while a change of this parameter is planned.
            if (this.SuppressErrorMessageOnCanSettingsChange)
            {
                return errorMessage;
            }

            // New start bit param value:
            byte startBit = (byte)newValue;

            // Keep these for clarity:
            ByteOrder canByteOrder = this.CanByteOrder;
            byte dlc = this.GetDlc();
            byte bitCount = this.CanBitCount;
            UInt64 bitMask = 0;

            // Check if the signal will fit within the DLC range
            if (!Tools.IsCanSignalSettingsConsistent(canByteOrder, dlc, startBit, bitCount))
            {
                errorMessage = String.Format(Properties.Resources.ERROR_CAN_INCONSISTENT_DATA_RANGE, Tools.DataBitIndexMax(dlc));
            }

            // Check if the signal will not collide with other signals
            else
            {
                bitMask = Tools.DetermineBitmaskFromCanSettings(canByteOrder, dlc, startBit, bitCount);
                // The new start bit is rejected only if it collides while the current position
                // does not. A signal that already overlaps can be moved to another overlapping
                // position without an error here.
                if (!this.IsBitMaskValid(bitMask) && this.IsBitMaskValid())
                {
                    errorMessage = String.Format(Properties.Resources.CAN_START_BIT_INVALID, startBit);
                }
            }

            return errorMessage;
        }

        /// <summary>
        /// The causes the system to check the messages of the signal for validity when the CAN start bit param
        /// was successfully modified from inside the UI. Note that this function is not called when the parameter is set
        /// by reasons outside of the UI.
        /// </summary>
        /// <param name="newValue">The new parameter value.</param>
        public void CanStartBitChanged(object newValue)
        {
            this.CheckSignalsInMessage();
        }


        /// <summary>
        /// Overrides access to this parameter (CanBitCount) to have a chance to invalidate new values
        /// provided by the user.
        /// </summary>
        /// <param name="newValue">The new parameter value.</param>
        /// <returns>Returns an error message when the value is not allowed, <see cref="string.Empty"/> otherwise.</returns>
        public string CanBitCountChanging(object newValue)
        {
            string errorMessage = String.Empty;

            // Byteorder other than INTEL not supported at the moment, accept all values
            if (this.CanByteOrder != ByteOrder.BYTEORDER_INTEL)
            {
                return errorMessage;
            }

            // Other functions are already setting parameter, overriding their error messages might indicate an invalid value
            // while a change of this parameter is planned.
            if (this.SuppressErrorMessageOnCanSettingsChange)
            {
                return errorMessage;
            }

            // newValue must be a boxed byte. Unboxing another numeric type throws
            // InvalidCastException.
            byte bitCount = (byte)newValue;
            DataType dataType = DataType.DATATYPE_NONE;
            ByteOrder canByteOrder = this.CanByteOrder; // ByteOrder of the signal
            byte dlc = this.GetDlc();                   // DLC of the packet, determines the used CAN databytes range
            byte startBit = this.CanStartBit;           // Start bit of the signal
            UInt64 bitMask = 0;
            bool isFloat = false; // Float = 32 bit, Double = 64 bit
            byte maxBits = 64; // Largest integer type is UInt64 (64 bit)

            // According to the data type longer intervals are allowed (like 32 bit if data type is UInt32 etc.)
            IMalPacket packet = this.MalNode as IMalPacket;
            // Without an IMalPacket, no check runs and every bit count is accepted.
            if (packet != null)
            {
                dataType = packet.DataType;     // Determine allowed range by the data type
                // Example: a 2-byte type gives maxBits 16; an 8-byte type gives 64, which still
                // fits in a byte.
                maxBits = (byte)dataType.GetDataSize();
                maxBits *= 8;
                isFloat = dataType.IsFloat();
                if (isFloat)
                {
                    // Float bit counts must equal the type width exactly, 32 for FLOAT32 and 64
                    // for FLOAT64. A smaller or larger value is refused.
                    if (bitCount != maxBits)
                    {
                        errorMessage = String.Format(Properties.Resources.ERROR_CAN_BIT_COUNT_FIX_FOR_FLOAT, maxBits);
                    }
                }
                else if (bitCount > maxBits)
                {
                    errorMessage = String.Format(Properties.Resources.ERROR_CAN_BIT_COUNT_BIGGER_THAN_MAX, maxBits);
                }
                else if (bitCount > 0)
                {
                    bitMask = Tools.DetermineBitmaskFromCanSettings(canByteOrder, dlc, startBit, bitCount);
                    // Unlike CanStartBitChanging, overlap is checked before the DLC range, and a
                    // collision is rejected even if the current settings already collide.
                    if (!IsBitMaskValid(bitMask))
                    {
                        errorMessage = String.Format(Properties.Resources.ERROR_CAN_BIT_COUNT_OVERLAPPING_SIGNALS);
                    }
                    else if (!Tools.IsCanSignalSettingsConsistent(canByteOrder, dlc, startBit, bitCount))
                    {
                        errorMessage = String.Format(Properties.Resources.ERROR_CAN_INCONSISTENT_DATA_RANGE, Tools.DataBitIndexMax(dlc));
                    }
                }
            }

            return errorMessage;
        }

        /// <summary>
        /// The causes the system to check the messages of the signal for validity.
        /// when the CAN bit count param was successfully modified from inside the UI. Note that this function is not called when the parameter is set
        /// by reasons outside of the UI.
        /// </summary>
        /// <param name="newValue">The new parameter value.</param>
        public void CanBitCountChanged(object newValue)
        {
            this.CheckSignalsInMessage();
        }

        /// <summary>
        /// Overrides access to this parameter (CanByteOrder) to have a chance to invalidate new values
        /// provided by the user.
        /// </summary>
        /// <param name="newValue">The new parameter value.</param>
        /// <returns>Returns an error message when the value is not allowed, <see cref="string.Empty"/> otherwise.</returns>
        public string CanByteOrderChanging(object newValue)
        {
            ByteOrder byteOrder = (ByteOrder)newValue;
            if (!this.IsByteOrderValid(byteOrder))
            {
                // An unsupported byte order is refused before it is stored.
                return String.Format(Properties.Resources.ERROR_BYTE_ORDER_NOT_SUPPORTED, byteOrder.ToString());
            }

            return String.Empty;
        }

        /// <summary>
        /// The causes the system to check the messages of the signal for validity.
        /// when the CAN byte order param was successfully modified from inside the UI. Note that this function is not called when the parameter is set
        /// by reasons outside of the UI.
        /// </summary>
        /// <param name="newValue">The new parameter value.</param>
        public void CanByteOrderChanged(object newValue)
        {
            this.CheckSignalsInMessage();
        }

        /// <summary>
        /// Gets the dlc from the parent module. Use to know the current data size of CAN messages.
        /// Without a parent module it returns the default value 8.
        /// </summary>
        /// <returns>Returns the current data length code.</returns>
        protected byte GetDlc()
        {
            // Without a parent CanSendStandardMessageModule, for example during import, a DLC of 8
            // is assumed.
            byte dlc = 8;
            CanSendStandardMessageModule msg = this.MalNode.ParentExtension as CanSendStandardMessageModule;
            if (msg != null)
            {
                dlc = msg.Dlc;
            }

            return dlc;
        }

        /// <summary>
        /// Determines whether the current name of the packet is valid or not.
        /// </summary>
        /// <returns>True if the name of this packet is valid; False if the name of this packet is not valid</returns>
        public bool IsNameValid()
        {
            return this.IsNameValid(this.MalNode.Name);
        }

        /// <summary>
        /// Determines whether the name of the packet is valid or not.
        /// </summary>
        /// <param name="name">name</param>
        /// <returns>True if the name is valid; False if the name is not valid</returns>
        public bool IsNameValid(string name)
        {
            // The limit counts UTF-8 bytes, not characters. Example: 32 ASCII characters fit, but
            // only 16 characters that each take two bytes, such as "ä".
            return Tools.IsUTF8ByteLengthValid(name, CHANNEL_NAME_UTF8_LENGTH_MAX_IN_BYTES);
        }

        /// <summary>
        /// Gets the value indicating whether the byte order of this packet is valid or not.
        /// </summary>
        /// <param name="byteOrder">The current byte order.</param>
        /// <returns>True if the byte order is valid; False if the byte order is not valid</returns>
        private bool IsByteOrderValid(ByteOrder byteOrder)
        {
            return Tools.IsByteOrderValid(byteOrder);
        }

        /// <summary>
        /// Determines whether the currently selected range (given by <see cref="CanStartBit"/> and <see cref="CanBitCount"/>)
        /// is free for use, or whether the range is occupied by another packet.
        /// </summary>
        /// <returns>
        /// True if the bit mask is valid; False if the bit mask is not valid
        /// </returns>
        public bool IsBitMaskValid()
        {
            return this.IsBitMaskValid(this.UsedBitMask);
        }

        /// <summary>
        /// Determines whether a bit mask (given as parameter) collides with the packets of a same module or kept free.
        /// </summary>
        /// <param name="bitMask">The bit mask to test.</param>
        /// <returns>True if the bit mask does not collide with other packets of this module; False otherwise</returns>
        public bool IsBitMaskValid(UInt64 bitMask)
        {
            bool mergedBitMaskValid = true;
            CanSendStandardMessageModule msg = this.MalNode.ParentExtension as CanSendStandardMessageModule;
            UInt64 usedBitMask = 0;

            // Byteorder other than INTEL not supported at the moment, ignore channel
            if (this.CanByteOrder != ByteOrder.BYTEORDER_INTEL)
            {
                // Non-Intel byte orders are treated as never colliding with other packets.
                return true;
            }

            if (msg != null)
            {
                // Retrieve the used bits of all other packets of the actual module:
                usedBitMask = msg.GetUsedBitMask(this);

                // Check if the new bits are free to use:
                mergedBitMaskValid = Tools.IsMergedBitMaskValid(usedBitMask, bitMask);
            }

            return mergedBitMaskValid;
        }

        /// <summary>
        /// Determines whether the settings for start bit, bit count and byte order are consistent, which
        /// means that the resulting bit mask falls into the range set by the current DLC.
        /// </summary>
        /// <returns>True if the settings for start bit, bit count and byte order are consistent; False otherwise</returns>
        public bool IsCanSignalSettingsConsistent()
        {
            byte dlc = this.GetDlc();
            return Tools.IsCanSignalSettingsConsistent(this.CanByteOrder, dlc, this.CanStartBit, this.CanBitCount);
        }

        /// <summary>
        /// Determine status for bit count range, so that the signal does not exceed the data type limit.
        /// Sets the signal's error status to STATUS_ERROR_CAN_BIT_COUNT_FIX_FOR_FLOAT, STATUS_ERROR_CAN_BIT_COUNT_BIGGER_THAN_MAX
        /// or STATUS_ERROR_CAN_BIT_COUNT_LESS_THAN_MIN if required.
        /// </summary>
        public void SetErrorStatusForBitCountRange()
        {
            string errorMessage = String.Empty;
            IMalPacket packet = this.MalNode as IMalPacket;
            DataType dataType = DataType.DATATYPE_NONE;
            byte startBit = this.CanStartBit;
            byte bitCount = this.CanBitCount;
            bool isFloat = false; // Float = 32 bit, Double = 64 bit
            byte minBits = 1;
            byte maxBits = 64; // Largest integer type is UInt64 (64 bit)

            // According to the data type longer intervals are allowed (like 32 bit if data type is UInt32 etc.)
            if (packet != null)
            {
                dataType = packet.DataType;      // Determine allowed range by the data type
                maxBits = (byte)dataType.GetDataSize();
                maxBits *= 8;
                isFloat = dataType.IsFloat();
                // The checks return after the first hit, so at most one of the three bit-count
                // statuses is set per call. Nothing is removed here; stale statuses are cleared
                // only by ClearStatus.
                if (isFloat && (bitCount != maxBits))
                {
                    errorMessage = String.Format(Properties.Resources.ERROR_CAN_BIT_COUNT_FIX_FOR_FLOAT, maxBits);
                    this.MalNode.AddStatusError(CanSendStandardPacket.STATUS_ERROR_CAN_BIT_COUNT_FIX_FOR_FLOAT, errorMessage);
                    return;
                }

                if (bitCount > maxBits)
                {
                    errorMessage = String.Format(Properties.Resources.ERROR_CAN_BIT_COUNT_BIGGER_THAN_MAX, maxBits);
                    this.MalNode.AddStatusError(CanSendStandardPacket.STATUS_ERROR_CAN_BIT_COUNT_BIGGER_THAN_MAX, errorMessage);
                    return;
                }

                if (bitCount < minBits)
                {
                    errorMessage = String.Format(Properties.Resources.ERROR_CAN_BIT_COUNT_LESS_THAN_MIN, minBits);
                    this.MalNode.AddStatusError(CanSendStandardPacket.STATUS_ERROR_CAN_BIT_COUNT_LESS_THAN_MIN, errorMessage);
                    return;
                }
            }
        }

        /// <summary>
        /// Clears the status.
        /// </summary>
        protected void ClearStatus()
        {
            // STATUS_INFORMATION (0) is not removed here. Information texts from data type changes
            // or signal creation survive a configuration check.
            this.MalNode.RemoveStatus(CanSendStandardPacket.STATUS_ERROR_BITMASK_CONFLICT);
            this.MalNode.RemoveStatus(CanSendStandardPacket.STATUS_ERROR_ORDER_NOT_SUPPORTED);
            this.MalNode.RemoveStatus(CanSendStandardPacket.STATUS_ERROR_NAME_TOO_LONG);
            malNode.RemoveStatus(CanSendStandardPacket.STATUS_ERROR_CAN_INCONSISTENT_DATA_RANGE);
            malNode.RemoveStatus(CanSendStandardPacket.STATUS_ERROR_CAN_BIT_COUNT_FIX_FOR_FLOAT);
            malNode.RemoveStatus(CanSendStandardPacket.STATUS_ERROR_CAN_BIT_COUNT_BIGGER_THAN_MAX);
            malNode.RemoveStatus(CanSendStandardPacket.STATUS_ERROR_CAN_BIT_COUNT_LESS_THAN_MIN);
        }

        /// <summary>
        /// Verifies the name.
        /// </summary>
        protected void VerifyName()
        {
            string errorMessage = String.Empty;

            // A renamed node is verified without ClearStatus
            this.MalNode.RemoveStatus(CanSendStandardPacket.STATUS_ERROR_NAME_TOO_LONG);

            // Check the name length in UTF-8 bytes
            if (!this.IsNameValid())
            {
                errorMessage = String.Format(Properties.Resources.CHANNEL_NAME_TOO_LONG, this.MalNode.Name, CHANNEL_NAME_UTF8_LENGTH_MAX_IN_BYTES);
                this.MalNode.AddStatusError(CanSendStandardPacket.STATUS_ERROR_NAME_TOO_LONG, errorMessage);
            }
        }

        /// <summary>
        /// Verifies the signal CAN settings.
        /// </summary>
        private void VerifySignalCanSettings()
        {
            // Error message for byte order
            string errorMessage = String.Empty;

            // Keep value for clarity
            ByteOrder byteOrder = this.CanByteOrder;

            // Check CAN byte order
            if (!this.IsByteOrderValid(byteOrder))
            {
                // Error message
                errorMessage = String.Format(Properties.Resources.ERROR_BYTE_ORDER_NOT_SUPPORTED, byteOrder.ToString());
                // An invalid byte order is reported before the Intel check below, so it gets its
                // error even though all further checks are skipped.
                this.MalNode.AddStatusError(CanSendStandardPacket.STATUS_ERROR_ORDER_NOT_SUPPORTED, errorMessage);
            }

            // Byteorder other than INTEL not supported at the moment, ignore channel:
            if (this.CanByteOrder != ByteOrder.BYTEORDER_INTEL)
            {
                return;
            }

            // Check the bit count against the data type
            this.SetErrorStatusForBitCountRange();

            // Keep DLC value for clarity:
            byte dlc = this.GetDlc() ;

            // Check if Signal is entirely within DLC range
            if (!this.IsCanSignalSettingsConsistent())
            {
                errorMessage = String.Format(Properties.Resources.ERROR_CAN_INCONSISTENT_DATA_RANGE, Tools.DataBitIndexMax(dlc));
                this.MalNode.AddStatusError(CanSendStandardPacket.STATUS_ERROR_CAN_INCONSISTENT_DATA_RANGE, errorMessage);
            }
        }

        /// <summary>
        /// Verifies the node configuration.
        /// </summary>
        protected void VerifyNodeConfiguration()
        {
            // Errors are cleared first so that problems fixed since the last check do not stay
            // visible. Each verification step then adds only the errors it still finds.
            this.ClearStatus();
            this.VerifyName();
            this.VerifySignalCanSettings();
        }

        /// <summary>
        /// Checks the signal parameter settings for validity. This can be triggered manually. This will be done when the configuration is loaded (done by the node's Parent object).
        /// </summary>
        public void CheckConfiguration()
        {
            this.VerifyNodeConfiguration();
        }

        /// <summary>
        /// Checks all signals in the message for validity and causes a re-evaluation of the messages. This task is triggered outside when needed.
        /// </summary>
        protected void CheckSignalsInMessage()
        {
            CanSendStandardMessageModule msg = this.MalNode.ParentExtension as CanSendStandardMessageModule;
            if (msg != null)
            {
                // Without a parent module nothing is checked.
                msg.CheckSignalsInMessage();
            }
        }

        /// <summary>
        /// Checks all signals in the message for validity and causes a re-evaluation of the messages (includes this node into the check).
        /// </summary>
        protected void CheckSignalsInMessageIncludeThis()
        {
            CanSendStandardMessageModule msg = this.MalNode.ParentExtension as CanSendStandardMessageModule;
            if (msg != null)
            {
                // This node is passed explicitly so it takes part in the check right after
                // creation.
                msg.CheckSignalsInMessageIncludeNode(this);
            }
        }

        /// <summary>
        /// Checks all signals in the message for validity and causes a re-evaluation of the messages (excludes this node from the check).
        /// </summary>
        protected void CheckSignalsInMessageExcludeThis()
        {
            CanSendStandardMessageModule msg = this.MalNode.ParentExtension as CanSendStandardMessageModule;
            if (msg != null)
            {
                msg.CheckSignalsInMessageExcludeNode(this);
            }
        }



    }
}
