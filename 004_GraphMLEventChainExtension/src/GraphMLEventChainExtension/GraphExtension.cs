/*
 * Extension methods on a GraphML Graph that store event-chain metadata as named graph data entries
 * and run structural queries over its edges. Getters read entries through Get and fall back to a
 * default when an entry is missing. Structural queries consider only Connection edges, so
 * Restriction edges never count toward degrees, chain shape or cycles. Validate gathers error
 * strings from nodes, edges and the cycle check. ConvertToEventChainModel adds events in node
 * order first, then turns each edge into a connection or a restriction that refers to those events
 * by node index.
 */
using graphml;
using System.Globalization;
using TMAnalyzer.Model.EventChain;
using TMAnalyzer.Model.SystemSettings;

namespace GraphMLEventChainExtension;

public static partial class GraphExtension
{
    /// <summary>
    /// These strings are the data keys that the getters and setters read and write, and Keys
    /// registers them under the same names.
    /// </summary>
    public static readonly string Name = "graphName";
    public static readonly string Type = "graphType";
    public static readonly string StimulusSyncRelation = "graphStimulusRestrictionRelation";
    public static readonly string ResponseSyncRelation = "graphResponseRestrictionRelation";
    public static readonly string StimulusSyncValue = "graphStimulusRestrictionValue";
    public static readonly string ResponseSyncValue = "graphResponseRestrictionValue";
    public static readonly string StimulusDescription = "graphStimulusDescription";
    public static readonly string StimulusRequirement = "graphStimulusRequirement";
    public static readonly string ResponseDescription = "graphResponseDescription";
    public static readonly string ResponseRequirement = "graphResponseRequirement";

    public static void SetResponseRequirement(this Graph graph, string value) =>
        graph.SetOrAddData(ResponseRequirement, value);
    public static string GetResponseRequirement(this Graph graph) =>
        graph.Get(ResponseRequirement)?.GetString() ?? string.Empty;

    public static void SetResponseDescription(this Graph graph, string value) =>
        graph.SetOrAddData(ResponseDescription, value);
    public static string GetResponseDescription(this Graph graph) =>
        graph.Get(ResponseDescription)?.GetString() ?? string.Empty;

    public static void SetStimulusRequirement(this Graph graph, string value) =>
        graph.SetOrAddData(StimulusRequirement, value);
    public static string GetStimulusRequirement(this Graph graph) =>
        graph.Get(StimulusRequirement)?.GetString() ?? string.Empty;

    public static void SetStimulusDescription(this Graph graph, string value) =>
        graph.SetOrAddData(StimulusDescription, value);
    public static string GetStimulusDescription(this Graph graph) =>
        graph.Get(StimulusDescription)?.GetString() ?? string.Empty;

    /// <summary>
    /// The enum is stored by name and read back by GetStimulusRestrictionRelation.
    /// </summary>
    public static void SetStimulusRestrictionRelation(this Graph graph, RestrictionRelation relation) =>
        graph.SetOrAddData(StimulusSyncRelation, relation.ToString());
    /// <summary>
    /// A missing entry falls back to the text of none, which parses to none. Text that does not
    /// parse also yields none, so this never throws on bad data.
    /// </summary>
    public static RestrictionRelation GetStimulusRestrictionRelation(this Graph graph) =>
        Enum.TryParse(
            graph.Get(StimulusSyncRelation)?.GetString() ?? RestrictionRelation.none.ToString(), out RestrictionRelation relation)
            ? relation
            : RestrictionRelation.none;

    public static void SetResponseRestrictionRelation(this Graph graph, RestrictionRelation relation) =>
        graph.SetOrAddData(ResponseSyncRelation, relation.ToString());
    public static RestrictionRelation GetResponseRestrictionRelation(this Graph graph) =>
        Enum.TryParse(
            graph.Get(ResponseSyncRelation)?.GetString() ?? RestrictionRelation.none.ToString(), out RestrictionRelation relation)
            ? relation
            : RestrictionRelation.none;

