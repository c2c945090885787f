// Stand-in for the host's node tree: small in-memory nodes that the example and the tests build trees with.
using System.Collections.Generic;
using System.Linq;
using CALVETIX.Shared.Types;

namespace CALVETIX.IPEmotion.Acquisition.MalApi
{
    public enum StatusKind
    {
        Error,
        Warning,
        Information
    }

    public sealed record MalStatus(StatusKind Kind, string Text);

    public class MalNode : IMalNode
    {
        private const ushort STATUS_INFORMATION = 0;
        private readonly List<MalNode> children = new List<MalNode>();
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        private readonly Dictionary<ushort, MalStatus> status = new Dictionary<ushort, MalStatus>();

        public MalNode(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public string Comment { get; set; }
        public bool Active { get; set; } = true;
        public double SampleRate { get; set; } = 10;
        public IMalNodeExtension Extension { get; private set; }
        public MalNode Parent { get; private set; }
        public IReadOnlyDictionary<ushort, MalStatus> Status => status;

        public bool Valid => !status.Values.Any(s => s.Kind == StatusKind.Error);
        public IMalNodeExtension ParentExtension => Parent?.Extension;
        public IMalNode ParentMalNode => Parent;
        public List<IMalNode> ChildMalNodeList => children.ToList<IMalNode>();
        public List<IMalNodeExtension> ChildExtensionList => children.Where(c => c.Extension != null).Select(c => c.Extension).ToList();
        public IMalNode MalConfiguration => Parent == null ? this : Parent.MalConfiguration;
        public IMalNode MalSystem => Parent == null || Parent.Parent == null ? this : Parent.MalSystem;

        /// <summary>Links the node and its extension, as the host does before it calls the extension.</summary>
        public void Attach(IMalNodeExtension extension)
        {
            Extension = extension;
            if (extension != null)
            {
                extension.MalNode = this;
            }
        }

        /// <summary>Hangs a child node with its extension (or none) into the tree.</summary>
        public T Add<T>(T child, IMalNodeExtension extension) where T : MalNode
        {
            child.Parent = this;
            child.Attach(extension);
            children.Add(child);
            return child;
        }

        public object GetParameter(string name)
        {
            return parameters.TryGetValue(name, out object value) ? value : null;
        }

        public void SetParameter(string name, object value)
        {
            parameters[name] = value;
        }

        public void AddStatusError(ushort statusId, string text)
        {
            status[statusId] = new MalStatus(StatusKind.Error, text);
        }

        public void AddStatusWarning(ushort statusId, string text)
        {
            status[statusId] = new MalStatus(StatusKind.Warning, text);
        }

        public void AddStatusInformation(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                status.Remove(STATUS_INFORMATION);
            }
            else
            {
                status[STATUS_INFORMATION] = new MalStatus(StatusKind.Information, text);
            }
        }

        public void RemoveStatus(ushort statusId)
        {
            status.Remove(statusId);
        }
    }

    public class MalConnectorCan : MalNode, IMalConnectorCan
    {
        public MalConnectorCan(string name, uint baudRate) : base(name)
        {
            BaudRate = baudRate;
        }

        public uint BaudRate { get; set; }
        public bool UseExtendedIDs { get; set; }
    }

    public class MalPacket : MalNode, IMalPacket
    {
        public MalPacket(string name, DataType dataType) : base(name)
        {
            DataType = dataType;
        }

        public DataType DataType { get; set; }
        public int DataSize => DataType.GetDataSize();
        public double DisplayMin { get; set; }
        public double DisplayMax { get; set; }
        public double ScalingFactor { get; set; } = 1;
        public double ScalingOffset { get; set; }
        public string PhysicalUnit { get; set; }
        public int DigitsAfterDecimalPoint { get; set; }
        public int DigitsAfterDecimalPointAutomatically { get; set; }
        public double NoValueValue { get; set; }
        public double SensorMin { get; set; }
        public double SensorMax { get; set; }
        public double PhysicalMin { get; set; }
        public double PhysicalMax { get; set; }
    }

    public class MalMessageListCanDb : MalNode, IMalMessageListCanDb
    {
        public MalMessageListCanDb(string name) : base(name)
        {
        }

        public List<IMalMessageCanDb> MessageCanDbList => ChildMalNodeList.OfType<IMalMessageCanDb>().ToList();
    }

    public class MalMessageCanDb : MalNode, IMalMessageCanDb
    {
        public MalMessageCanDb(string name, uint canId, int length) : base(name)
        {
            CanID = canId;
            Length = length;
        }

        public uint CanID { get; set; }
        public int Length { get; set; }
        public List<IMalSignalCanDb> SignalCanDbList => ChildMalNodeList.OfType<IMalSignalCanDb>().ToList();
    }

    public class MalSignalDataFilter : IMalSignalDataFilter
    {
        public MalSignalDataFilter(int filterIndex, ulong filterMask, ulong filterValue)
        {
            FilterIndex = filterIndex;
            FilterMask = filterMask;
            FilterValue = filterValue;
        }

        public ulong FilterMask { get; }
        public ulong FilterValue { get; }
        public int FilterIndex { get; }
    }

    public class MalSignalCanDb : MalPacket, IMalSignalCanDb
    {
        public MalSignalCanDb(string name, DataType dataType, uint startBit, uint bitCount) : base(name, dataType)
        {
            StartBit = startBit;
            BitCount = bitCount;
        }

        public List<IMalSignalDataFilter> FilterList { get; } = new List<IMalSignalDataFilter>();
        public uint StartBit { get; set; }
        public uint BitCount { get; set; }
        public ByteOrder ByteOrder { get; set; }
        public uint CanID => (ParentMalNode as IMalMessageCanDb)?.CanID ?? 0;
        public ulong BitMask => (BitCount >= 64 ? ulong.MaxValue : (1UL << (int)BitCount) - 1) << (int)StartBit;
    }
}
