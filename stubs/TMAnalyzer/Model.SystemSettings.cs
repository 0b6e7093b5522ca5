// Stand-in for the analyzer (TMAnalyzer), the host program that loads these parts:
// only the members that the parts call. The real analyzer is not in this repository.
using TMAnalyzer.Model.SystemSettings.Bus;

namespace TMAnalyzer.Model.SystemSettings;

public sealed class SystemSettings
{
    public Dictionary<string, string> EventChainReplacements { get; } = [];
    public List<OsTask> Tasks { get; } = [];
    public List<OsRunnable> Runnables { get; } = [];
    public List<Processor> Processors { get; } = [];
    public List<AbstractProtocolDataUnit> TimedPdus { get; } = [];
    public List<DataBus> DataBuses { get; } = [];
    public List<CheckPoint> CheckPoints { get; } = [];
}

public sealed class OsTask
{
    public string Name { get; init; } = "";
    public int Core { get; init; }
    public List<OsTaskRunnable> Runnables { get; } = [];
}

/// <summary>One runnable called by a task.</summary>
public sealed class OsTaskRunnable
{
    public required OsRunnable ChildRunnable { get; init; }
}

public sealed class OsRunnable
{
    public string Name { get; init; } = "";
    public int Id { get; init; }
}

public sealed class Processor
{
    public string Name { get; init; } = "";
    public List<int> Cores { get; } = [];
}

public sealed class CheckPoint
{
    public string Name { get; init; } = "";
}
