/*
 * Tests Validate, which returns its messages in graph order for node checks against SystemSettings
 * and referenced graphs, edge and restriction rules, and cycles. Also tests
 * ConvertToEventChainModel, which maps each node, by its position, to an event model, and each
 * connection or restriction edge to a model entry that refers to nodes by index. All graphs are
 * built with Graphs and checked against Graphs.Settings().
 */
using graphml;
using TMAnalyzer.Model.EventChain;
using TMAnalyzer.Model.SystemSettings;
using TMAnalyzer.Model.Trace;
using ModelLatency = TMAnalyzer.Model.EventChain.LatencyConstraintType;

namespace GraphMLEventChainExtension.Tests;

public class ValidationTests
{
    [Fact]
    public void Validate_names_each_node_that_the_system_settings_do_not_hold()
    {
        // Nodes are n0 to n17 in the order below; a node that passes adds no message, so the
        // expected list names only the failing ones.
        GraphML graphml = Graphs.Named("G");
        graphml.Add("TaskA", NodeType.Task);
        graphml.Add("Nope", NodeType.Task);
        // TaskB names two tasks, so n2 without a processor name fails, while n3 with P1 passes.
        graphml.Add("TaskB", NodeType.Task);
        graphml.Add("TaskB", NodeType.Task).SetProcessorName("P1");
        // TaskA with an unknown event fails on the event alone.
        graphml.Add("TaskA", NodeType.Task, NodeEvent.Unknown);
        graphml.Add("Rnb", NodeType.Runnable);
        graphml.Add("Missing", NodeType.Runnable);
        graphml.Add("Pdu", NodeType.PDU, bus: "CAN1");
        graphml.Add("Pdu", NodeType.PDU, bus: "CAN2");
        // A bus name without a bus type makes this PDU fail on the bus type rather than on its
        // name.
        graphml.Add("Pdu", NodeType.PDU).SetBusName("CAN1");
        // Sig has only a bus name and still passes, since it is among the signals of a PDU on
        // CAN1.
        graphml.Add("Sig", NodeType.Signal).SetBusName("CAN1");
        graphml.Add("Sig2", NodeType.Signal).SetBusName("CAN1");
        graphml.Add("Cp", NodeType.Checkpoint);
        graphml.Add("Cp2", NodeType.Checkpoint);
        // An Unknown node passes when its name is a key of EventChainReplacements; Other is not
        // one.
        graphml.Add("Replaced", NodeType.Unknown);
        graphml.Add("Other", NodeType.Unknown);
        // An EventChain node passes when a referenced graph carries its name: Ref is supplied
        // below, Lost is not.
        graphml.Add("Ref", NodeType.EventChain);
        graphml.Add("Lost", NodeType.EventChain);
        GraphML reference = Graphs.Named("Ref");
        reference.Add("TaskA", NodeType.Task);

        Assert.Equal(
        [
            "No Task found with name Nope (Node (n1))",
            "No processor found with name . Add valid nodeProcessorName to Node (n2)",
            "Unknown event. Add valid nodeEvent to node (n4)",
            "No runnable found with name Missing.",
            "No pdu found with name Pdu on bus CAN2",
            "Unknown bus type. Add nodeBusType to node (n9)",
            "No pdu found for Signal \"Sig2\" on bus \"CAN1\"",
            "No checkpoint found for \"Cp2\"",
            "No Replacement found",
            "No eventchain called Lost found for reference.",
        ], graphml.Validate(Graphs.Settings(), [reference]));
    }

