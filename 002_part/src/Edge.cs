using System.Linq;
using System.Xml.Serialization;

namespace graphml;

/// <summary>Class that represents an edge within a graph.</summary>
[System.Serializable]
public class Edge : AbstractDataContainer
{
    /// <summary>Constructs an edge with an ID, a source ID and a target ID.</summary>
    /// <param name="id">ID of the edge.</param>
    /// <param name="source">Source ID of the edge.</param>
    /// <param name="target">Target ID of the edge.</param>
    public Edge(string id, string source, string target)
    {
        // Source and Target hold node IDs, not references. Nothing checks that these nodes exist
        // in any graph.
        Id = id;
        Source = source;
        Target = target;
    }

    /// <summary>Constructs an empty edge.</summary>
    public Edge() : this(string.Empty, string.Empty, string.Empty)
    {
    }

    /// <summary>Source ID of this edge.</summary>
    [XmlAttribute("source")]
    public string Source { get; set; }

    /// <summary>Target ID of this edge.</summary>
    [XmlAttribute("target")]
    public string Target { get; set; }

    /// <summary>Copy constructor that creates a deep copy of <paramref name="other"/>.</summary>
    /// <param name="other">Edge to copy.</param>
    public Edge(Edge other) : base(other)
    {
        // The Data entries were already deep-copied by the base constructor.
        Source = other.Source;
        Target = other.Target;
    }

    /// <summary>Creates a string representation of this edge.</summary>
    /// <returns>String representation of this edge.</returns>
    public override string ToString()
    {
        return $"Edge({Id}: {Source} -> {Target})";
    }

    /// <summary>Adds a copy of the data of given edge <paramref name="edge"/> to this edge.</summary>
    /// <param name="edge">Edge to copy data from.</param>
    public void CopyDataFrom(Edge edge)
    {
        // This appends instead of replacing. A key present on both edges then occurs twice, and
        // Get and SetOrAddData throw for that key.
        Data.AddRange(edge.Data.Select(it => new Data(it)));
    }
}
