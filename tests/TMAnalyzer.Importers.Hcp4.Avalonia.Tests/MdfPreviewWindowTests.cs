/*
 * Tests the preview dialog over recordings extracted in place by MdfExtractor. One helper writes
 * an MDF per core set, extracts it, and wraps the EVTB cores and the task map in an Hcp4Recording.
 * Another helper computes the overlap as the latest shifted start and the earliest shifted end.
 * The tests check the statistics rows, a whole-trace export, and how the selected range follows
 * the overlap as offsets change, until the user draws a range of their own.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Importers.Hcp4.Tests;

namespace TMAnalyzer.Importers.Hcp4.Avalonia.Tests;

public class MdfPreviewWindowTests
{
    /// <summary>Extracts a written recording of each core set, as the extraction window does.</summary>
    private static async Task<List<Hcp4Recording>> Recordings(TempDir dir, params int[][] cores)
    {
        Mdf3Writer.TaskMap(dir.File("tasks.csv"));
        List<Hcp4Recording> recordings = [];
        foreach (int[] set in cores)
        {
            // The name joins the core numbers, so [0, 1] gives rec01 and [1] gives rec1.
            string name = "rec" + string.Join("", set);
            Mdf3Writer.Recording(dir.File(name + ".mdf"), set);
            MdfExtractResult result = await MdfExtractor.RunAsync(new MdfExtractorOptions
            {
                MdfPath = dir.File(name + ".mdf"), TaskMapCsv = dir.File("tasks.csv"), OutputDirectory = dir.File(name),
            }, null, null, default);
            recordings.Add(new Hcp4Recording(name, [.. result.Files.Select(EvtbFile.Read)], TaskMap.Load(dir.File("tasks.csv"))));
        }
        return recordings;
    }

    private static (long, long) Overlap(List<Hcp4Recording> recordings) =>
        (recordings.Max(r => r.Start + r.OffsetTicks), recordings.Min(r => r.End + r.OffsetTicks));

    [AvaloniaFact]
    public async Task Fills_the_statistics_and_exports_the_whole_trace()
    {
        using var dir = new TempDir();
        List<Hcp4Recording> recordings = await Recordings(dir, [0, 1]);
        var owner = new Window();
        owner.Show();
        var window = new MdfPreviewWindow(recordings, dir.File("out"));
        Task<ImportResult?> closed = window.ShowDialog<ImportResult?>(owner);
        var vm = (MdfPreviewViewModel)window.DataContext!;

        // One recording of cores 0 and 1 holds all four written tasks.
        Assert.Equal([1, 2, 3, 4], vm.Stats.Select(s => s.Id));
        Assert.Equal("PERIODIC", vm.Stats[0].Class);
        Assert.StartsWith("Selection: full trace", vm.RangeText);

        Ui.Click(window, "Export selection…");
        ImportResult result = (await closed)!;
        // T4's 20 ms period is the hyperperiod, and its five starts in 100 ms bound four windows.
        Assert.Equal(4, result.BinFiles.Count);
        Assert.All(result.BinFiles.Append(result.ProjectFile!), f => Assert.True(File.Exists(f)));
        // An export of the full trace reports no range.
        Assert.Null(window.ExportedRange);
    }

    [AvaloniaFact]
    public async Task Selects_the_overlap_of_two_recordings_until_the_user_draws_one_and_auto_aligns_offsets()
    {
        using var dir = new TempDir();
        List<Hcp4Recording> recordings = await Recordings(dir, [0], [1]);
        var owner = new Window();
        owner.Show();
        var window = new MdfPreviewWindow(recordings, dir.File("out"));
        _ = window.ShowDialog<ImportResult?>(owner);
        var vm = (MdfPreviewViewModel)window.DataContext!;
        var preview = window.FindControl<EventTraceCanvas>("Preview")!;

        Assert.Equal(Overlap(recordings), preview.SelectedRange);
        Assert.EndsWith("= overlap of all recordings", vm.RangeText);
        Assert.Equal("Reference: rec1", vm.AlignmentText);   // rec1 holds the 20 ms hyperperiod task

        Ui.Click(window, "Auto-align");
        MessageWindow message = await Ui.WaitFor<MessageWindow>(window);
        Ui.Click(message, "OK");
        // Extracted timestamps count from the first event, T1 at 50.2 ms, so rec0's T2 at 51.5 ms
        // sits at 130_000 ticks. T4 opens rec1 at 0, so shifting rec0 by -130_000 lines T2 up with
        // T4.
        Assert.Equal(-130_000, recordings[0].OffsetTicks);   // T2 (10 ms) moved into phase with T4
        // At 100_000 ticks per ms, -130_000 ticks shows as -1.3 ms.
        Assert.Equal(-1.3m, vm.Recordings[0].OffsetMs);

        vm.Recordings[1].OffsetMs = 0.5m;   // the selection follows the overlap
        Assert.Equal(50_000, recordings[1].OffsetTicks);
        // rec1's start moves to 50_000, now the latest start, while the selection's end stays at
        // the overlap's earliest end.
        Assert.Equal((50_000, Overlap(recordings).Item2), preview.SelectedRange);

        // SetRange stands for a range drawn by the user; after it, offset changes no longer
        // replace the selection.
        preview.SetRange((1_000_000, 2_000_000));   // as drawn by the user: it stays
        vm.Recordings[1].OffsetMs = 1m;
        Assert.Equal((1_000_000, 2_000_000), preview.SelectedRange);
        Assert.DoesNotContain("overlap", vm.RangeText);
        window.Close();
    }
}
