// Stand-in for the analyzer (TMAnalyzer), the host program that loads these parts:
// only the members that the parts call. The real analyzer is not in this repository.
using TMAnalyzer.Model.SystemSettings;
using TMAnalyzer.Model.SystemSettings.Bus;
using TMAnalyzer.Model.Trace;

namespace TMAnalyzer.Model.EventChain;

public enum LatencyConstraintType
{
    none,
    age,
    reaction
}

public enum RestrictionAction
{
    Stop,
    Warning,
    Ignore
}

public enum TimeDifferenceRestrictionType
{
    MaxDistance,
    MaxAge,
    MaxExecutionTime
}

public enum RestrictionRelation
{
    none,
    less,
    lessOrEqual,
    equal,
    greaterOrEqual,
    greater
}

public abstract record EventModel(string Name, EventType_Event Event);

public sealed record UnknownEventModel(string Name, EventType_Event Event) : EventModel(Name, Event);

public sealed record TaskEventModel(OsTask Task, EventType_Event Event) : EventModel(Task.Name, Event);

public sealed record RunnableEventModel(OsRunnable Runnable, EventType_Event Event, OsTask Task)
    : EventModel(Runnable.Name, Event);

public sealed record PduEventModel(AbstractProtocolDataUnit Pdu, EventType_Event Event) : EventModel(Pdu.Name, Event);

public sealed record SignalEventModel(string Name, int BusId, EventType_Event Event) : EventModel(Name, Event);

public sealed record CheckpointEventModel(CheckPoint Checkpoint)
    : EventModel(Checkpoint.Name, EventType_Event.NotSpecified);

public sealed record ConnectionModel(int Source, int Target, List<string> Signals,
    LatencyConstraintType LatencyType, string Requirement, string Description);

public abstract record RestrictionModel(RestrictionAction Action, string Requirement, string Description);

public sealed record TimeDifferenceRestrictionModel(int Source, int Target, double Time, RestrictionRelation Relation,
    RestrictionAction Action, TimeDifferenceRestrictionType Type, string Requirement, string Description)
    : RestrictionModel(Action, Requirement, Description);

public sealed record ActivationRestrictionModel(int Node, int Modulo, int Offset, RestrictionRelation Relation,
    RestrictionAction Action, string Requirement, string Description)
    : RestrictionModel(Action, Requirement, Description);

public sealed record PreventDataLossRestrictionModel(int Source, int Target, RestrictionAction Action,
    string Requirement, string Description)
    : RestrictionModel(Action, Requirement, Description);

/// <summary>An event chain: its events (by node index), the connections and the restrictions between them.</summary>
public sealed class EventChainModel
{
    public string Name { get; set; } = "";
    public int AppearancesPerHyperperiod { get; set; }
    public bool IsTechnicalChain { get; set; }
    public bool IsShownInPdf { get; set; }
    public bool IsSingle { get; set; }
    public double MaxDuration { get; set; }
    public List<EventModel?> Events { get; } = [];
    public List<ConnectionModel> Connections { get; } = [];
    public List<RestrictionModel> Restrictions { get; } = [];

    public void AddRange(IEnumerable<EventModel?> events) => Events.AddRange(events);

    public void Add(int source, int target, List<string> signals, LatencyConstraintType latencyType,
        string requirement, string description) =>
        Connections.Add(new ConnectionModel(source, target, signals, latencyType, requirement, description));

    public void Add(RestrictionModel restriction) => Restrictions.Add(restriction);
}
