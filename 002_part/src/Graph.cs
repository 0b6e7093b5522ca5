using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace graphml;

/// <summary>Class of a graph that contains its edges and nodes.</summary>
[System.Serializable]
public class Graph : AbstractDataContainer
{
    /// <summary>Gets or sets the default type of the edges in this graph.</summary>
    [XmlAttribute("edgedefault")]
    public EdgeDefault EdgeDefault { get; set; }

    /// <summary>Nodes of this graph.</summary>
    [XmlElement("node", Order = 2)]
    public List<Node> Nodes { get; }

    /// <summary>Edges of this graph.</summary>
    [XmlElement("edge", Order = 3)]
    public List<Edge> Edges { get; }

    /// <summary>Constructs an empty graph.</summary>
    public Graph()
    {
        // EdgeDefault is left at its zero value, which is directed.
        Nodes = new List<Node>();
        Edges = new List<Edge>();
    }

    /// <summary>Copy constructor that creates a deep copy of <paramref name="other"/>.</summary>
    /// <param name="other">Graph to copy.</param>
    public Graph(Graph other) : base(other)
    {
        EdgeDefault = other.EdgeDefault;
        Nodes = new List<Node>();
        // Edges refer to nodes by ID, so the copied edges still match the copied nodes without any
        // relinking.
        Nodes.AddRange(other.Nodes.Select(it => new Node(it)));
        Edges = new List<Edge>();
        Edges.AddRange(other.Edges.Select(it => new Edge(it)));
    }

    /// <summary>Creates a node with the ID <paramref name="id"/> and adds it to this graph if it does not already exist.</summary>
    /// <param name="id">The id of the new node.</param>
    /// <returns>The new node or <see langword="null"/> if a node with the ID <paramref name="id"/> already exists.</returns>
    public Node? AddNode(string id)
    {
        // Duplicates are found by ID with a linear scan, so adding n nodes one by one costs O(n²)
        // comparisons.
        if (Nodes.Any(it => it.Id == id))
        {
            return null;
        }

        var node = new Node(id);
        Nodes.Add(node);
        return node;
    }

    /// <summary>Creates an edge from <paramref name="from"/> to <paramref name="to"/> with the ID <paramref name="id"/> and adds it to the graph if it does not already exist.</summary>
    /// <param name="id">The ID of the new edge.</param>
    /// <param name="from">The source node of the new edge.</param>
    /// <param name="to">The target node of the new edge.</param>
    /// <returns>The new edge or <see langword="null"/> if an edge with the ID <paramref name="id"/> already exists.</returns>
    public Edge? AddEdge(string id, Node from, Node to)
    {
        // Only the edge ID is checked. Several edges between the same pair of nodes are allowed.
        if (Edges.Any(it => it.Id == id))
        {
            return null;
        }

        var newEdge = new Edge(id, from.Id, to.Id);
        Edges.Add(newEdge);
        return newEdge;
    }

    /// <summary>Creates a new edge from <paramref name="from"/> to <paramref name="to"/> using the ID <c>"e" + (amount of edges in graph when creating the new one)</c> and adds it to the graph.</summary>
    /// <param name="from">The source node of the new edge.</param>
    /// <param name="to">The target node of the new edge.</param>
    /// <returns>The new edge.</returns>
    public Edge AddEdge(Node from, Node to)
    {
        // The ID comes from Count alone and is not checked. With e0, e1 and e2 present and e0
        // removed, Count is 2 and the new ID is e2 again.
        var newEdge = new Edge("e" + Edges.Count, from.Id, to.Id);
        Edges.Add(newEdge);
        return newEdge;
    }

    /// <summary>Creates a new edge from <paramref name="fromNode"/> to <paramref name="toNode"/> with the ID <paramref name="id"/> and adds it to the graph.</summary>
    /// <param name="id">The ID of the new edge.</param>
    /// <param name="fromNode">The source ID of the new edge.</param>
    /// <param name="toNode">The target ID of the new edge.</param>
    public Edge AddEdge(string id, string fromNode, string toNode)
    {
        // Neither the ID nor the two node IDs are checked against the graph.
        var newEdge = new Edge(id, fromNode, toNode);
        Edges.Add(newEdge);
        return newEdge;
    }

    /// <summary>Adds the node <paramref name="node"/> to the graph if it does not already exist.</summary>
    /// <param name="node">Node to add.</param>
    /// <returns><see langword="true"/> if the node was added, <see langword="false"/> if a node with the same ID as <paramref name="node"/> already exists.</returns>
    public bool AddNode(Node node)
    {
        if (Nodes.Any(it => it.Id == node.Id))
        {
            return false;
        }

        // The node is added by reference, so later changes through the caller's variable show up
        // in the graph.
        Nodes.Add(node);
        return true;
    }

