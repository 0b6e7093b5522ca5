/*
 * Imports EVTB core event files: it requires a task map, keeps only .bin inputs whose header
 * passes the magic check, reads them in numeric core order, and hands the cores, task map and an
 * optional tick range to the pipeline that builds the result.
 */
using System.Text.RegularExpressions;
using TMAnalyzer.Core.Importers;

namespace TMAnalyzer.Importers.Hcp4;

/// <summary>
/// The HCP4 importer: reads the <c>core*_events.bin</c> files
/// <see cref="MdfExtractor"/> extracted and reconstructs task-execution
/// segments through <see cref="Hcp4Pipeline.Run"/>.
/// </summary>
public sealed class Hcp4SimpleImporter : IMeasurementImporter
{
    public string Name => "HCP4 (EVTB → Simple)";

    public IReadOnlyCollection<string> SupportedExtensions => [".bin"];

    public bool CanImport(ImportRequest request) =>
        request.InputFiles.Any(f =>
            f.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) && EvtbFile.HasMagic(f));

    public ImportResult Import(ImportRequest request, IProgress<ImportProgressInfo>? progress, CancellationToken cancellationToken)
    {
        // The task map is checked before any core file is read, so a missing map fails fast
        // without parsing the binaries.
        if (request.TaskMapPath is null || !File.Exists(request.TaskMapPath))
            throw new FileNotFoundException("A task map (--csv or system.txt) is required.", request.TaskMapPath);

        var taskInfo = TaskMap.Load(request.TaskMapPath);
        var binFiles = request.InputFiles
            .Where(f => f.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) && EvtbFile.HasMagic(f))
            .OrderBy(CoreNumber)
            .ToList();
        if (binFiles.Count == 0)
            throw new InvalidOperationException("No EVTB core*_events.bin files found.");

        progress?.Report(new ImportProgressInfo(0, "Reading EVTB core files"));
        var cores = binFiles.Select(EvtbFile.Read).ToList();

        (long Start, long End)? range = null;
        // The range applies only when both options are present; one alone is ignored, and a
        // non-numeric value makes long.Parse throw.
        if (request.Options.TryGetValue("range_start", out var rs) && request.Options.TryGetValue("range_end", out var re))
            range = (long.Parse(rs, System.Globalization.CultureInfo.InvariantCulture),
                     long.Parse(re, System.Globalization.CultureInfo.InvariantCulture));

        return Hcp4Pipeline.Run(cores, taskInfo, request.WorkingDirectory, range, progress, cancellationToken);
    }

    /// <summary>Orders <c>core3_events.bin</c> before <c>core10_events.bin</c> — a plain string sort would not.</summary>
    private static int CoreNumber(string path)
    {
        var m = Regex.Match(Path.GetFileName(path), @"\d+");
        // Uses the first run of digits in the file name, so core3_events.bin gives 3; names with
        // no digits get int.MaxValue and sort last.
        return m.Success ? int.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture) : int.MaxValue;
    }
}
