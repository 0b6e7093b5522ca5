/*
 * Stores event-chain properties of a GraphML edge as named data entries and reads them back as
 * typed values. Setters write plain strings through SetOrAddData: enum names, numbers in invariant
 * culture, and signal lists joined with ';'. Getters parse those strings back. For a missing or
 * unparsable enum entry they return a fallback member, and for a missing numeric entry they throw
 * NotSupportedException. Keys holds the GraphML key declarations matching the name constants, with
 * their attribute types. Validate reads these getters to check an edge and returns an error
 * message, or an empty string when nothing is wrong.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using graphml;
using TMAnalyzer.Model.EventChain;

namespace GraphMLEventChainExtension
{
    public static class EdgeExtension
    {
        /// <summary>
        /// Each constant is both the key id and the attribute name looked up on the edge, so
        /// changing its text would stop existing data entries from being found.
        /// </summary>
        public static readonly string Type = "edgeType";
        public static readonly string SignalNames = "edgeSignalNames";
        public static readonly string RestrictionType = "edgeRestrictionType";
        public static readonly string RestrictionTime = "edgeRestrictionTime";
        public static readonly string RestrictionModulo = "edgeRestrictionModolo";
        public static readonly string RestrictionOffset = "edgeRestrictionOffset";
        public static readonly string RestrictionCondition = "edgeRestrictionCondition";
        public static readonly string ConnectionLatencyConstraintType = "edgeConnectionLatencyConstraintType";
        public static readonly string EdgeRestrictionRelation = "edgeRestrictionRelation";
        public static readonly string EdgeTimeDifferenceRestrictionType = "edgeTimeDifferenceRestrictionType";
        public static readonly string EdgeDescription = "edgeDescription";
        public static readonly string EdgeRequirement = "edgeRequirement";

        /// <summary>
        /// The attribute types declared here match how the setters format values: double for the
        /// time, int for modulo and offset, and string for everything else.
        /// </summary>
        public static readonly List<Key> Keys = new List<Key>
        {
            new Key(Type,EntityType.edge, Type,AttrType.@string),
            new Key(SignalNames,EntityType.edge, SignalNames,AttrType.@string),
            new Key(RestrictionType,EntityType.edge, RestrictionType,AttrType.@string),
            new Key(RestrictionTime,EntityType.edge, RestrictionTime,AttrType.@double),
            new Key(RestrictionModulo,EntityType.edge, RestrictionModulo,AttrType.@int),
            new Key(RestrictionOffset,EntityType.edge, RestrictionOffset,AttrType.@int),
            new Key(RestrictionCondition,EntityType.edge, RestrictionCondition,AttrType.@string),
            new Key(ConnectionLatencyConstraintType,EntityType.edge, ConnectionLatencyConstraintType ,AttrType.@string),
            new Key(EdgeRestrictionRelation,EntityType.edge, EdgeRestrictionRelation,AttrType.@string),
            new Key(EdgeTimeDifferenceRestrictionType,EntityType.edge,EdgeTimeDifferenceRestrictionType, AttrType.@string),
            new Key(EdgeDescription, EntityType.edge, EdgeDescription, AttrType.@string),
            new Key(EdgeRequirement, EntityType.edge, EdgeRequirement, AttrType.@string),

        };

        public static string GetDescription(this Edge edge)
        {
            // A missing entry gives an empty string instead of null, so callers never see null.
            return edge.Get(EdgeDescription)?.Value ?? string.Empty;
        }

        public static void SetDescription(this Edge edge, string data)
        {
            edge.SetOrAddData(EdgeDescription, data);
        }

        public static string GetRequirement(this Edge edge)
        {
            return edge.Get(EdgeRequirement)?.Value ?? string.Empty;
        }

        public static void SetRequirement(this Edge edge, string data)
        {
            edge.SetOrAddData(EdgeRequirement, data);
        }

        public static EdgeTimeDifferenceRestrictionType GetEdgeTimeDifferenceRestrictionType(this Edge edge)
        {
            // Enum.TryParse fails on the empty string, so a missing entry gives None, as does any
            // text that is not a member name. The fallback is fully qualified because inside this
            // class the plain name resolves to the string field of the same name.
            return Enum.TryParse<EdgeTimeDifferenceRestrictionType>(
                edge.Get(EdgeTimeDifferenceRestrictionType)?.GetString() ?? string.Empty, out var result)
                ? result
                : GraphMLEventChainExtension.EdgeTimeDifferenceRestrictionType.None;
        }

        public static void SetEdgeTimeDifferenceRestrictionType(this Edge edge,
            EdgeTimeDifferenceRestrictionType type)
        {
            edge.SetOrAddData(EdgeTimeDifferenceRestrictionType, type.ToString());
        }

        public static RestrictionRelation GetEdgeRestrictionRelation(this Edge edge)
        {
            // Falls back to the zero value of RestrictionRelation when the entry is missing or
            // does not parse.
            return Enum.TryParse<RestrictionRelation>(
                edge.Get(EdgeRestrictionRelation)?.GetString() ?? string.Empty, out var result)
                ? result
                : default;
        }

        public static void SetEdgeRestrictionRelation(this Edge edge, RestrictionRelation relation)
        {
            edge.SetOrAddData(EdgeRestrictionRelation, relation.ToString());
        }

        public static EdgeRestrictionCondition GetEdgeRestrictionCondition(this Edge edge)
        {
            // A missing or unreadable condition becomes Unknown, which ValidateRestriction reports
            // as an error.
            return Enum.TryParse<EdgeRestrictionCondition>(
                edge.Get(EdgeExtension.RestrictionCondition)?.GetString() ?? string.Empty, out var result)
                ? result
                : EdgeRestrictionCondition.Unknown;
        }

        public static void SetEdgeRestrictionCondition(this Edge edge, EdgeRestrictionCondition condition)
        {
            edge.SetOrAddData(RestrictionCondition, condition.ToString());
        }

        public static EdgeType GetEdgeType(this Edge edge)
        {
            // A missing or unreadable type becomes Unknown, which makes Validate return an error
            // message for this edge.
            return Enum.TryParse<EdgeType>(edge.Get(EdgeExtension.Type)?.GetString() ?? string.Empty, out var result)
                ? result
                : EdgeType.Unknown;
        }

        public static void SetEdgeType(this Edge edge, EdgeType type)
        {
            edge.SetOrAddData(Type, type.ToString());
        }

        public static List<string> GetSignals(this Edge edge)
        {
            var data = edge.Get(SignalNames);
            // With no entry the result is an empty list. An entry holding an empty string instead
            // gives a list with one empty name.
            if (data is null)
            {
                return new();
            }

            // Reverses SetSignals. For example, "a;b" gives ["a", "b"], and a signal name that
            // itself contained ';' comes back as two names.
            var list = data.GetString().Split(';');
            return list.ToList();
        }

        public static void SetSignals(this Edge edge, IEnumerable<string> signals)
        {
            edge.SetOrAddData(EdgeExtension.SignalNames, string.Join(";", signals));
        }

        public static EdgeRestrictionType GetRestrictionType(this Edge edge)
        {
            return Enum.TryParse<EdgeRestrictionType>(
                edge.Get(EdgeExtension.RestrictionType)?.GetString() ?? string.Empty, out var result)
                ? result
                : EdgeRestrictionType.Unknown;
        }

        public static void SetRestrictionType(this Edge edge, EdgeRestrictionType type)
        {
            edge.SetOrAddData(RestrictionType, type.ToString());
        }

        public static double GetTime(this Edge edge)
        {
            // Unlike the enum getters there is no fallback value. Any edge validated as a
            // TimeDifference restriction must therefore have this entry, or validation throws.
            return edge.Get(RestrictionTime)?.GetDouble() ?? throw new NotSupportedException();
        }

        public static void SetTime(this Edge edge, double time)
        {
            // The invariant culture writes 0.5 as "0.5" on every machine, never "0,5", so the
            // value reads back the same in any locale.
            edge.SetOrAddData(RestrictionTime, time.ToString(CultureInfo.InvariantCulture));
        }

        public static int GetModulo(this Edge edge)
        {
            // Throws when the entry is absent. ValidateRestriction calls this for every Activation
            // edge.
            return edge.Get(RestrictionModulo)?.GetInt() ?? throw new NotSupportedException();
        }

        public static void SetModulo(this Edge edge, int modulo)
        {
            edge.SetOrAddData(RestrictionModulo, modulo.ToString(CultureInfo.InvariantCulture));
        }

        public static int GetOffset(this Edge edge)
        {
            // Throws when the entry is absent. For Activation edges this happens even when the
            // modulo alone would already be invalid, because both values are read before any
            // check.
            return edge.Get(RestrictionOffset)?.GetInt() ?? throw new NotSupportedException();
        }

        public static void SetOffset(this Edge edge, int offset)
        {
            edge.SetOrAddData(RestrictionOffset, offset.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetLatencyConstraintType(this Edge edge, LatencyConstraintType type)
        {
            edge.SetOrAddData(ConnectionLatencyConstraintType, type.ToString());
        }

        public static LatencyConstraintType GetLatencyConstraintType(this Edge edge)
        {
            // A missing or unreadable entry gives the none member, so edges that never had a
            // latency type set read as none.
            return Enum.TryParse<LatencyConstraintType>(
                edge.Get(ConnectionLatencyConstraintType)?.GetString() ?? string.Empty, out var result)
                ? result
                : LatencyConstraintType.none;
        }

        public static string Validate(this Edge edge)
        {
            // Connection edges need no further checks, so they are valid by type alone. A defined
            // enum value not listed here throws instead of producing a message.
            return edge.GetEdgeType() switch
            {
                EdgeType.Unknown => "Unknown edge type for edge (" + edge.Id + ")",
                EdgeType.Connection => string.Empty,
                EdgeType.Restriction => edge.ValidateRestriction(),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public static string ValidateRestriction(this Edge edge)
        {
            // The condition is checked before the restriction type. An Unknown condition therefore
            // returns its message without looking at the type-specific values at all.
            switch (edge.GetEdgeRestrictionCondition())
            {
                case EdgeRestrictionCondition.Unknown:
                    return "Unknown condition for edge (" + edge.Id + ")";
                case EdgeRestrictionCondition.NoAction:
                case EdgeRestrictionCondition.Warning:
                case EdgeRestrictionCondition.Ignore:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            switch (edge.GetRestrictionType())
            {
                case EdgeRestrictionType.Unknown:
                    return "Unknown restriction type for edge (" + edge.Id + ")";
                case EdgeRestrictionType.TimeDifference:
                    // The negated comparison also rejects NaN, since NaN > 0 is false. Both 0 and
                    // NaN produce the message, and 0.1 passes.
                    return !(edge.GetTime() > 0)
                        ? "Time difference should be greater than 0 for edge (" + edge.Id + ")"
                        : string.Empty;
                case EdgeRestrictionType.Activation:
                    var modulo = edge.GetModulo();
                    var offset = edge.GetOffset();
                    // These three checks keep 0 <= offset < modulo with modulo of at least 2. For
                    // example, modulo 4 with offset 3 passes, offset 4 fails the last check, and
                    // modulo 1 fails the first check whatever the offset is.
                    if (modulo <= 1)
                    {
                        return "Modulo should be greater than 1 for edge (" + edge.Id + ")";
                    }

                    if (offset < 0)
                    {
                        return "Offset should be greater or equal to 0 for edge (" + edge.Id + ")";
                    }

                    if (offset >= modulo)
                    {
                        return "Offset should be less than modulo for edge (" + edge.Id + ")";
                    }

                    return string.Empty;
                // This restriction type carries no numeric parameters, so once the condition is
                // known there is nothing else to validate.
                case EdgeRestrictionType.PreventDataLoss:
                    return string.Empty;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
