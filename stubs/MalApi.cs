// Stand-in for the host SDK (CALVETIX.IPEmotion.Acquisition.MalApi): the interfaces the plug-in uses, no more.
using System.Collections.Generic;
using CALVETIX.Shared.Types;

namespace CALVETIX.IPEmotion.Acquisition.MalApi
{
    public interface IMalNodeExtension
    {
        void InitAfterUserCreate();
        void InitAfterLoad();
        void CleanupBeforeUserDelete();
        IMalNode MalNode { get; set; }
    }

    public interface IMalChannelCrossReference
    {
    }

    public interface IMalConfigurationExtensionV4 : IMalNodeExtension
    {
        void PreDetectHardware();
        void PostDetectHardware();
        void PreInitHardware();
        void PostInitHardware();
        void PreResetHardware();
        void PostResetHardware();
        void PreSyncHardware();
        void PostSyncHardware();
        void PreExitConfiguration();
        void PostExitConfiguration();
        void PreStartAcquisition();
        void PostStartAcquisition();
        void PreStopAcquisition();
        void PostStopAcquisition();
        void BuildCrossReference(IMalNode sourceNode, IMalChannelCrossReference channelCrossReference);
    }

    public interface IMalNode
    {
        string Name { get; }
        string Comment { get; }
        bool Active { get; }
        bool Valid { get; }
        double SampleRate { get; }
        IMalNodeExtension Extension { get; }
        IMalNodeExtension ParentExtension { get; }
        IMalNode ParentMalNode { get; }
        List<IMalNode> ChildMalNodeList { get; }
        List<IMalNodeExtension> ChildExtensionList { get; }
        IMalNode MalSystem { get; }
        IMalNode MalConfiguration { get; }
        object GetParameter(string name);
        void SetParameter(string name, object value);
        void AddStatusError(ushort statusId, string text);
        void AddStatusWarning(ushort statusId, string text);
        void AddStatusInformation(string text);
        void RemoveStatus(ushort statusId);
    }

    public interface IMalConnectorCan : IMalNode
    {
        uint BaudRate { get; }
        bool UseExtendedIDs { get; }
    }

    public interface IMalPacket : IMalNode
    {
        DataType DataType { get; }
        int DataSize { get; }
        double DisplayMin { get; }
        double DisplayMax { get; }
        double ScalingFactor { get; }
        double ScalingOffset { get; }
        string PhysicalUnit { get; }
        int DigitsAfterDecimalPoint { get; }
        int DigitsAfterDecimalPointAutomatically { get; }
        double NoValueValue { get; }
        double SensorMin { get; }
        double SensorMax { get; set; }
        double PhysicalMin { get; set; }
        double PhysicalMax { get; set; }
    }

    public interface IMalMessageListCanDb : IMalNode
    {
        List<IMalMessageCanDb> MessageCanDbList { get; }
    }

    public interface IMalMessageCanDb : IMalNode
    {
        uint CanID { get; }
        int Length { get; }
        List<IMalSignalCanDb> SignalCanDbList { get; }
    }

    public interface IMalSignalDataFilter
    {
        ulong FilterMask { get; }
        ulong FilterValue { get; }
        int FilterIndex { get; }
    }

    public interface IMalSignalCanDb : IMalPacket
    {
        List<IMalSignalDataFilter> FilterList { get; }
        ulong BitMask { get; }
        uint CanID { get; }
        uint StartBit { get; }
        uint BitCount { get; }
        ByteOrder ByteOrder { get; }
    }
}
