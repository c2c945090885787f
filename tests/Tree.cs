/*
 * Builds an in-memory node tree for tests, shaped like a loaded configuration, and attaches a
 * plug-in extension to each node it creates. The constructor wires the fixed hierarchy. Message
 * and Signal add standard-module messages and their signals, and CanDbMessage adds database
 * messages to the list. After building, Check runs the root extension's after-load initialisation,
 * and Ext and Kind read back extensions and status kinds.
 */
using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Shared.Types;
using CanSend;

namespace CanSend.Tests
{
    /// <summary>
    /// A tree as the host loads it: configuration, CAN system, connector "CAN1" with a standard module and an ECU
    /// configuration (synchronisation group, free-running protocol, message list), each with the plug-in's extension.
    /// </summary>
    internal sealed class Tree
    {
        public readonly MalNode Configuration = new MalNode("Configuration");
        public readonly MalConnectorCan Connector = new MalConnectorCan("CAN1", 500000);
        public readonly MalNode Module = new MalNode("Standard");
        public readonly MalNode EcuConfiguration = new MalNode("Ecus");
        public readonly MalNode Protocol = new MalNode("Freerunning");
        public readonly MalMessageListCanDb List = new MalMessageListCanDb("List");

        public Tree()
        {
            Configuration.Attach(new CanSendConfiguration());
            // Add returns the added child, so the chained call places the connector under the
            // CanSystem node rather than under Configuration.
            Configuration.Add(new MalNode("CanSystem"), new CanSystem()).Add(Connector, new CanSendConnectorCan());
            Connector.Add(Module, new CanSendStandardModule());
            Connector.Add(EcuConfiguration, new CanSendEcuConfiguration());
            // The same chaining places the protocol under the Group node.
            EcuConfiguration.Add(new MalNode("Group"), new CanSendEcu()).Add(Protocol, new CanSendProtocolFreerunning());
            Protocol.Add(List, new CanSendMessageList());
        }

        public CanSendConnectorCan ConnectorExtension => (CanSendConnectorCan)Connector.Extension;

        public MalNode Message(string name, uint canId, byte dlc = 8)
        {
            // Sets the CAN ID and DLC on the new node, then adds it under the standard module and
            // returns it for later Signal calls; dlc defaults to 8.
            MalNode message = new MalNode(name);
            message.SetParameter(CanSendStandardMessageModule.PARAMETER_CAN_ID, canId);
            message.SetParameter(CanSendStandardMessageModule.PARAMETER_DLC, dlc);
            return Module.Add(message, new CanSendStandardMessageModule());
        }

        public static MalPacket Signal(MalNode message, string name, DataType dataType, byte startBit, byte bitCount, ByteOrder byteOrder = ByteOrder.Intel)
        {
            MalPacket packet = new MalPacket(name, dataType);
            // Start bit, bit count and byte order are stored as string-keyed parameters; byte
            // order defaults to Intel.
            packet.SetParameter("canStartBit", startBit);
            packet.SetParameter("canBitCount", bitCount);
            packet.SetParameter("canByteOrder", byteOrder);
            return message.Add(packet, new CanSendStandardPacket());
        }

        public MalMessageCanDb CanDbMessage(string name, uint canId)
        {
            // Every database message is created with length 8.
            return List.Add(new MalMessageCanDb(name, canId, 8), new CanSendMessageCanDb());
        }

        public void Check()
        {
            // Runs after-load initialisation from the root extension.
            Configuration.Extension.InitAfterLoad();
        }

        /// <summary>
        /// The direct cast throws InvalidCastException if the node carries a different extension.
        /// </summary>
        public static CanSendStandardMessageModule Ext(MalNode message) => (CanSendStandardMessageModule)message.Extension;

        public static CanSendStandardPacket Ext(MalPacket packet) => (CanSendStandardPacket)packet.Extension;

        /// <summary>
        /// Yields null when the node has no status under statusId, otherwise that status's kind.
        /// </summary>
        public static StatusKind? Kind(MalNode node, ushort statusId) => node.Status.TryGetValue(statusId, out MalStatus status) ? status.Kind : null;
    }
}
