/*
 * Declares the GraphML keys that back the graph-level event-chain data stored by the
 * GraphExtension accessors, all as string attributes on the graph element.
 */
using graphml;

namespace GraphMLEventChainExtension;

public static partial class GraphExtension
{
    /// <summary>
    /// Each key uses the same constant as both its id and its name. Because the property body
    /// builds a new list on every read, callers may change the result without affecting later
    /// reads.
    /// </summary>
    public static List<Key> Keys => new()
    {
        new Key(Name, EntityType.graph, Name, AttrType.@string),
        new Key(Type, EntityType.graph, Type, AttrType.@string),

        // Restriction type and values
        new Key(StimulusSyncRelation, EntityType.graph, StimulusSyncRelation, AttrType.@string),
        new Key(ResponseSyncRelation, EntityType.graph, ResponseSyncRelation, AttrType.@string),
        new Key(StimulusSyncValue, EntityType.graph, StimulusSyncValue, AttrType.@string),
        new Key(ResponseSyncValue, EntityType.graph, ResponseSyncValue, AttrType.@string),
        new Key(StimulusDescription, EntityType.graph, StimulusDescription, AttrType.@string),
        new Key(StimulusRequirement, EntityType.graph, StimulusRequirement, AttrType.@string),
        new Key(ResponseDescription, EntityType.graph, ResponseDescription, AttrType.@string),
        new Key(ResponseRequirement, EntityType.graph, ResponseRequirement, AttrType.@string)
    };
}
