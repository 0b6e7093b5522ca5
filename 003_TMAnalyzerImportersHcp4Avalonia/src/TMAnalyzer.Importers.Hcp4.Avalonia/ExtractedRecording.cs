namespace TMAnalyzer.Importers.Hcp4.Avalonia;

/// <summary>
/// A single recording with its MDF output path, its task-map path and the extraction result.
/// </summary>
public sealed record ExtractedRecording(
    string Label,
    string MdfPath,
    string TaskMapPath,
    MdfExtractResult Result);
