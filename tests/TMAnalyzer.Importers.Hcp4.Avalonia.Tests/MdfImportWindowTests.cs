/*
 * Tests the extraction dialog's view model through its buttons. Extract checks the rows in turn
 * and reports the first fault in the status line. A valid row is extracted, the dialog closes with
 * true, and the result is left in Extracted. The second test covers row bookkeeping: added rows
 * copy the last task map, removing a row renumbers the titles, and the last row cannot be removed.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TMAnalyzer.Importers.Hcp4.Tests;

namespace TMAnalyzer.Importers.Hcp4.Avalonia.Tests;

public class MdfImportWindowTests
{
    [AvaloniaFact]
    public async Task Checks_the_fields_extracts_a_valid_row_and_remembers_its_task_map()
    {
        using var dir = new TempDir();
        // Keeps the remembered task map, which a fresh window reads back at the end, inside this
        // temp dir.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir.Path);
        Mdf3Writer.Recording(dir.File("rec.mdf"), [0, 1]);
        Mdf3Writer.TaskMap(dir.File("tasks.csv"));
        var owner = new Window();
        owner.Show();
        var window = new MdfImportWindow();
        Task<bool?> closed = window.ShowDialog<bool?>(owner);
        var vm = (MdfImportViewModel)window.DataContext!;
        MdfRecordingRow row = vm.Recordings.Single();

        Ui.Click(window, "Extract");
        Assert.Equal(("Recording 1: select an MDF recording.", true), (vm.StatusText, vm.StatusIsError));

        row.MdfPath = dir.File("rec.mdf");
        row.TaskMapPath = dir.File("tasks.csv");
        // One non-numeric token makes the whole field invalid.
        row.Cores = "0 x";
        Ui.Click(window, "Extract");
        Assert.Equal("Recording 1: cores must be space-separated numbers, e.g. \"0 1\".", vm.StatusText);
        row.Cores = "1 99999999999";   // too large for a core number
        // Clears the status so the next assertion sees a message set by this click rather than the
        // one left from the previous click.
        vm.SetStatus("");
        Ui.Click(window, "Extract");
        Assert.Equal("Recording 1: cores must be space-separated numbers, e.g. \"0 1\".", vm.StatusText);

        row.Cores = "1";
        // The default output directory comes from the MDF name: rec.mdf gives rec_timealyzer
        // beside it.
        Assert.Equal(dir.File("rec_timealyzer"), vm.OutputDirectory);
        Ui.Click(window, "Extract");

        Assert.True(await closed);
        ExtractedRecording extracted = window.Extracted.Single();
        Assert.Equal("rec", extracted.Label);
        Assert.Equal([1], extracted.Result.Cores);
        Assert.True(File.Exists(Path.Combine(dir.File("rec_timealyzer"), "core1_events.bin")));
        // Log lines reach LogText through the UI dispatcher, so queued jobs are run before it is
        // read.
        global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Contains("OsTask_C1_FG1_20ms_Slow", vm.LogText);
        // A new window's first row starts with the task map of the last successful extraction.
        Assert.Equal(dir.File("tasks.csv"), ((MdfImportViewModel)new MdfImportWindow().DataContext!).Recordings[0].TaskMapPath);
    }

    [AvaloniaFact]
    public void Added_rows_take_the_last_task_map_and_rows_are_renumbered_when_one_is_removed()
    {
        var window = new MdfImportWindow();
        window.Show();
        var vm = (MdfImportViewModel)window.DataContext!;
        // Only the first row gets a task map; the added rows must inherit it.
        vm.Recordings[0].TaskMapPath = "a.csv";

        Ui.Click(window, "+ Add recording");
        Ui.Click(window, "+ Add recording");
        Assert.Equal(["Recording 1", "Recording 2", "Recording 3"], vm.Recordings.Select(r => r.Title));
        Assert.Equal("a.csv", vm.Recordings[2].TaskMapPath);

        MdfRecordingRow third = vm.Recordings[2];
        // Index 1 clicks the second row's remove button, taking out Recording 2 so the former
        // third row becomes Recording 2.
        Ui.Click(window, "✕", 1);
        Assert.Equal(["Recording 1", "Recording 2"], vm.Recordings.Select(r => r.Title));
        Assert.Same(third, vm.Recordings[1]);

        Ui.Click(window, "✕", 1);
        Assert.False(vm.CanRemove);
        // Calling the method directly bypasses the disabled button; the single row stays.
        vm.RemoveRecording(vm.Recordings[0]);
        Assert.Single(vm.Recordings);
    }
}
