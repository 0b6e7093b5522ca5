// Stand-in for the analyzer (TMAnalyzer), the host program that loads the importers:
// only the members that the parts call. The real analyzer is not in this repository.
using TMAnalyzer.Model.Measurements;

namespace TMAnalyzer.Core.Importers;

public interface IMeasurementImporter
{
    string Name { get; }
    IReadOnlyCollection<string> SupportedExtensions { get; }
    bool CanImport(ImportRequest request);
    ImportResult Import(ImportRequest request, IProgress<ImportProgressInfo>? progress, CancellationToken cancellationToken);
}

public sealed class ImportRequest
{
    public IReadOnlyList<string> InputFiles { get; init; } = [];
    public string? TaskMapPath { get; init; }
    public IReadOnlyDictionary<string, string> Options { get; init; } = new Dictionary<string, string>();
    public string WorkingDirectory { get; init; } = "";
}

public sealed class ImportResult
{
    public IReadOnlyList<string> BinFiles { get; init; } = [];
    public BinReaderType ReaderType { get; init; }
    public string? ProjectFile { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

public sealed record ImportProgressInfo(double Percent, string Message);

public enum ImporterUiFramework
{
    Avalonia
}

/// <summary>An importer with its own windows; the analyzer checks its licence project, then calls RunAsync.</summary>
public interface IImporterUi
{
    string Title { get; }
    string Glyph { get; }
    ImporterUiFramework Framework { get; }
    string RequiredLicenseProject { get; }
    Task<string?> RunAsync(IImporterHost host, CancellationToken cancellationToken);
}

/// <summary>What the analyzer hands an importer UI: its main window and its busy indicator.</summary>
public interface IImporterHost
{
    object OwnerWindow { get; }
    string PoliciesPath { get; }
    void SetBusy(string? message = null, float? progress = null);
}
