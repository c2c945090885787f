// The start: does the host's part. It builds a node tree with the plug-in's extensions (on the stand-in nodes of
// stubs/), calls them as the configuration tool does, prints the statuses and exports the connector.
using System;
using System.IO;
using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Shared.Types;
using CanSend;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Exactly one argument, the output folder, is needed. Exit code 2 marks wrong usage.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <output folder>");
            return 2;
        }
        // Creates the folder and any missing parents, and keeps a folder that already exists, so
        // both exports below have a place to write.
        Directory.CreateDirectory(args[0]);

        // The root has no parent, so it cannot go through Create. Its extension is attached and
        // initialized here by hand, before any child exists.
        MalNode configuration = new MalNode("Configuration");
        configuration.Attach(new CanSendConfiguration());
        configuration.Extension.InitAfterUserCreate();
        // Each node is created under the one made just before it, so the chain runs configuration,
        // CAN system, connector, standard module.
        MalNode system = Create(configuration, new MalNode("CanSystem"), new CanSystem());
        MalConnectorCan connector = Create(system, new MalConnectorCan("CAN1", 500000), new CanSendConnectorCan());
        MalNode module = Create(connector, new MalNode("Standard"), new CanSendStandardModule());

        MalNode engine = CreateMessage(module, "EngineData", 0x100, 8);
        CreateSignal(engine, "Gear", DataType.DATATYPE_SENSOR_UINT8);
        CreateSignal(engine, "Torque", DataType.DATATYPE_SENSOR_INT16);
        CreateSignal(engine, "Temperature", DataType.DATATYPE_SENSOR_FLOAT32);
        // Asks for the CAN ID that EngineData has: InitAfterUserCreate gives it the next free one.
        MalNode brake = CreateMessage(module, "BrakeData", 0x100, 4);
        CreateSignal(brake, "Pressure", DataType.DATATYPE_SENSOR_UINT16);
        CreateSignal(brake, "Switch", DataType.DATATYPE_SENSOR_UINT8);

        // A second branch under the same connector: ECU configuration, sync group, freerunning
        // protocol and a message list with one message at 0x200.
        MalNode ecuConfiguration = Create(connector, new MalNode("EcuConfiguration"), new CanSendEcuConfiguration());
        MalNode group = Create(ecuConfiguration, new MalNode("SyncGroup"), new CanSendEcu());
        MalNode protocol = Create(group, new MalNode("Freerunning"), new CanSendProtocolFreerunning());
        MalMessageListCanDb list = Create(protocol, new MalMessageListCanDb("Gateway"), new CanSendMessageList());
        MalMessageCanDb gateway = Create(list, new MalMessageCanDb("GatewayMux", 0x200, 8), new CanSendMessageCanDb());
        gateway.Add(new MalSignalCanDb("Mode", DataType.DATATYPE_SENSOR_UINT8, 0, 8), null);
        // Both wheel speed signals get the same two numbers, 8 and 16. Each also gets a data
        // filter, and the two filters differ only in their last argument, 1 or 2.
        gateway.Add(new MalSignalCanDb("WheelSpeedFront", DataType.DATATYPE_SENSOR_UINT16, 8, 16), null).FilterList.Add(new MalSignalDataFilter(0, 0xFF, 1));
        gateway.Add(new MalSignalCanDb("WheelSpeedRear", DataType.DATATYPE_SENSOR_UINT16, 8, 16), null).FilterList.Add(new MalSignalDataFilter(0, 0xFF, 2));

        // After loading, the host lets the configuration check the whole tree.
        configuration.Extension.InitAfterLoad();

        // The cast holds because CreateMessage attached a CanSendStandardMessageModule to
        // BrakeData.
        CanSendStandardMessageModule brakeMessage = (CanSendStandardMessageModule)brake.Extension;
        // Tries to lower BrakeData's DLC from 4 to 3 through its own callbacks. Edit prints
        // whether the change was taken or refused.
        Edit(brake, CanSendStandardMessageModule.PARAMETER_DLC, (byte)3, brakeMessage.DlcChanging, brakeMessage.DlcChanged);
        // Tries to put BrakeData back on 0x100, the ID EngineData holds. With no Changed callback,
        // null is passed and Edit skips that call.
        Edit(brake, CanSendStandardMessageModule.PARAMETER_CAN_ID, (uint)0x100, brakeMessage.CanIdChanging, null);

        Console.WriteLine();
        PrintStatuses(configuration, "");

        CanSendConnectorCan connectorExtension = (CanSendConnectorCan)connector.Extension;
        string dbc = Path.Combine(args[0], "CAN1.dbc");
        string xml = Path.Combine(args[0], "CAN1.xml");
        Console.WriteLine();
        // Each export's returned text goes through Result, so success prints "done".
        Console.WriteLine("ExportToCanDb({0}): {1}", dbc, Result(connectorExtension.ExportToCanDb(dbc)));
        Console.WriteLine("ExportToXMLCanDb({0}): {1}", xml, Result(connectorExtension.ExportToXMLCanDb(xml)));
        // The connector's statuses are printed as they stand after both exports.
        foreach (MalStatus status in connector.Status.Values)
        {
            Console.WriteLine("{0}: {1}", connector.Name, status.Text);
        }
        // Returns 0 whatever the exports returned.
        return 0;
    }

    /// <summary>The user creates a node: the host hangs it into the tree and calls InitAfterUserCreate.</summary>
    private static T Create<T>(MalNode parent, T node, IMalNodeExtension extension) where T : MalNode
    {
        // The node is hung into the tree before InitAfterUserCreate runs, so the init already
        // finds it under its parent next to its siblings. This is how BrakeData gets the next free
        // CAN ID.
        parent.Add(node, extension);
        extension.InitAfterUserCreate();
        // Returns the node with the type it was passed as, so callers keep MalConnectorCan or
        // MalMessageCanDb without a cast.
        return node;
    }

    private static MalNode CreateMessage(MalNode module, string name, uint canId, byte dlc)
    {
        MalNode message = new MalNode(name);
        // The requested CAN ID and DLC are set before Create, so InitAfterUserCreate sees them and
        // can replace an ID that is already taken.
        message.SetParameter(CanSendStandardMessageModule.PARAMETER_CAN_ID, canId);
        message.SetParameter(CanSendStandardMessageModule.PARAMETER_DLC, dlc);
        return Create(module, message, new CanSendStandardMessageModule());
    }

    private static void CreateSignal(MalNode message, string name, DataType dataType)
    {
        MalPacket packet = new MalPacket(name, dataType) { DisplayMax = dataType.BinaryMax() };
        Create(message, packet, new CanSendStandardPacket());
    }

    /// <summary>The user edits a parameter: the host asks the Changing callback, and sets the value only if it returns no text.</summary>
    private static void Edit(MalNode node, string parameter, object value, Func<object, string> changing, Action<object> changed)
    {
        // A null or empty answer means the value is accepted. Any other text is the refusal, and
        // the parameter stays as it was.
        string refusal = changing(value);
        if (!string.IsNullOrEmpty(refusal))
        {
            Console.WriteLine("{0}: {1} = {2} refused: {3}", node.Name, parameter, value, refusal);
            return;
        }
        // The value is set before Changed runs, so the callback finds the new parameter already on
        // the node.
        node.SetParameter(parameter, value);
        changed?.Invoke(value);
        Console.WriteLine("{0}: {1} = {2}", node.Name, parameter, value);
    }

    private static void PrintStatuses(MalNode node, string indent)
    {
        // A node without this parameter gives null and prints only its name. For 0x200 the line
        // ends in " (CAN ID 0x200)".
        object canId = node.GetParameter(CanSendStandardMessageModule.PARAMETER_CAN_ID);
        Console.WriteLine("{0}{1}{2}", indent, node.Name, canId == null ? "" : string.Format(" (CAN ID 0x{0:X})", canId));
        foreach (var status in node.Status)
        {
            Console.WriteLine("{0}  {1} {2}: {3}", indent, status.Value.Kind, status.Key, status.Value.Text);
        }
        // Goes depth first, indenting two more spaces per level. The cast assumes every child is a
        // MalNode.
        foreach (IMalNode child in node.ChildMalNodeList)
        {
            PrintStatuses((MalNode)child, indent + "  ");
        }
    }

    private static string Result(string text)
    {
        // A null or empty text from an export means success and prints "done". Any other text is
        // shown as returned.
        return string.IsNullOrEmpty(text) ? "done" : text;
    }
}
