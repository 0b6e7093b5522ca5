using TMAnalyzer.Core.Importers;

namespace TMAnalyzer.Importers.Hcp4;

/// <summary>
/// Options for extracting per-core <c>core{N}_events.bin</c> files from an MDF file.
/// </summary>
public sealed class MdfExtractorOptions
{
    public required string MdfPath { get; init; }
    public required string TaskMapCsv { get; init; }
    public required string OutputDirectory { get; init; }
    /// <summary>Raw <c>--exclude</c> value: <c>""</c>/<c>none</c> for no filter, otherwise a comma-separated task list.</summary>
    public string? Exclude { get; init; }
    /// <summary>Core subset; <see langword="null"/> for all cores (<c>--cores</c>).</summary>
    public IReadOnlyList<int>? Cores { get; init; }
    public long? Cutoff { get; init; }
}

public sealed class MdfExtractResult
{
    /// <summary>
    /// These default to empty collections rather than null.
    /// </summary>
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
    public IReadOnlyList<int> Cores { get; init; } = Array.Empty<int>();
}

public static class MdfExtractor
{
    /// <summary>
    /// The synchronous extractor runs on the thread pool. The token cancels the task if it fires
    /// before the task starts, and it is also passed to the extractor for cooperative cancellation.
    /// </summary>
    public static Task<MdfExtractResult> RunAsync(
        MdfExtractorOptions options,
        IProgress<ImportProgressInfo>? progress,
        Action<string>? onOutput,
        CancellationToken cancellationToken) =>
        Task.Run(() => EventBufferExtractor.Run(options, progress, onOutput, cancellationToken), cancellationToken);
}
