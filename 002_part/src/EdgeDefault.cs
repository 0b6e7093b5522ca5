using System.Xml.Serialization;

namespace graphml;

/// <summary>Default types of edges in a graph.</summary>
public enum EdgeDefault
{
    /// <summary>
    /// These names are the text written to the edgedefault attribute.
    /// </summary>
    [XmlEnum(Name = "directed")] directed,
    [XmlEnum(Name = "undirected")] undirected
}
