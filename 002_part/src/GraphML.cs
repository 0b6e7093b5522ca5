using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace graphml;

/// <summary>Class that represents a GraphML.</summary>
[System.Serializable]
[XmlRoot("graphml", Namespace = "http://graphml.graphdrawing.org/xmlns")]
public class GraphML
{
    /// <summary>The schema location for XSD validation in the serialized output.</summary>
    [XmlAttribute("schemaLocation", Namespace = "http://www.w3.org/2001/XMLSchema-instance")]
    public static readonly string XsiSchemaLocation =
        "http://graphml.graphdrawing.org/xmlns http://graphml.graphdrawing.org/xmlns/1.0/graphml.xsd";

    /// <summary>Keys that are allowed within the graph.</summary>
    [XmlElement("key", Order = 0)]
    public List<Key> Keys { get; set; }

    /// <summary>Graph that contains the nodes and edges.</summary>
    [XmlElement("graph", Order = 1)]
    public Graph Graph { get; set; }

    /// <summary>Constructs an empty GraphML.</summary>
    public GraphML()
    {
        // XmlSerializer uses this constructor, so Keys and Graph are never null after construction
        // or deserialization.
        Keys = new List<Key>();
        Graph = new Graph();
    }

    /// <summary>Copy constructor that creates a deep copy of <paramref name="other"/>.</summary>
    /// <param name="other">GraphML to copy.</param>
    public GraphML(GraphML other)
    {
        Keys = new List<Key>();
        // Keys are copied one by one, including their Default data.
        Keys.AddRange(other.Keys.Select(it => new Key(it)));
        Graph = new Graph(other.Graph);
    }

    /// <summary>Access the Edges from the loaded GraphML.</summary>
    /// <returns>The edges of this GraphML.</returns>
    public IEnumerable<Edge> Edges()
    {
        // This returns the graph's own list rather than a copy. Changing the graph while
        // enumerating it throws InvalidOperationException.
        return Graph.Edges;
    }

    /// <summary>Access the Nodes from the loaded GraphML.</summary>
    /// <returns>The nodes of this GraphML.</returns>
    public IEnumerable<Node> Nodes()
    {
        // This is the live node list, as with Edges.
        return Graph.Nodes;
    }

    /// <summary>Gets the node with the specified ID or <see langword="null"/>.</summary>
    /// <param name="id">ID of the node to get.</param>
    /// <returns>The node or <see langword="null"/> if not node with the ID <paramref name="id"/> exists.</returns>
    public Node? GetNode(string id)
    {
        // This throws if two nodes share the ID, as Graph.GetNode does.
        return Graph.GetNode(id);
    }

    /// <summary>Adds the items of a collection <paramref name="others"/> to the end of this <see cref="GraphML"/> <see cref="Keys"/> <see cref="List{T}"/>.</summary>
    /// <param name="others">Collection of keys</param>
    public void AddRangeKey(IEnumerable<Key> others)
    {
        // Unlike AddKey, no check on ID or AttrName is made here.
        Keys.AddRange(others);
    }

    /// <summary>Adds the items of a collection <paramref name="nodes"/> to the end of this <see cref="GraphML"/> <see cref="Graph"/> <c>Nodes</c> <see cref="List{T}"/>.</summary>
    /// <param name="nodes">Collection of nodes</param>
    public void AddRangeNode(IEnumerable<Node> nodes)
    {
        Graph.AddRangeNode(nodes);
    }

    /// <summary>Adds the items of a collection <paramref name="edges"/> to the end of this <see cref="GraphML"/> <see cref="Graph"/> <c>Edges</c> <see cref="List{T}"/>.</summary>
    /// <param name="edges">Collection of edges.</param>
    public void AddRangeEdge(IEnumerable<Edge> edges)
    {
        Graph.AddRangeEdge(edges);
    }

    /// <summary>Gets the count of nodes within the graph.</summary>
    public int NodeCount => Graph.NodeCount;

