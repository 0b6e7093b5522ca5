using System.Xml.Serialization;

namespace graphml;

/// <summary>Types used for data within the graph.</summary>
public enum AttrType
{
    [XmlEnum(Name = "boolean")] Boolean,
    [XmlEnum(Name = "int")] Int,
    [XmlEnum(Name = "long")] Long,
    [XmlEnum(Name = "float")] Float,
    [XmlEnum(Name = "double")] Double,
    [XmlEnum(Name = "string")] String
}
