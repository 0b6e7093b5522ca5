/*
 * Tests the importer that takes extracted EVTB core files directly. It accepts a list holding EVTB
 * files among other files and in any order, and it needs the task map to exist. It windows the
 * trace whole, or within range_start..range_end given in ticks.
 */
using TMAnalyzer.Core.Importers;

namespace TMAnalyzer.Importers.Hcp4.Tests;

public class Hcp4SimpleImporterTests
{
    [Fact]
    public async Task Imports_extracted_core_files_whole_or_in_a_tick_range()
    {
        using var dir = new TempDir();
        Mdf3Writer.Recording(dir.File("rec.mdf"), [0, 1]);
        Mdf3Writer.TaskMap(dir.File("tasks.csv"));
        File.WriteAllText(dir.File("other.bin"), "not EVTB");
        MdfExtractResult extracted = await MdfExtractor.RunAsync(new MdfExtractorOptions
        {
            MdfPath = dir.File("rec.mdf"), TaskMapCsv = dir.File("tasks.csv"), OutputDirectory = dir.Path,
        }, null, null, default);
        var importer = new Hcp4SimpleImporter();
        ImportRequest Request(string? taskMap, params (string, string)[] options) => new()
        {
            InputFiles = [dir.File("other.bin"), .. extracted.Files.Reverse()],
            TaskMapPath = taskMap,
            Options = options.ToDictionary(o => o.Item1, o => o.Item2),
            WorkingDirectory = dir.File("import"),
        };

        Assert.True(importer.CanImport(Request(null)));
        // A list with no EVTB file in it is not accepted.
        Assert.False(importer.CanImport(new ImportRequest { InputFiles = [dir.File("other.bin"), dir.File("tasks.csv")] }));
        Assert.Throws<FileNotFoundException>(() => importer.Import(Request(dir.File("missing.csv")), null, default));

        ImportResult whole = importer.Import(Request(dir.File("tasks.csv")), null, default);
        Assert.Equal(4, whole.BinFiles.Count);   // T4 (20 ms, the hyperperiod) starts five times
        Assert.Equal(20, Evtb.ReadWindow(whole.BinFiles[0]).HyperperiodMs);
        // T1 (5 ms) fits four times in one 20 ms window.
        Assert.Equal(4, Evtb.ReadWindow(whole.BinFiles[0]).Jobs[1].Count);

        ImportResult range = importer.Import(Request(dir.File("tasks.csv"), ("range_start", "0"), ("range_end", "4100000")), null, default);
        // Ending at 4_100_000 ticks (41 ms) keeps three T4 starts, which bound two windows.
        Assert.Equal(2, range.BinFiles.Count);
    }
}