    [Fact]
    public void Validate_checks_the_edges_restriction_rules_and_cycles()
    {
        // a is n0 and b n1; edges are e0 the connection, e1 and e2 the time differences, e3 to e6
        // the activations, e7 to e10 the edges below, and e11 the one added by hand.
        GraphML graphml = Graphs.Named("G");
        Node a = graphml.Add("TaskA", NodeType.Task), b = graphml.Add("TaskA", NodeType.Task, NodeEvent.Terminate);
        graphml.Connect(a, b);
        // A positive time passes; the time 0 on e2 fails.
        graphml.Restrict(a, b, EdgeRestrictionType.TimeDifference, EdgeRestrictionCondition.Warning).SetTime(0.5);
        graphml.Restrict(a, b, EdgeRestrictionType.TimeDifference).SetTime(0);
        // Traced: (2, 1) passes; modulo 1 fails as not greater than 1; offset -1 fails as
        // negative; offset 3 fails as not less than modulo 3.
        foreach ((int modulo, int offset) in new[] { (2, 1), (1, 0), (3, -1), (3, 3) })
        {
            Edge activation = graphml.Restrict(a, b, EdgeRestrictionType.Activation, EdgeRestrictionCondition.Ignore);
            activation.SetModulo(modulo);
            activation.SetOffset(offset);
        }
        graphml.Restrict(a, b, EdgeRestrictionType.PreventDataLoss, EdgeRestrictionCondition.Unknown);
        graphml.Restrict(a, b, EdgeRestrictionType.Unknown);
        // An edge with no type set fails as an unknown edge type.
        graphml.AddNewEdge(a, b);
        graphml.Restrict(b, a, EdgeRestrictionType.PreventDataLoss);   // a restriction back is no cycle
        // Graph.AddEdge sets the id directly and points this edge at n9, which the graph does not
        // hold.
        graphml.Graph.AddEdge("e11", a.Id, "n9").SetEdgeType(EdgeType.Connection);
        // Validate is called here on the graph element itself, with no referenced graphs.
        Assert.Equal(
        [
            "Time difference should be greater than 0 for edge (e2)",
            "Modulo should be greater than 1 for edge (e4)",
            "Offset should be greater or equal to 0 for edge (e5)",
            "Offset should be less than modulo for edge (e6)",
            "Unknown condition for edge (e7)",
            "Unknown restriction type for edge (e8)",
            "Unknown edge type for edge (e9)",
            "Can't find unique node matching id n9 for edge (e11)",
        ], graphml.Graph.Validate(Graphs.Settings(), []));
        // Neither the back restriction nor the dangling edge adds a node: the chain holds a and b
        // only.
        Assert.Equal(2, graphml.ToChains().Single().NodeCount);

        // A connection from b back to a closes a cycle, and the cycle message is the last one
        // returned.
        graphml.Connect(b, a);
        Assert.Equal("Graph has cycles. please specify non cyclic graph.", graphml.Validate(Graphs.Settings(), [])[^1]);
    }

