/*
 * Tests the GraphML document model: a round trip through XmlSerializer, how new node and edge ids
 * are chosen and reused, duplicate ids and keys, copying, and the defaults that the typed getters
 * return for text they cannot parse.
 */
using System.Xml.Serialization;
using graphml;

namespace GraphMLEventChainExtension.Tests;

public class GraphMLTests
{
    [Fact]
    public void A_document_is_written_and_read_back_with_XmlSerializer()
    {
        // TaskA is n0 and Pdu is n1, a Terminate event on CAN1 whose bus type the Add helper sets
        // to CanFd; the connection is e0 with two signals and the restriction e1 has time 0.5.
        GraphML graphml = Graphs.Named("Chain");
        Node a = graphml.Add("TaskA", NodeType.Task);
        Node b = graphml.Add("Pdu", NodeType.PDU, NodeEvent.Terminate, "CAN1");
        graphml.Connect(a, b).SetSignals(["S1", "S2"]);
        graphml.Restrict(a, b, EdgeRestrictionType.TimeDifference).SetTime(0.5);
        var serializer = new XmlSerializer(typeof(GraphML));
        var writer = new StringWriter();

        // Every later assert reads the copy, back, so a value passes only if it is written as XML
        // text and parsed again.
        serializer.Serialize(writer, graphml);
        var back = (GraphML)serializer.Deserialize(new StringReader(writer.ToString()))!;

        // Keys are written as key elements carrying id, for, attr.name and attr.type: the name key
        // belongs to the graph, the restriction time key is a double on edges.
        Assert.Contains("<key id=\"graphName\" for=\"graph\" attr.name=\"graphName\" attr.type=\"string\" />", writer.ToString());
        Assert.Contains("<key id=\"edgeRestrictionTime\" for=\"edge\" attr.name=\"edgeRestrictionTime\" attr.type=\"double\" />", writer.ToString());
        // The key table survives in the same order with its ids, targets and types.
        Assert.Equal(graphml.Keys.Select(k => (k.Id, k.For, k.AttrType)), back.Keys.Select(k => (k.Id, k.For, k.AttrType)));
        Assert.Equal("Chain", back.GetName());
        Assert.Equal(["n0", "n1"], back.Nodes().Select(n => n.Id));
        Assert.Equal((NodeType.PDU, NodeEvent.Terminate, NodeBusType.CanFd, "CAN1"),
            (back.GetNode("n1")!.GetNodeType(), back.GetNode("n1")!.GetNodeEvent(), back.GetNode("n1")!.GetBusType(), back.GetNode("n1")!.GetBusName()));
        Edge[] edges = [.. back.Edges()];
        Assert.Equal(("e0", "n0", "n1"), (edges[0].Id, edges[0].Source, edges[0].Target));
        // An edge's signal list survives as a list, S1 then S2.
        Assert.Equal(["S1", "S2"], edges[0].GetSignals());
        Assert.Equal((EdgeType.Restriction, 0.5), (edges[1].GetEdgeType(), edges[1].GetTime()));
    }

    [Fact]
    public void New_ids_take_the_first_free_number_and_removing_a_node_removes_its_edges()
    {
        // No InitKeys here: AddNewNode and AddNewEdge still return nodes and edges on a document
        // without declared keys.
        var graphml = new GraphML();
        Node n0 = graphml.AddNewNode()!, n1 = graphml.AddNewNode()!, n2 = graphml.AddNewNode()!;
        // Edges are e0 n0>n1, e1 n1>n2 and e2 n0>n2.
        graphml.AddNewEdge(n0, n1);
        graphml.AddNewEdge(n1, n2);
        graphml.AddNewEdge(n0, n2);

        // RemoveNode is true only while the node is present, and it also drops e0 and e1, which
        // touch n1, leaving e2.
        Assert.True(graphml.RemoveNode(n1));
        Assert.False(graphml.RemoveNode(n1));
        Assert.Equal(["e2"], graphml.Edges().Select(e => e.Id));
        // Freed ids are reused: the lowest free number is 1 for nodes and 0 for edges, not one
        // past the highest id in use.
        Assert.Equal("n1", graphml.AddNewNode()!.Id);
        Assert.Equal("e0", graphml.AddNewEdge(n0, n2)!.Id);
        // AddNode with an id already taken returns null instead of adding a second n0.
        Assert.Null(graphml.AddNode("n0"));
        Assert.NotNull(graphml.AddKey("k0", EntityType.node, "name", AttrType.@string));
        // A second key for the same entity and attribute name returns null, even under a new id.
        Assert.Null(graphml.AddKey("k1", EntityType.node, "name", AttrType.@string));

        // The copy has its own node data: data added to the copy's n0 does not appear in the
        // original.
        var copy = new GraphML(graphml);
        copy.GetNode("n0")!.SetOrAddData("x", "1");
        Assert.Null(graphml.GetNode("n0")!.Get("x"));
    }

    [Fact]
    public void InitKeys_declares_every_attribute_and_unparsable_values_fall_back_to_their_defaults()
    {
        var graphml = new GraphML();
        // InitKeys declares 30 distinct key ids, and the runnable id key is typed int.
        graphml.InitKeys();
        Assert.Equal(30, graphml.Keys.Select(k => k.Id).Distinct().Count());
        Assert.Equal(AttrType.@int, graphml.Keys.Single(k => k.Id == NodeExtension.RunnableId).AttrType);

        Node node = graphml.AddNewNode()!;
        Edge edge = graphml.AddNewEdge(node, node)!;
        // Unparsable text is written into every enum-valued attribute of a node, an edge and the
        // graph.
        foreach (string key in new[] { NodeExtension.Type, NodeExtension.Event, NodeExtension.BusType })
            node.SetOrAddData(key, "bogus");
        foreach (string key in new[] { EdgeExtension.Type, EdgeExtension.RestrictionType, EdgeExtension.RestrictionCondition,
                     EdgeExtension.ConnectionLatencyConstraintType, EdgeExtension.EdgeRestrictionRelation, EdgeExtension.EdgeTimeDifferenceRestrictionType })
            edge.SetOrAddData(key, "bogus");
        graphml.Graph.SetOrAddData(GraphExtension.Type, "bogus");
        graphml.Graph.SetOrAddData(GraphExtension.StimulusSyncRelation, "bogus");

        // Each getter falls back to its type's Unknown or none value rather than throwing.
        Assert.Equal((NodeType.Unknown, NodeEvent.Unknown, NodeBusType.Unknown), (node.GetNodeType(), node.GetNodeEvent(), node.GetBusType()));
        Assert.Equal((EdgeType.Unknown, EdgeRestrictionType.Unknown, EdgeRestrictionCondition.Unknown, LatencyConstraintType.none),
            (edge.GetEdgeType(), edge.GetRestrictionType(), edge.GetEdgeRestrictionCondition(), edge.GetLatencyConstraintType()));
        Assert.Equal((EdgeTimeDifferenceRestrictionType.None, default), (edge.GetEdgeTimeDifferenceRestrictionType(), edge.GetEdgeRestrictionRelation()));
        // The graph type falls back to Logical, not to an Unknown value.
        Assert.Equal(GraphType.Logical, graphml.GetGraphType());
        Assert.Equal(TMAnalyzer.Model.EventChain.RestrictionRelation.none, graphml.GetStimulusRestrictionRelation());
    }
}
