using System.Xml.Serialization;

namespace graphml;

/// <summary>Class for container that have an ID.</summary>
[System.Serializable]
public abstract class IdElement
{
    /// <summary>Gets or sets the ID of this container.</summary>
    [XmlAttribute("id")]
    public string Id { get; set; }

    /// <summary>Constructs an <see cref="IdElement"/> with an empty ID.</summary>
    protected IdElement() : this(string.Empty)
    {
    }

    /// <summary>Constructs a <see cref="IdElement"/> with a given ID.</summary>
    /// <param name="id">ID of this container.</param>
    protected IdElement(string id)
    {
        // Node and Edge go through the parameterless constructor and assign Id themselves
        // afterwards.
        Id = id;
    }
}