    /// <summary>Adds the nodes <paramref name="nodes"/> to the end of the nodes of the graph.</summary>
    /// <param name="nodes">Nodes to add.</param>
    public void AddRangeNode(IEnumerable<Node> nodes)
    {
        // Unlike AddNode, this skips the duplicate-ID check.
        Nodes.AddRange(nodes);
    }

    /// <summary>Adds the edges <paramref name="edges"/> to the end of the edges of the graph.</summary>
    /// <param name="edges">Edges to add.</param>
    public void AddRangeEdge(IEnumerable<Edge> edges)
    {
        Edges.AddRange(edges);
    }

    /// <summary>Adds the edge <paramref name="edge"/> to the graph.</summary>
    /// <param name="edge">Edge to add.</param>
    public void AddEdge(Edge edge)
    {
        // No duplicate-ID check is made here.
        Edges.Add(edge);
    }

    /// <summary>Creates a new node with the ID <c>"n" + count</c> and adds it to the graph, where count is an iterated integer that increments until no node with the ID <c>"n" + count</c> exists.</summary>
    /// <returns>The new node that was created or <see langword="null"/> if a node with the ID already exists.</returns>
    public Node? AddNewNode()
    {
        var i = 0;
        var name = $"n{i}";
        // This picks the lowest unused index: with n0 and n2 present, the new node is n1. Because
        // the name was just found unused, AddNode returns non-null unless Nodes changes in
        // between.
        while (Nodes.Any(it => it.Id == name))
        {
            i++;
            name = $"n{i}";
        }

        return AddNode(name);
    }

    /// <summary>Creates a new edge from <paramref name="from"/> to <paramref name="to"/> with the ID <c>"e" + count</c> and adds it to the graph, where count is an iterated integer that increments until no edge with the ID <c>"e" + count</c> exists.</summary>
    /// <param name="from">The source of the new edge.</param>
    /// <param name="to">The target of the new edge.</param>
    /// <returns>The new edge that was created or <see langword="null"/> if a edge with the ID already exists.</returns>
    public Edge? AddNewEdge(Node from, Node to)
    {
        var i = 0;
        var name = $"e{i}";
        // The lowest unused index is picked the same way, so e1 fills the gap when e0 and e2
        // exist.
        while (Edges.Any(it => it.Id == name))
        {
            i++;
            name = $"e{i}";
        }

        return AddEdge(name, from, to);
    }

    /// <summary>Removes a node with its associated edges from the graph.</summary>
    /// <param name="node">Node to remove.</param>
    /// <returns><see langword="true"/> if the node was removed, <see langword="false"/> if the node did not exist within the graph.</returns>
    public bool RemoveNode(Node node)
    {
        // List.Remove compares by reference, since Node does not override Equals. A different Node
        // object with the same ID is not found.
        if (!Nodes.Remove(node))
        {
            return false;
        }

        // Edges are matched by node ID. ToList takes a snapshot first, because removing from Edges
        // while enumerating it directly would throw InvalidOperationException.
        foreach (var edge in Edges.Where(it => it.Source == node.Id || it.Target == node.Id).ToList())
        {
            Edges.Remove(edge);
        }

        return true;
    }

    /// <summary>Gets a node by its ID.</summary>
    /// <param name="id">ID of the node to get.</param>
    /// <returns>The node with the ID <paramref name="id"/> or <see langword="null"/> if not <see cref="Node"/> with given ID was found</returns>
    public Node? GetNode(string id)
    {
        // This throws InvalidOperationException if two nodes share the ID, which AddRangeNode can
        // cause.
        return Nodes.SingleOrDefault(it => it.Id == id);
    }

    /// <summary>Gets the index of a node within the nodes <see cref="List{T}"/>.</summary>
    /// <param name="node">Node to get the id of.</param>
    /// <returns>Index of the node or <c>-1</c> if the node does not exist.</returns>
    public int IndexOfNode(Node node)
    {
        // The lookup compares by reference, as in RemoveNode.
        return Nodes.IndexOf(node);
    }

    /// <summary>Gets the index of a node with a specific ID within the nodes <see cref="List{T}"/>.</summary>
    /// <param name="id">ID of the node to get the index of.</param>
    /// <returns>Index of the node or <c>-1</c> if the node does not exist</returns>
    public int IndexOfNodeWithId(string id)
    {
        // For an unknown ID, GetNode gives null, and IndexOf(null) gives -1 unless a null entry
        // was added.
        return Nodes.IndexOf(GetNode(id)!);
    }

    /// <summary>Checks if a node with a specific ID exists within the graph.</summary>
    /// <param name="id">ID to check.</param>
    /// <returns><see langword="true"/> if a node with the ID <paramref name="id"/> exists, otherwise <see langword="false"/>.</returns>
    public bool ContainsNode(string id)
    {
        return Nodes.Any(it => it.Id == id);
    }

    /// <summary>Gets the count of nodes within the graph.</summary>
    public int NodeCount => Nodes.Count;

    /// <summary>Gets the count of edges within the graph.</summary>
    public int EdgeCount => Edges.Count;
}
