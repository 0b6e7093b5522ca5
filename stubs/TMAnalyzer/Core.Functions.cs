// Stand-in for the analyzer (TMAnalyzer), the host program that loads the importers:
// only the members that the parts call. The real analyzer is not in this repository.
using System.IO.Compression;
using System.Text.Json;
using TMAnalyzer.Model.Measurements;
using TMAnalyzer.Model.ProjectSettings;

namespace TMAnalyzer.Core.Functions;

public static class ProjectFileService
{
    /// <summary>Reads a project.json; throws when it is not a project (no name or hyperperiod).</summary>
    public static Project LoadFromJson(string projectFile, string policiesPath)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(projectFile));
        JsonElement root = document.RootElement;
        return new Project
        {
            FilePath = projectFile,
            Name = root.GetProperty("name").GetString() ?? "",
            HyperperiodSeconds = root.GetProperty("hyperperiod").GetDouble(),
            PoliciesPath = policiesPath,
        };
    }
}

public static class AmfPackager
{
    /// <summary>Writes the .amf: a zip of the window files and the measurement's project file.</summary>
    public static void Pack(IEnumerable<string> binFiles, string amfPath, Measurement measurement, string policiesPath)
    {
        using ZipArchive archive = ZipFile.Open(amfPath, ZipArchiveMode.Create);
        foreach (string file in binFiles.Append(measurement.Project.FilePath))
            archive.CreateEntryFromFile(file, Path.GetFileName(file));
    }
}