    /// <summary>Gets the count of edges within the graph.</summary>
    public int EdgeCount => Graph.EdgeCount;

    /// <summary>Adds a key definition to this graph.</summary>
    /// <param name="id">ID of the key definition.</param>
    /// <param name="entityType">Affiliated entity for this key.</param>
    /// <param name="attrName">Name of the key.</param>
    /// <param name="attrType">Value type of the key.</param>
    /// <returns>The added key definition or <see langword="null"/>.</returns>
    public Key? AddKey(string id, EntityType entityType, string attrName, AttrType attrType)
    {
        // Uniqueness is tested on AttrName only. Two keys with the same id but different names are
        // both added. A name already used for nodes is rejected for edges too, whatever entityType
        // is.
        if (Keys.Any(it => it.AttrName == attrName))
        {
            return null;
        }

        var key = new Key(id, entityType, attrName, attrType);
        Keys.Add(key);
        return key;
    }

    /// <summary>Adds the node <paramref name="node"/> to the graph.</summary>
    /// <param name="node">Node to add.</param>
    /// <returns><see langword="true"/> if the node was added, <see langword="false"/> if a node with the same ID already exists within the graph.</returns>
    public bool AddNode(Node node)
    {
        return Graph.AddNode(node);
    }

    /// <summary>Create a new node and add it to the graph if no node with the same ID exists.</summary>
    /// <param name="id">ID of new node.</param>
    /// <returns>The added node or <see langword="null"/> if a node with the same ID already exists within the graph.</returns>
    public Node? AddNode(string id)
    {
        return Graph.AddNode(id);
    }

    /// <summary>Create a new edge and add it to the graph.</summary>
    /// <param name="from">Source of the edge.</param>
    /// <param name="to">Target of the edge.</param>
    /// <returns>The new edge.</returns>
    public Edge AddEdge(Node from, Node to)
    {
        // The edge ID is derived from the edge count and is not checked; see Graph.AddEdge.
        return Graph.AddEdge(from, to);
    }

    /// <summary>Adds an edge to the nodes within the graph.</summary>
    /// <param name="edge">Edge to add.</param>
    public void AddEdge(Edge edge)
    {
        // No duplicate-ID check is made.
        Graph.AddEdge(edge);
    }

    /// <summary>Creates a new node and adds it to the graph.</summary>
    /// <remarks>The ID of the node is <c>"n" + i</c>, where <c>i</c> is an integer that increments until a node with that ID does not exist.</remarks>
    /// <returns>The new node or <see langword="null"/> if a node with the ID already exists.</returns>
    public Node? AddNewNode()
    {
        return Graph.AddNewNode();
    }

    /// <summary>Creates a new edge from one node to another.</summary>
    /// <remarks>The ID of the edge is <c>"e" + i</c>, where <c>i</c> is an integer that increments until an edge with that ID does not exist.</remarks>
    /// <param name="from">First node.</param>
    /// <param name="to">Second node.</param>
    /// <returns>The new edge or <see langword="null"/> if an edge with the ID already exists.</returns>
    public Edge? AddNewEdge(Node from, Node to)
    {
        return Graph.AddNewEdge(from, to);
    }

    /// <summary>Removes a node with its edges of this graph.</summary>
    /// <param name="node">Node to remove.</param>
    /// <returns><see langword="true"/> if the node was removed or <see langword="false"/> if the node did not exist within the graph.</returns>
    public bool RemoveNode(Node node)
    {
        // The node is found by reference, not by ID.
        return Graph.RemoveNode(node);
    }

    /// <summary>Checks if a node with the given ID exists.</summary>
    /// <param name="id">ID of the node to check.</param>
    /// <returns><see langword="true"/> if a node with the ID exists, otherwise <see langword="false"/>.</returns>
    public bool ContainsNode(string id)
    {
        // Only IDs are compared here, unlike RemoveNode.
        return Graph.ContainsNode(id);
    }
}
