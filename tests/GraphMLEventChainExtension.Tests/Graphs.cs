/*
 * Builds the event-chain graphs and the single SystemSettings that the tests check them against.
 * Named declares every key with InitKeys before setting the name. Add, Connect and Restrict take
 * the next free id from AddNewNode or AddNewEdge and set the type attributes that the tests depend
 * on.
 */
using graphml;
using TMAnalyzer.Model.SystemSettings;
using TMAnalyzer.Model.SystemSettings.Bus;

namespace GraphMLEventChainExtension.Tests;

/// <summary>Builds event-chain graphs and system settings for the tests.</summary>
public static class Graphs
{
    public static GraphML Named(string name)
    {
        var graphml = new GraphML();
        graphml.InitKeys();
        graphml.SetName(name);
        return graphml;
    }

    /// <summary>
    /// The event defaults to Start; a bus name also sets the bus type to CanFd, while no bus leaves
    /// both unset, and ValidationTests uses this to build a PDU with a bus name but no bus type.
    /// </summary>
    public static Node Add(this GraphML graphml, string name, NodeType type, NodeEvent ev = NodeEvent.Start, string bus = "")
    {
        Node node = graphml.AddNewNode()!;
        node.SetName(name);
        node.SetNodeType(type);
        node.SetNodeEvent(ev);
        if (bus != "")
        {
            node.SetBusName(bus);
            node.SetBusType(NodeBusType.CanFd);
        }
        return node;
    }

    public static Edge Connect(this GraphML graphml, Node from, Node to)
    {
        Edge edge = graphml.AddNewEdge(from, to)!;
        edge.SetEdgeType(EdgeType.Connection);
        return edge;
    }

    /// <summary>
    /// The condition defaults to NoAction, which ConvertToEventChainModel maps to
    /// RestrictionAction.Stop.
    /// </summary>
    public static Edge Restrict(this GraphML graphml, Node from, Node to, EdgeRestrictionType type,
        EdgeRestrictionCondition condition = EdgeRestrictionCondition.NoAction)
    {
        Edge edge = graphml.AddNewEdge(from, to)!;
        edge.SetEdgeType(EdgeType.Restriction);
        edge.SetRestrictionType(type);
        edge.SetEdgeRestrictionCondition(condition);
        return edge;
    }

    /// <summary>
    /// TaskA on core 0 calls runnable Rnb (id 1); TaskB exists twice, on cores 1 and 2, and of
    /// those only core 1 belongs to P1, so a TaskB node needs the processor name P1 to pick one
    /// task. Pdu sits on CAN1 (id 7) and carries Sig, and Replaced is a replacement name for TaskA.
    /// </summary>
    public static SystemSettings Settings()
    {
        var runnable = new OsRunnable { Name = "Rnb", Id = 1 };
        var can = new DataBus { Name = "CAN1", Id = 7, BusType = BusType.CanFD };
        return new SystemSettings
        {
            Runnables = { runnable },
            Tasks =
            {
                new OsTask { Name = "TaskA", Core = 0, Runnables = { new OsTaskRunnable { ChildRunnable = runnable } } },
                new OsTask { Name = "TaskB", Core = 1 },
                new OsTask { Name = "TaskB", Core = 2 },
            },
            Processors = { new Processor { Name = "P1", Cores = { 0, 1 } } },
            DataBuses = { can },
            TimedPdus = { new GenericPdu { Name = "Pdu", Bus = can, Signals = { "Sig" } } },
            CheckPoints = { new CheckPoint { Name = "Cp" } },
            EventChainReplacements = { ["Replaced"] = "TaskA" },
        };
    }
}
