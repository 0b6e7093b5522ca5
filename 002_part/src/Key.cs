using System.Xml.Serialization;

namespace graphml;

/// <summary>Class for keys definitions that describe the allowed <see cref="Data"/> within the graph.</summary>
[System.Serializable]
public class Key : IdElement
{
    /// <summary>Constructs a key definition.</summary>
    /// <param name="id">ID of the key.</param>
    /// <param name="for">Affiliated entity of the key.</param>
    /// <param name="attrName">Name of the key.</param>
    /// <param name="attrType">Value type of the key.</param>
    /// <param name="default">Default <see cref="Data"/> object of the key.</param>
    public Key(string id, EntityType @for, string attrName, AttrType attrType, Data? @default = null)
    {
        // Default may be null. XmlSerializer then leaves out the default element.
        Id = id;
        For = @for;
        AttrName = attrName;
        AttrType = attrType;
        Default = @default;
    }

    /// <summary>Constructs an empty key.</summary>
    public Key() : this(string.Empty, EntityType.all, string.Empty, AttrType.@string, new Data(string.Empty, string.Empty))
    {
    }

    /// <summary>Gets or sets the affiliated entity of this key.</summary>
    [XmlAttribute("for")]
    public EntityType For { get; set; }

    /// <summary>Gets or sets the name of this key.</summary>
    [XmlAttribute("attr.name")]
    public string AttrName { get; set; }

    /// <summary>Gets or sets the value type of the key.</summary>
    [XmlAttribute("attr.type")]
    public AttrType AttrType { get; set; }

    /// <summary>Gets or sets the default <see cref="Data"/> object for this key.</summary>
    [XmlElement("default")]
    public Data? Default { get; set; }

    /// <summary>Copy constructor that creates a deep copy of <paramref name="other"/>.</summary>
    /// <param name="other">Key to copy.</param>
    public Key(Key other) : base(other.Id)
    {
        // Id was already set by the base constructor.
        For = other.For;
        AttrName = other.AttrName;
        AttrType = other.AttrType;
        // A null Default stays null in the copy. Otherwise it is copied, so edits do not reach the
        // original key.
        if (other.Default != null)
        {
            Default = new Data(other.Default);
        }
    }
}
