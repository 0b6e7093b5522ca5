/*
 * Tests how a branching event-chain graph is split into linear chains, and how a pair of
 * EventChain nodes is replaced by the nodes of the graph it references. Graphs are built with the
 * Graphs helpers on fresh documents, so node ids run n0, n1, … in the order of Add, and edge ids
 * run e0, e1, … in the order of Connect and Restrict. Several assertions depend on those ids.
 */
using graphml;

namespace GraphMLEventChainExtension.Tests;

public class EventChainTests
{
    [Fact]
    public void ToChains_follows_every_path_of_a_branching_graph_and_carries_its_restrictions()
    {
        GraphML graphml = Graphs.Named("G");
        // A is n0, B n1, C n2 and D n3; B forks to C and D, and the only restriction runs from A
        // to C.
        Node a = graphml.Add("A", NodeType.Task), b = graphml.Add("B", NodeType.Task);
        Node c = graphml.Add("C", NodeType.Task), d = graphml.Add("D", NodeType.Task);
        graphml.Connect(a, b);
        graphml.Connect(b, c);
        graphml.Connect(b, d);
        graphml.Restrict(a, c, EdgeRestrictionType.PreventDataLoss);

        List<GraphML> chains = graphml.ToChains();

        Assert.False(graphml.IsChain());
        // The D path comes first, although GetConnectionSuccessors(b) below lists C before D;
        // changing the traversal order breaks this assert and the index-based ones after it.
        Assert.Equal(["A B D", "A B C"], chains.Select(g => string.Join(" ", g.Nodes().Select(n => n.GetName()))));
        // Each chain takes the graph's name with its index in brackets.
        Assert.Equal(["G (0)", "G (1)"], chains.Select(g => g.GetName()));
        Assert.All(chains, g => Assert.True(g.IsChain()));
        // A restriction goes only into a chain that holds both of its ends: A>C is absent from the
        // A B D chain and kept in the A B C chain with the source graph's node ids n0 and n2.
        Assert.DoesNotContain(chains[0].Edges(), e => e.GetEdgeType() == EdgeType.Restriction);
        Assert.Equal(("n0", "n2"), chains[1].Edges().Where(e => e.GetEdgeType() == EdgeType.Restriction).Select(e => (e.Source, e.Target)).Single());
        // The first and last nodes of the A B C chain are the ends of its connection path, A and
        // C.
        Assert.Equal([a.Id], chains[1].GetFirstNodes().Select(n => n.Id));
        Assert.Equal([c.Id], chains[1].GetLastNodes().Select(n => n.Id));
        Assert.Equal([c.Id, d.Id], graphml.GetConnectionSuccessors(b).Select(n => n.Id));
        Assert.Equal([b.Id], graphml.GetConnectionPredecessors(d).Select(n => n.Id));

        // AddNewNode takes the first free id, so this chain of n0, n1 and n2 gets n3.
        chains[1].AddNewNode();   // a node without connections breaks a chain
        Assert.False(chains[1].IsChain());
    }

    [Fact]
    public void ResolveReferencedGraph_splices_in_the_referenced_chain_or_makes_plain_nodes_without_one()
    {
        // Main is rebuilt for each case because ResolveReferencedGraph changes the graph in place;
        // ids are T n0, Sub Start n1, Sub Terminate n2, Cp n3, connections e0 to e2, then
        // restriction e3 (Sub Start>Cp, time 1) and restriction e4 (T>Sub Terminate, time 2).
        GraphML Main()
        {
            GraphML main = Graphs.Named("Main");
            Node t = main.Add("T", NodeType.Task), start = main.Add("Sub", NodeType.EventChain);
            Node end = main.Add("Sub", NodeType.EventChain, NodeEvent.Terminate), cp = main.Add("Cp", NodeType.Checkpoint);
            main.Connect(t, start);
            main.Connect(start, end);
            main.Connect(end, cp);
            main.Restrict(start, cp, EdgeRestrictionType.TimeDifference).SetTime(1);
            main.Restrict(t, end, EdgeRestrictionType.TimeDifference).SetTime(2);
            return main;
        }
        GraphML sub = Graphs.Named("Sub");
        Node x = sub.Add("X", NodeType.Task), y = sub.Add("Y", NodeType.Runnable);
        sub.Connect(x, y);
        sub.Restrict(x, y, EdgeRestrictionType.PreventDataLoss);

        GraphML resolved = Main();
        resolved.ResolveReferencedGraph([sub]);

        // Sub Start is replaced by the sub chain's first node X and Sub Terminate by its last node
        // Y, and the Start>Terminate connection gives way to the sub chain's edges: 5 edges minus
        // 1 plus 2 makes the 6 listed below.
        Assert.True(resolved.IsChain());
        Assert.Equal(["T", "X", "Y", "Cp"], resolved.ToChains().Single().Nodes().Select(n => n.GetName()));
        string Name(string id) => resolved.GetNode(id)!.GetName();
        // connections T>X, X>Y, Y>Cp; the sub chain's restriction X>Y; Sub start>Cp moved to X>Cp, T>Sub end to T>Y
        Assert.Equal(["T>X", "T>Y", "X>Cp", "X>Y", "X>Y", "Y>Cp"],
            resolved.Edges().Select(e => $"{Name(e.Source)}>{Name(e.Target)}").Order());
        // The time values follow their restrictions across the splice and keep their order: 1 on
        // the moved Start>Cp edge, 2 on the moved T>Terminate edge.
        Assert.Equal([1.0, 2.0], resolved.Edges().Where(e => e.GetRestrictionType() == EdgeRestrictionType.TimeDifference).Select(e => e.GetTime()));

        GraphML kept = Main();   // the edges that stay keep their ids, the spliced-in ones take free ids
        // These two T>Cp restrictions take the ids e5 and e6 before the splice; the assert only
        // checks that no two edge ids are equal afterwards.
        kept.Restrict(kept.GetNode("n0")!, kept.GetNode("n3")!, EdgeRestrictionType.PreventDataLoss);
        kept.Restrict(kept.GetNode("n0")!, kept.GetNode("n3")!, EdgeRestrictionType.PreventDataLoss);
        kept.ResolveReferencedGraph([sub]);
        Assert.Equal(kept.EdgeCount, kept.Edges().Select(e => e.Id).Distinct().Count());

        // With no referenced graphs the EventChain nodes stay in place as Unknown nodes keeping
        // their Start and Terminate events, and all 5 edges remain.
        GraphML plain = Main();
        plain.ResolveReferencedGraph([]);
        Assert.Equal([NodeType.Task, NodeType.Unknown, NodeType.Unknown, NodeType.Checkpoint], plain.Nodes().Select(n => n.GetNodeType()));
        Assert.Equal([NodeEvent.Start, NodeEvent.Terminate], plain.Nodes().Skip(1).Take(2).Select(n => n.GetNodeEvent()));
        Assert.Equal(5, plain.EdgeCount);

        GraphML broken = Main();
        // Removing Sub Terminate (n2) leaves Sub Start without its end; with the Sub graph
        // supplied this throws.
        broken.RemoveNode(broken.GetNode("n2")!);
        Assert.Throws<InvalidOperationException>(() => broken.ResolveReferencedGraph([sub]));

        GraphML orphan = Main();
        orphan.RemoveNode(orphan.GetNode("n1")!);   // a Terminate without its Start is left as it is
        // Run on a task with a 10 second limit, so a resolve that never returns fails the test
        // instead of stalling the run.
        Assert.True(Task.Run(() => orphan.ResolveReferencedGraph([sub])).Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(NodeType.EventChain, orphan.GetNode("n2")!.GetNodeType());
    }
}
