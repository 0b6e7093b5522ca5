/*
 * Drives the whole importer dialog flow headlessly. RunAsync opens the import window, and the test
 * fills two recording rows and extracts them. It then checks the preview's statistics, exports,
 * and dismisses the closing message. TestHost stands in for the application: it hands out the
 * owner window and the policies path, and records every SetBusy call so the progress texts can be
 * checked afterwards. RunAsync's task completes only once the message is closed, so it is awaited
 * last.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Importers.Hcp4.Tests;

namespace TMAnalyzer.Importers.Hcp4.Avalonia.Tests;

public class Hcp4ImporterUiTests
{
    private sealed class TestHost(Window owner, string policiesPath) : IImporterHost
    {
        /// <summary>
        /// Each SetBusy call is appended in order; (null, null) entries are the calls that clear
        /// the busy state.
        /// </summary>
        public List<(string? Message, float? Progress)> Busy { get; } = [];
        public object OwnerWindow => owner;
        public string PoliciesPath => policiesPath;
        public void SetBusy(string? message = null, float? progress = null) => Busy.Add((message, progress));
    }

    [AvaloniaFact]
    public async Task Runs_extraction_preview_and_import_of_two_recordings_up_to_the_save_dialog()
    {
        using var dir = new TempDir();
        // Points the per-user configuration directory at the temp dir, so remembered settings such
        // as the last task map stay inside this test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir.Path);
        Mdf3Writer.TaskMap(dir.File("tasks.csv"));
        Mdf3Writer.Recording(dir.File("rec0.mdf"), [0]);
        Mdf3Writer.Recording(dir.File("rec1.mdf"), [1]);
        var owner = new Window();
        owner.Show();
        var host = new TestHost(owner, dir.File("policies.json"));

        // Not awaited yet, because the dialogs it opens must be answered first.
        Task<string?> run = new Hcp4ImporterUi().RunAsync(host, default);

        MdfImportWindow import = await Ui.WaitFor<MdfImportWindow>(owner);
        var vm = (MdfImportViewModel)import.DataContext!;
        // The window starts with one row; adding a second gives one row for rec0 and one for rec1.
        Ui.Click(import, "+ Add recording");
        (vm.Recordings[0].MdfPath, vm.Recordings[0].TaskMapPath) = (dir.File("rec0.mdf"), dir.File("tasks.csv"));
        (vm.Recordings[1].MdfPath, vm.Recordings[1].TaskMapPath) = (dir.File("rec1.mdf"), dir.File("tasks.csv"));
        vm.OutputDirectory = dir.File("out");
        Ui.Click(import, "Extract");

        MdfPreviewWindow preview = await Ui.WaitFor<MdfPreviewWindow>(owner);
        // rec0 records core 0, which runs tasks 1 to 3, and rec1 records core 1 with task 4 only,
        // hence three rec0 rows and one rec1 row.
        Assert.Equal(["rec0", "rec0", "rec0", "rec1"], ((MdfPreviewViewModel)preview.DataContext!).Stats.Select(s => s.Rec));
        Ui.Click(preview, "Export selection…");

        MessageWindow message = await Ui.WaitFor<MessageWindow>(owner);
        Assert.Equal("MDF import", message.Title);
        Ui.Click(message, "OK");
        Assert.Null(await run);

        // Each recording is extracted into its own subfolder of the output directory, while the
        // window files land at its top level.
        Assert.True(File.Exists(Path.Combine(dir.File("out"), "rec1", "core1_events.bin")));
        Assert.True(File.Exists(Path.Combine(dir.File("out"), "data_0.bin")));
        Assert.Contains(("Reading extracted events…", null), host.Busy);
        Assert.Contains(("Importing MDF measurement…", 100f), host.Busy);
        // Both phases clear the busy text; a late progress report may follow the last clearing.
        Assert.Equal(2, host.Busy.Count(b => b == (null, null)));
    }
}