    /// <summary>
    /// Invariant culture keeps the decimal point fixed, so 0.5 is written as "0.5" even under a
    /// locale that writes "0,5".
    /// </summary>
    public static void SetStimulusRestrictionValue(this Graph graph, double value) =>
        graph.SetOrAddData(
            StimulusSyncValue,
            value.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// NaN rather than 0 marks a value that was never set, because 0 is a valid restriction value.
    /// </summary>
    public static double GetStimulusRestrictionValue(this Graph graph) =>
        graph.Get(StimulusSyncValue)?.GetDouble() ?? double.NaN;

    public static void SetResponseRestrictionValue(this Graph graph, double value) =>
        graph.SetOrAddData(
            ResponseSyncValue,
            value.ToString(CultureInfo.InvariantCulture));
    public static double GetResponseRestrictionValue(this Graph graph) =>
        graph.Get(ResponseSyncValue)?.GetDouble() ?? double.NaN;

    public static string GetName(this Graph graph) => graph.Get(Name)?.GetString() ?? string.Empty;
    public static void SetName(this Graph graph, string name) => graph.SetOrAddData(Name, name);

    /// <summary>
    /// A missing entry becomes an empty string, TryParse then fails and the result is Logical, the
    /// same as for unrecognised text.
    /// </summary>
    public static GraphType GetGraphType(this Graph graph) =>
        Enum.TryParse(graph.Get(Type)?.GetString() ?? string.Empty, out GraphType type) ? type : GraphType.Logical;

    public static void SetGraphType(this Graph graph, GraphType graphType) =>
        graph.SetOrAddData(Type, graphType.ToString());

    /// <summary>
    /// Checks only per-node degrees: every node needs at most one outgoing and one incoming
    /// connection and at least one connection of either kind. An empty graph returns true and a
    /// lone node returns false. Connectivity and cycles are not tested, so A→B plus C→D, or A→B→A,
    /// also return true.
    /// </summary>
    public static bool IsChain(this Graph graph)
    {
        var nodes = graph.Nodes;
        var connections = graph.Edges.Where(it => it.GetEdgeType() == EdgeType.Connection).ToList();

        if (nodes.Any(node =>
                connections.Count(it => it.Source == node.Id) > 1
                || connections.Count(it => it.Target == node.Id) > 1))
            return false;

        if (nodes.Any(node => connections.All(edge => edge.Source != node.Id)
                              && connections.All(edge => edge.Target != node.Id)))
            return false;

        return true;
    }

    /// <summary>
    /// Depth-first search over node indices. visited persists across start nodes, so each node is
    /// expanded at most once. recStack marks the nodes on the current path. The arrays assume Nodes
    /// is indexed 0 to NodeCount-1.
    /// </summary>
    public static bool HasCycleConnection(this Graph graph)
    {
        var nodes = graph.Nodes;

        var visited = new bool[graph.NodeCount];
        var recStack = new bool[graph.NodeCount];

        for (int i = 0; i < graph.NodeCount; i++)
        {
            if (IsCyclicUtil(graph, i, visited, recStack))
                return true;
        }

        return false;

        // Example A→B→A: start at 0 and mark it, recurse into 1 and mark it, follow the edge back
        // to 0, find recStack[0] set and report a cycle.
        static bool IsCyclicUtil(Graph model, int i, bool[] visited, bool[] recStack)
        {
            // The path check must come before the visited check, because nodes on the current path
            // are also visited and would otherwise return false and hide the back edge.
            if (recStack[i])
                return true;

            if (visited[i])
                return false;

            visited[i] = true;
            recStack[i] = true;

            // Targets that are not nodes of the graph are skipped before their index is looked up.
            foreach (var next in model.Edges.Where(it => it.Source == model.Nodes[i].Id && it.GetEdgeType() == EdgeType.Connection)
                         .Select(it => it.Target).Where(model.ContainsNode).Select(model.IndexOfNodeWithId))
            {
                if (IsCyclicUtil(model, next, visited, recStack))
                    return true;
            }

            // Clearing the mark on the way out ensures that a node reached again by another branch
            // (a diamond A→B, A→C, B→D, C→D) is not taken for a cycle.
            recStack[i] = false;

            return false;
        }
    }

    public static int OutConnectionDegree(this Graph graph, Node node) => graph.Edges.Where(it => it.GetEdgeType() == EdgeType.Connection).Count(it => it.Source == node.Id);
    public static int InConnectionDegree(this Graph graph, Node node) => graph.Edges.Where(it => it.GetEdgeType() == EdgeType.Connection).Count(it => it.Target == node.Id);
    /// <summary>
    /// A node with no connections at all has both degrees 0, so it appears in both GetLastNodes and
    /// GetFirstNodes.
    /// </summary>
    public static IEnumerable<Node> GetLastNodes(this Graph graph) => graph.Nodes.Where(it => graph.OutConnectionDegree(it) == 0);
    public static IEnumerable<Node> GetFirstNodes(this Graph graph) => graph.Nodes.Where(it => graph.InConnectionDegree(it) == 0);

    /// <summary>
    /// Edge ids are mapped back to nodes, and ids with no matching node are dropped.
    /// SingleOrDefault throws if two nodes share an id, and parallel edges yield the same node more
    /// than once.
    /// </summary>
    public static IEnumerable<Node> GetConnectionPredecessors(this Graph graph, Node node) =>
        graph.Edges.Where(it => it.GetEdgeType() == EdgeType.Connection && it.Target == node.Id).Select(it => it.Source)
            .Select(it => graph.Nodes.SingleOrDefault(it2 => it2.Id == it)).Where(it => it != null)!;
    public static IEnumerable<Node> GetConnectionSuccessors(this Graph graph, Node node) =>
        graph.Edges.Where(it => it.GetEdgeType() == EdgeType.Connection && it.Source == node.Id).Select(it => it.Target)
            .Select(it => graph.Nodes.SingleOrDefault(it2 => it2.Id == it)).Where(it => it != null)!;

    /// <summary>
    /// Every validator returns a string. Blank results mean no error and are removed at the end, so
    /// only real messages reach the caller.
    /// </summary>
    public static List<string> Validate(this Graph graph, SystemSettings settings, IEnumerable<GraphML> graphMLs)
    {
        // The GraphML sequence is materialised once so that each node's validation reuses the same
        // list rather than enumerating the source again.
        var graphml = graphMLs.ToList();

        var errors = graph.Nodes.Select(it => it.Validate(settings, graphml)).ToList();

        foreach (var edge in graph.Edges)
        {
            // A count other than 1 covers both a missing endpoint and an id shared by several
            // nodes, so each edge end gets at most one message.
            if (graph.Nodes.Count(it => it.Id == edge.Source) != 1)
                errors.Add($"Can't find unique node matching id {edge.Source} for edge ({edge.Id})");
            if (graph.Nodes.Count(it => it.Id == edge.Target) != 1)
                errors.Add($"Can't find unique node matching id {edge.Target} for edge ({edge.Id})");
            errors.Add(edge.Validate());
        }

        if (graph.HasCycleConnection())
            errors.Add("Graph has cycles. please specify non cyclic graph.");

        return errors.Where(it => !string.IsNullOrWhiteSpace(it)).ToList();
    }

    /// <summary>
    /// Summary fields start at fixed defaults: a count and duration of 0, shown in the PDF, and not
    /// single. Only the name and the technical flag come from graph data.
    /// </summary>
    public static EventChainModel ConvertToEventChainModel(this Graph graph, SystemSettings settings)
    {
        var model = new EventChainModel
        {
            Name = graph.GetName(),
            AppearancesPerHyperperiod = 0,
            IsTechnicalChain = graph.GetGraphType() == GraphType.Technical,
            IsShownInPdf = true,
            IsSingle = false,
            MaxDuration = 0
        };
        // Events are added in Nodes order, so event i matches the node index that
        // IndexOfNodeWithId returns for the edges below.
        model.AddRange(graph.Nodes.Select(it => it.ConvertToEventModel(settings)));
        foreach (var edge in graph.Edges)
        {
            var source = graph.IndexOfNodeWithId(edge.Source);
            var target = graph.IndexOfNodeWithId(edge.Target);
            switch (edge.GetEdgeType())
            {
                case EdgeType.Connection:
                    var signals = edge.GetSignals();
                    var type = edge.GetLatencyConstraintType();
                    // Types other than age or reaction keep the model enum's default value.
                    var latencyType = default(TMAnalyzer.Model.EventChain.LatencyConstraintType);
                    if (type == GraphMLEventChainExtension.LatencyConstraintType.age)
                    {
                        latencyType = TMAnalyzer.Model.EventChain.LatencyConstraintType.age;
                    } else if (type == GraphMLEventChainExtension.LatencyConstraintType.reaction)
                    {
                        latencyType = TMAnalyzer.Model.EventChain.LatencyConstraintType.reaction;
                    }

                    var requirement = edge.GetRequirement();
                    var description = edge.GetDescription();
                    model.Add(source, target, signals, latencyType, requirement, description);
                    break;
                case EdgeType.Restriction:
                    // Stop is the fallback action for every condition other than Warning and
                    // Ignore.
                    RestrictionAction action = RestrictionAction.Stop;
                    switch (edge.GetEdgeRestrictionCondition())
                    {
                        case EdgeRestrictionCondition.Warning:
                            action = RestrictionAction.Warning;
                            break;
                        case EdgeRestrictionCondition.Ignore:
                            action = RestrictionAction.Ignore;
                            break;
                    }

                    var relation = edge.GetEdgeRestrictionRelation();
                    var descriptionValue = edge.GetDescription();
                    var requirementValue = edge.GetRequirement();

                    switch (edge.GetRestrictionType())
                    {
                        case EdgeRestrictionType.TimeDifference:
                            var timeDiffType = edge.GetEdgeTimeDifferenceRestrictionType();
                            // MaxDistance applies unless the edge names data age or chain
                            // execution time.
                            var restrictionType = TimeDifferenceRestrictionType.MaxDistance;
                            if (timeDiffType == EdgeTimeDifferenceRestrictionType.DataAge)
                            {
                                restrictionType = TimeDifferenceRestrictionType.MaxAge;
                            } else if (timeDiffType == EdgeTimeDifferenceRestrictionType.EventChainExecutionTime)
                            {
                                restrictionType = TimeDifferenceRestrictionType.MaxExecutionTime;
                            }

                            var timeDifferenceRestriction = new TimeDifferenceRestrictionModel(
                                source,
                                target,
                                edge.GetTime(),
                                relation,
                                action,
                                restrictionType,
                                requirementValue,
                                descriptionValue);

                            model.Add(timeDifferenceRestriction);
                            break;
                        case EdgeRestrictionType.Activation:
                            // An activation restriction is tied to one event, so only the source
                            // index is used and the edge target is ignored.
                            var activationRestriction = new ActivationRestrictionModel(
                                source,
                                edge.GetModulo(),
                                edge.GetOffset(),
                                relation,
                                action,
                                requirementValue,
                                descriptionValue);
                            model.Add(activationRestriction);
                            break;
                        case EdgeRestrictionType.PreventDataLoss:
                            var preventDataLossRestriction = new PreventDataLossRestrictionModel(
                                source,
                                target,
                                action,
                                requirementValue,
                                descriptionValue);
                            model.Add(preventDataLossRestriction);
                            break;
                        default:
                            // An unknown restriction type aborts the whole conversion rather than
                            // skipping that edge.
                            throw new ArgumentOutOfRangeException();
                    }
                    break;
                default:
                    // The same applies to an unknown edge type.
                    throw new ArgumentOutOfRangeException();
            }
        }

        return model;
    }

    /// <summary>
    /// Matches by direction, so an edge from `to` to `from` is not returned. Only Connection edges
    /// are included, and parallel connections are all returned.
    /// </summary>
    public static IEnumerable<Edge> GetConnections(this Graph graph, Node from, Node to)
        => graph.Edges.Where(it => it.Source == from.Id && it.Target == to.Id
                                   && it.GetEdgeType() == EdgeType.Connection);
}
