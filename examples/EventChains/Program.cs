// Does the analyzer's part for the event-chain extension: reads GraphML files, resolves the first graph's
// referenced event chains with the others, splits, validates and converts it with the analyzer's system settings.
using System.Xml.Serialization;
using graphml;
using GraphMLEventChainExtension;
using TMAnalyzer.Model.EventChain;
using TMAnalyzer.Model.SystemSettings;
using TMAnalyzer.Model.SystemSettings.Bus;

// Exits with 2 when no file is given, with 1 when a file cannot be read or the references cannot
// be resolved, and otherwise with 0. It prints the resolved graph, each part from ToChains, the
// validation messages and the converted model in that order. Argument order matters, because the
// first path is the chain and all the others only serve as references.
if (args.Length == 0)
{
    // Exit code 2 marks a usage error, and 1 marks a failure while processing.
    Console.Error.WriteLine("usage: EventChains <chain.graphml> [referenced.graphml ...]");
    return 2;
}

List<GraphML> graphs = [];
// One serializer is built once and reused for every file; graphs stays in argument order.
var serializer = new XmlSerializer(typeof(GraphML));
foreach (string path in args)
{
    try
    {
        using FileStream stream = File.OpenRead(path);
        graphs.Add((GraphML)serializer.Deserialize(stream)!);
    }
    catch (Exception ex) when (ex is InvalidOperationException or IOException)
    {
        // XmlSerializer wraps parse errors in InvalidOperationException, so the inner message
        // carries the actual cause. The first bad file stops the run.
        Console.Error.WriteLine($"{path}: {ex.Message} {ex.InnerException?.Message}");
        return 1;
    }
}

// The analyzer's system settings, filled here in code.
var sensor = new OsRunnable { Name = "Rnb_ReadSensor", Id = 1 };
// The PDU below refers to this same bus instance.
var can = new DataBus { Name = "CAN1", Id = 1, BusType = BusType.CanFD };
var settings = new SystemSettings
{
    Runnables = { sensor },
    Tasks =
    {
        new OsTask { Name = "Task_Sensor_10ms", Core = 0, Runnables = { new OsTaskRunnable { ChildRunnable = sensor } } },
        new OsTask { Name = "Task_Filter_5ms", Core = 1 },
        new OsTask { Name = "Task_Logger_20ms", Core = 1 },
    },
    Processors = { new Processor { Name = "ECU1", Cores = { 0, 1 } } },
    DataBuses = { can },
    TimedPdus = { new GenericPdu { Name = "BrakeReq", Bus = can, Signals = { "BrakePressure" } } },
    CheckPoints = { new CheckPoint { Name = "CP_Actuator" } },
};

// graphs has one entry per argument and args is non-empty here, so index 0 exists. referenced is
// empty when only one file is given.
GraphML chain = graphs[0];
List<GraphML> referenced = graphs.Skip(1).ToList();
try
{
    chain.ResolveReferencedGraph(referenced);
}
catch (InvalidOperationException ex)
{
    // The error is reported against the first file, the chain being resolved.
    Console.Error.WriteLine($"{args[0]}: {ex.Message}");
    return 1;
}

// The node and edge counts are taken after resolving, so they include what the referenced graphs
// contributed.
Console.WriteLine($"{chain.GetName()}: {chain.NodeCount} nodes, {chain.EdgeCount} edges after resolving, IsChain = {chain.IsChain()}");
foreach (GraphML part in chain.ToChains())
{
    Console.WriteLine($"chain {part.GetName()}: {string.Join(" -> ", part.Nodes().Select(n => $"{n.GetName()}({n.GetNodeType()} {n.GetNodeEvent()})"))}" +
                      $", {part.Edges().Count(e => e.GetEdgeType() == EdgeType.Restriction)} restriction(s)");
}

// Validation takes the referenced graphs as well as the settings; an empty list is printed as "no
// messages".
List<string> messages = chain.Validate(settings, referenced);
Console.WriteLine(messages.Count == 0 ? "validation: no messages" : "validation:");
foreach (string message in messages)
    Console.WriteLine($"  {message}");

EventChainModel model = chain.ConvertToEventChainModel(settings);
Console.WriteLine($"model {model.Name} (technical: {model.IsTechnicalChain})");
for (int i = 0; i < model.Events.Count; i++)
    Console.WriteLine($"  event {i}: {(model.Events[i] is { } e ? $"{e.GetType().Name} {e.Name} {e.Event}" : "(none)")}");
foreach (ConnectionModel connection in model.Connections)
    Console.WriteLine($"  connection {connection.Source} -> {connection.Target} [{string.Join(", ", connection.Signals)}] {connection.LatencyType}");
foreach (RestrictionModel restriction in model.Restrictions)
    Console.WriteLine($"  restriction {restriction}");
return 0;
