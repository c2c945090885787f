/*
 * Builds CAN-database export messages from a free-running protocol node. Each active message list
 * under the node is walked, and each active message with at least one active signal becomes a
 * CanMessage. Messages are merged by CAN ID through the caller's shared messageMap. Each active
 * signal is converted to the export's byte order, data format and scaling. GetMultiplexor picks
 * the multiplexor signal of a message from its filter masks, so that every signal can be exported
 * as multiplexor, multiplexed or normal. Inactive nodes are skipped, and an invalid list, message
 * or active signal makes the whole result null. Connector checks are passed up to the parent
 * node's extension.
 */
using System;
using System.Collections.Generic;

using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Export.CanDB;

using CALVETIX.Shared.Types;
using CALVETIX.Shared.Base;

namespace CanSend
{
public class CanSendProtocolFreerunning : IMalNodeExtension, ICheckCanConnectorConfiguration
{
    private IMalNode malNode = null;

    #region Implementation of IMalNodeExtension
    public void InitAfterUserCreate()
    { }
    public void InitAfterLoad()
    { }
    public void CleanupBeforeUserDelete()
    { }

    public IMalNode MalNode
    {
        get { return malNode; }
        set { malNode = value; }
    }
    #endregion

    /// <summary>
    /// Builds a byte mask from the filters of the first signal that has any: each FilterMask is
    /// shifted to byte position FilterIndex*8. For example, mask 0xFF at index 1 gives 0xFF00. The
    /// method then returns the first unfiltered signal whose BitMask overlaps that mask, or null if
    /// the mask is zero or no unfiltered signal overlaps it.
    /// </summary>
    private static IMalSignalCanDb GetMultiplexor(IMalMessageCanDb messageCanDb)
    {
        ulong mask = 0;
        foreach (IMalSignalCanDb signal in messageCanDb.SignalCanDbList)
        {
            if (signal.FilterList.Count >= 1)
            {
                foreach (IMalSignalDataFilter filter in signal.FilterList)
                {
                    UInt64 filterMask = (UInt64)(filter.FilterMask << (filter.FilterIndex * 8));
                    mask = mask | filterMask;
                }
       
                // Only the first signal that has filters contributes to the mask; the filters of
                // later signals are not read.
                break;
            }
        }

        if (mask == 0)
        {
            return null; // no multiplexor
        }

        foreach (IMalSignalCanDb signal in messageCanDb.SignalCanDbList)
        {
            // normal signal
            UInt64 value = (UInt64)(signal.BitMask & mask);
            // Signals that have filters are themselves multiplexed, so only unfiltered signals can
            // be returned as the multiplexor.
            if ((signal.FilterList.Count < 1) && (value != 0))
            {
                return signal;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns only the CanMessages newly created by this call. A message whose CAN ID is already
    /// in messageMap gets the new signals added to it but is not listed again. The result is an
    /// empty list when nothing is exported and null when any active list, message or signal is
    /// invalid.
    /// </summary>
    public IEnumerable<CanMessage> GenerateCanDbMessageList(IMalConnectorCan canConnector,
                                                            Dictionary<uint, CanMessage> messageMap)
    {
        List<CanMessage> canDbMessageList = new List<CanMessage>();

        foreach (IMalMessageListCanDb messageListCanDb in malNode.ChildMalNodeList)
        {
            // traversing MessageCanDbs
            if (messageListCanDb.Active == false)
            {
                continue;
            }

            if (messageListCanDb.Valid == false)
            {
                // A null list marks failure. This break leaves the list loop directly; the other
                // failure points set the same null and are caught by the checks after the inner
                // loops.
                canDbMessageList = null;
                break;
            }
            foreach (IMalMessageCanDb messageCanDb in messageListCanDb.MessageCanDbList)
            {
                if (messageCanDb.Active == false)
                {
                    continue;
                }

                if (messageCanDb.Valid == false)
                {
                    // Leaves only the message loop; the null check after that loop then ends the
                    // list loop.
                    canDbMessageList = null;
                    break;
                }

                String canMessageName = messageCanDb.Name;

                int numOfValidSignals = 0;
                // determine number of signals
                foreach (IMalSignalCanDb canSignal in messageCanDb.SignalCanDbList)
                {
                    if (canSignal.Active)
                    {
                        if (canSignal.Valid == false)
                        {
                            // Leaves only the signal-count loop; the checks after the message and
                            // list loops carry the failure outward.
                            canDbMessageList = null;
                            break;
                        }

                        numOfValidSignals++;
                    }
                }

                if (canDbMessageList == null)
                {
                    break;
                }

                // A message with no active signals would export empty, so it is skipped rather
                // than treated as an error.
                if (numOfValidSignals == 0)
                {
                    continue;
                }

                // create messages only for valid messages
                CanMessage canMessage = null;
                // The map is shared by the caller, so messages with the same CAN ID are merged
                // into one export message instead of being duplicated.
                if (messageMap.TryGetValue(messageCanDb.CanID, out canMessage) == false)
                {
                    // Convert.ToByte throws OverflowException if the message length is outside
                    // 0..255.
                    canMessage = new CanMessage(messageCanDb.CanID, messageCanDb.Name, 
                                                Convert.ToByte(messageCanDb.Length), messageCanDb.SampleRate, true);
                    canMessage.Comment = messageCanDb.Comment;
                    // Whether the ID is extended comes from the connector, not from the individual
                    // message.
                    canMessage.IsExtended = canConnector.UseExtendedIDs;
                    canDbMessageList.Add(canMessage);
                    messageMap.Add(messageCanDb.CanID, canMessage);
                }
                // Worked out per message and compared by reference below to mark the multiplexor
                // signal.
                IMalSignalCanDb muxSignal = GetMultiplexor(messageCanDb);

                foreach (IMalSignalCanDb canSignal in messageCanDb.SignalCanDbList)
                {
                    if (canSignal.Active)
                    {
                        CALVETIX.Export.CanDB.Range physRange = new CALVETIX.Export.CanDB.Range(canSignal.DisplayMin, canSignal.DisplayMax);

                        // on standard modules, we want to export signed types as signed
                        bool sourceIsSigned = Tools.IsSigned(canSignal.DataType);

                        // check DataType
                        CALVETIX.Export.CanDB.DataType converted = Tools.ConvertDataTypeForCANdbExport(canSignal.DataType);

                        // FactorOffsetScaling
                        CALVETIX.Export.CanDB.FactorOffsetScaling factorOffsetScaling =
                            new CALVETIX.Export.CanDB.FactorOffsetScaling(canSignal.ScalingFactor,canSignal.ScalingOffset);

                        // DataFormat
                        CALVETIX.Export.CanDB.ByteOrder byteOrder = CALVETIX.Export.CanDB.ByteOrder.INTEL;
                        // StartBit holds an Intel-style bit position. It is converted with
                        // CanMessageHelper only when the signal is exported as Motorola.
                        int startBit = Convert.ToInt32(canSignal.StartBit);
                        int bitCount = Convert.ToInt32(canSignal.BitCount);
                        switch(canSignal.ByteOrder)
                        {
                            case CALVETIX.Shared.Types.ByteOrder.ByteOrderIntel:
                                byteOrder = CALVETIX.Export.CanDB.ByteOrder.INTEL;
                                break;
                            case CALVETIX.Shared.Types.ByteOrder.ByteOrderMotorola:
                                byteOrder = CALVETIX.Export.CanDB.ByteOrder.MOTOROLA;
                                startBit = CanMessageHelper.IntelToMotorolaStartbit(startBit, bitCount);
                                break;
                            // The Cockpit byte order is exported as Motorola, with the same
                            // start-bit conversion.
                            case CALVETIX.Shared.Types.ByteOrder.ByteOrderCockpit:
                                byteOrder = CALVETIX.Export.CanDB.ByteOrder.MOTOROLA;
                                startBit = CanMessageHelper.IntelToMotorolaStartbit(startBit, bitCount);
                                break;
                            default:
                                byteOrder = CALVETIX.Export.CanDB.ByteOrder.INTEL;
                                break;
                        }
                        
                        DataFormat dataFormat =
                            new DataFormat(Convert.ToUInt32(startBit), converted, Convert.ToUInt32(bitCount), sourceIsSigned);

                        // if this is the multiplexor, don't add any filter....
                        CanDBSignal s = null;
                        // The multiplexor is marked "M" and carries no switch value.
                        if (canSignal == muxSignal)
                        {
                            // this is the multiplexor like in Mux M
                            s = new CanDBSignal(canSignal.Name, canSignal.Comment, canSignal.PhysicalUnit,
                                           canSignal.CanID, byteOrder, physRange,
                                           dataFormat, factorOffsetScaling, canSignal.SampleRate, null, "M", null);
                        }
                        else if (canSignal.FilterList.Count > 0)
                        {
                            // this is a multiplexed signal with multiplexor switch ID
                            UInt64 muxSwitch = 0;
                            foreach (IMalSignalDataFilter filter in canSignal.FilterList)
                            {
                                // Builds the switch value the same way as the mask in
                                // GetMultiplexor, but from FilterValue. For example, value 3 at
                                // index 1 and value 1 at index 0 give 0x0301.
                                UInt64 filterMask = (UInt64)(filter.FilterValue << (filter.FilterIndex * 8));
                                muxSwitch = muxSwitch | filterMask;
                            }
                            
                            // this is a signal inside a mux
                            s = new CanDBSignal(canSignal.Name, canSignal.Comment, canSignal.PhysicalUnit,
                                           canSignal.CanID, byteOrder, physRange,
                                           dataFormat, factorOffsetScaling, canSignal.SampleRate, null, "m",
                                            muxSwitch);
                        }
                        else
                        {
                            // this is a normal signal...
                            s = new CanDBSignal(canSignal.Name, canSignal.Comment, canSignal.PhysicalUnit,
                                           canSignal.CanID, byteOrder, physRange,
                                           dataFormat, factorOffsetScaling, canSignal.SampleRate, null, null,
                                            null);
                        }

                        // Keeps a reference to the source signal, so the exported signal can be
                        // traced back to it.
                        s.Tag = canSignal;
                        // Add Original Name if names were changed in can-db-synch
                        s.AddAttribute(new CanDbAttribute("OriginalName", canSignal.Name));

                        // Add digits after decimal point
                        if (canSignal.DigitsAfterDecimalPoint < 0)
                        {
                            s.AddAttribute(new CanDbAttribute("DigitsAfterDecimalPoint", canSignal.DigitsAfterDecimalPointAutomatically.ToString()));
                        }
                        else
                        {
                            s.AddAttribute(new CanDbAttribute("DigitsAfterDecimalPoint", canSignal.DigitsAfterDecimalPoint.ToString()));
                        }

                        // Add NoValueValue
                        s.AddAttribute(new CanDbAttribute("NoValueValue", DataTypeExtension.GetNoValueValueFromString(
                            DataTypeExtension.GetNoValueString(canSignal.DataType, canSignal.NoValueValue), canSignal.DataType)));

                        // canMessage may be an existing entry from messageMap, so signals from
                        // several configuration messages can end up in one export message.
                        canMessage.AddSignal(s);
                    }//if signal active
                }//for each signal
            }//for each messageCanDb
            
            if (canDbMessageList == null)
            {
                break;
            }
        }//for each MessageNode

        return canDbMessageList;
    }// GenerateCanDbMessageList()


    /// <summary>
    /// newValue is ignored; the connector recheck runs and the empty string is returned.
    /// </summary>
    public string OnActiveChanged(Object newValue)
    {
        CheckCanConnectorConfiguration();
        return String.Empty;
    }//OnActiveChanged()


    //ICheckCanConnectorConfiguration
    public void CheckCanConnectorConfiguration()
    {
        ICheckCanConnectorConfiguration parentExtension = malNode.ParentExtension as ICheckCanConnectorConfiguration;
        if (parentExtension != null)
        {
            parentExtension.CheckCanConnectorConfiguration();
        }
    }

}//CLASS CanSendProtocolFreerunning
}