    [Fact]
    public void ConvertToEventChainModel_maps_each_node_type_connection_and_restriction()
    {
        // Nodes n0 to n7 are TaskA, Rnb (Terminate), Pdu and Sig on CAN1, Cp, Replaced, TaskB on
        // P1 and Nope; the model's event indices are these positions.
        SystemSettings settings = Graphs.Settings();
        GraphML graphml = Graphs.Named("Chain");
        graphml.SetGraphType(GraphType.Technical);
        Node task = graphml.Add("TaskA", NodeType.Task), runnable = graphml.Add("Rnb", NodeType.Runnable, NodeEvent.Terminate);
        Node pdu = graphml.Add("Pdu", NodeType.PDU, bus: "CAN1"), signal = graphml.Add("Sig", NodeType.Signal, bus: "CAN1");
        Node checkpoint = graphml.Add("Cp", NodeType.Checkpoint), unknown = graphml.Add("Replaced", NodeType.Unknown);
        graphml.Add("TaskB", NodeType.Task).SetProcessorName("P1");
        graphml.Add("Nope", NodeType.Task);
        Edge age = graphml.Connect(task, runnable);
        age.SetLatencyConstraintType(LatencyConstraintType.age);
        age.SetSignals(["S"]);
        graphml.Connect(runnable, pdu).SetLatencyConstraintType(LatencyConstraintType.reaction);
        Edge maxAge = graphml.Restrict(task, checkpoint, EdgeRestrictionType.TimeDifference, EdgeRestrictionCondition.Warning);
        maxAge.SetTime(0.1);
        maxAge.SetEdgeTimeDifferenceRestrictionType(EdgeTimeDifferenceRestrictionType.DataAge);
        maxAge.SetEdgeRestrictionRelation(RestrictionRelation.lessOrEqual);
        maxAge.SetRequirement("R1");
        maxAge.SetDescription("D1");
        Edge execution = graphml.Restrict(task, unknown, EdgeRestrictionType.TimeDifference);
        execution.SetTime(0.2);
        execution.SetEdgeTimeDifferenceRestrictionType(EdgeTimeDifferenceRestrictionType.EventChainExecutionTime);
        graphml.Restrict(task, signal, EdgeRestrictionType.TimeDifference).SetTime(0.3);
        Edge activation = graphml.Restrict(runnable, pdu, EdgeRestrictionType.Activation, EdgeRestrictionCondition.Ignore);
        activation.SetModulo(3);
        activation.SetOffset(1);
        graphml.Restrict(pdu, signal, EdgeRestrictionType.PreventDataLoss);

        EventChainModel model = graphml.ConvertToEventChainModel(settings);

        Assert.Equal(("Chain", true), (model.Name, model.IsTechnicalChain));
        // Record equality over these stub classes means the models must hold the very objects from
        // settings: Rnb carries TaskA, the task that calls it; Sig carries CAN1's bus id 7;
        // Replaced stays an UnknownEventModel; TaskB on P1 resolves to Tasks[1], the one on core
        // 1; Nope, not found, gives null.
        Assert.Equal<EventModel?>(
        [
            new TaskEventModel(settings.Tasks[0], EventType_Event.Start),
            new RunnableEventModel(settings.Runnables[0], EventType_Event.Terminate, settings.Tasks[0]),
            new PduEventModel(settings.TimedPdus[0], EventType_Event.Start),
            new SignalEventModel("Sig", 7, EventType_Event.Start),
            new CheckpointEventModel(settings.CheckPoints[0]),
            new UnknownEventModel("Replaced", EventType_Event.Start),
            new TaskEventModel(settings.Tasks[1], EventType_Event.Start),
            null,
        ], model.Events);
        // Connections keep their order and latency type, and an edge with no signals gives an
        // empty list.
        Assert.Equal([(0, 1, ModelLatency.age, "S"), (1, 2, ModelLatency.reaction, "")],
            model.Connections.Select(c => (c.Source, c.Target, c.LatencyType, string.Join(";", c.Signals))));
        // Traced: DataAge gives MaxAge, EventChainExecutionTime gives MaxExecutionTime and no type
        // gives MaxDistance; Warning stays Warning, Ignore stays Ignore and the default NoAction
        // gives Stop; unset relation, requirement and description give none and empty strings. The
        // activation keeps only its source node, index 1, with modulo 3 and offset 1.
        Assert.Equal<RestrictionModel>(
        [
            new TimeDifferenceRestrictionModel(0, 4, 0.1, RestrictionRelation.lessOrEqual, RestrictionAction.Warning, TimeDifferenceRestrictionType.MaxAge, "R1", "D1"),
            new TimeDifferenceRestrictionModel(0, 5, 0.2, RestrictionRelation.none, RestrictionAction.Stop, TimeDifferenceRestrictionType.MaxExecutionTime, "", ""),
            new TimeDifferenceRestrictionModel(0, 3, 0.3, RestrictionRelation.none, RestrictionAction.Stop, TimeDifferenceRestrictionType.MaxDistance, "", ""),
            new ActivationRestrictionModel(1, 3, 1, RestrictionRelation.none, RestrictionAction.Ignore, "", ""),
            new PreventDataLossRestrictionModel(2, 3, RestrictionAction.Stop, "", ""),
        ], model.Restrictions);
    }
}
