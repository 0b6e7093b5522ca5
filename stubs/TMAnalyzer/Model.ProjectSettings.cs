// Stand-in for the analyzer (TMAnalyzer), the host program that loads the importers:
// only the members that the parts call. The real analyzer is not in this repository.
namespace TMAnalyzer.Model.ProjectSettings;

/// <summary>A project as read from its project.json.</summary>
public sealed class Project
{
    public string FilePath { get; init; } = "";
    public string Name { get; init; } = "";
    public double HyperperiodSeconds { get; init; }
    public string PoliciesPath { get; init; } = "";
}
