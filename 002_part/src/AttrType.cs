using System.Xml.Serialization;

namespace graphml;

/// <summary>Types used for data within the graph.</summary>
public enum AttrType
{
    /// <summary>
    /// These names are the text written to attr.type; the @ prefix lets keywords serve as member
    /// names.
    /// </summary>
    [XmlEnum(Name = "boolean")] boolean,
    [XmlEnum(Name = "int")] @int,
    [XmlEnum(Name = "long")] @long,
    [XmlEnum(Name = "float")] @float,
    [XmlEnum(Name = "double")] @double,
    [XmlEnum(Name = "string")] @string
}
