using System.Xml.Serialization;

namespace graphml;

/// <summary>Class that represents a node within a graph.</summary>
[System.Serializable]
public class Node : AbstractDataContainer
{
    /// <summary>Constructs a node with the given ID.</summary>
    /// <param name="id">ID of the node.</param>
    public Node(string id)
    {
        // The Data list is created by the base constructor before this runs.
        Id = id;
    }

    /// <summary>Constructs an empty node.</summary>
    public Node() : this(string.Empty)
    {
    }

    /// <summary>Copy constructor that creates a deep copy of <paramref name="other"/>.</summary>
    /// <param name="other">Node to copy.</param>
    public Node(Node other) : base(other)
    {
    }

    /// <summary>Creates a string representation of this node.</summary>
    /// <returns>String representation of this node.</returns>
    public override string ToString()
    {
        return "Node(" + Id + ")";
    }

    /// <summary>Copies the data from another node into this node, overriding data with the same key.</summary>
    /// <param name="node">Node to copy the data from.</param>
    public void CopyDataFrom(Node node)
    {
        foreach (var data in node.Data)
        {
            // Unlike Edge.CopyDataFrom, same-key entries are replaced and moved to the end. New
            // Data objects are created, so the two nodes share no entries. This throws if either
            // node already holds a key twice.
            SetOrAddData(data.Key, data.Value);
        }
    }
}
