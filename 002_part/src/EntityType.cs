namespace graphml;

/// <summary>Type of entities that can be constraint within a graph.</summary>
public enum EntityType
{
    /// <summary>
    /// Without XmlEnum attributes, the member names are written as they are to a key's for
    /// attribute.
    /// </summary>
    graph,
    node,
    edge,
    all
}
