// Stand-in for the analyzer (TMAnalyzer), the host program that loads the importers:
// only the members that the parts call. The real analyzer is not in this repository.
using TMAnalyzer.Model.ProjectSettings;

namespace TMAnalyzer.Model.Measurements;

public enum BinReaderType
{
    Simple
}

/// <summary>An imported measurement: its project and, per window file, the jobs (start, end ticks) of each task id.</summary>
public sealed class Measurement(Project project)
{
    public Project Project { get; } = project;
    public List<Dictionary<int, List<(long Start, long End)>>> Windows { get; } = [];
}
