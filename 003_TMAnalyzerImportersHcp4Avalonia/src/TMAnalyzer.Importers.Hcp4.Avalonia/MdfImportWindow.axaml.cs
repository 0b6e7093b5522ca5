/*
 * Collects one or more MDF recordings, each paired with a task map, an optional core list and
 * exclude text. It validates them all, then runs MdfExtractor on each in turn. Rows live in
 * MdfImportViewModel, which is the DataContext, and each row's buttons find their row through the
 * sender's DataContext. Output goes to the chosen folder, or to a per-recording subfolder when
 * more than one row is listed, and each run's progress is scaled into one overall percentage. On
 * success Extracted is filled and the window closes with true, while Cancel or closing the window
 * cancels the shared token source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TMAnalyzer.Core.Importers;
namespace TMAnalyzer.Importers.Hcp4.Avalonia;
public partial class MdfImportWindow : Window
{
    private static readonly FilePickerFileType MdfFilter = new("MDF recordings (*.mdf;*.mf4;*.dat)")
    {
        Patterns = ["*.mdf", "*.mf4", "*.dat"]
    };

    private static readonly FilePickerFileType TaskMapFilter = new("Task map (*.csv;system.txt)")
    {
        Patterns = ["*.csv", "system.txt"]
    };

    private static readonly FilePickerFileType AllFilter = new("All Files") { Patterns = ["*.*"] };

    private readonly MdfImportViewModel _vm = new();
    /// <summary>
    /// Loaded once per window; its TaskMapPath seeds new rows and is overwritten with the first
    /// row's map when extraction starts.
    /// </summary>
    private readonly MdfImportSettings _settings = MdfImportSettings.Load();
    /// <summary>
    /// Stays null until extraction starts, which is why Cancel and Closing use the null-conditional
    /// call.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>Folder all recordings were extracted to. Valid when the window closed with extraction results.</summary>
    public string OutputDirectory => _vm.OutputDirectory;

    /// <summary>Result of a successful extraction, one entry per recording (empty on cancel).</summary>
    public IReadOnlyList<ExtractedRecording> Extracted { get; private set; } = Array.Empty<ExtractedRecording>();

    public MdfImportWindow()
    {
        InitializeComponent(true);
        DataContext = _vm;

        // start with one row, pre-filled with the last task map used
        _vm.AddRecording(_settings.TaskMapPath);

        // Reacts to two view-model properties: it toggles the "error" style class on the status
        // label, and moves the log caret to the end so the newest appended line stays in view.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MdfImportViewModel.StatusIsError))
                StatusLabel.Classes.Set("error", _vm.StatusIsError);
            else if (e.PropertyName == nameof(MdfImportViewModel.LogText))
                LogBox.CaretIndex = LogBox.Text?.Length ?? 0;
        };
        // Closing the window by any means cancels a running extraction, which then surfaces as
        // OperationCanceledException in the extract loop.
        Closing += (_, _) => _cts?.Cancel();
    }

    private void OnAddRecordingClicked(object? sender, RoutedEventArgs e)
    {
        // default a new row's task map to the one in the last row (common case: same rig)
        var taskMap = _vm.Recordings.Count > 0 ? _vm.Recordings[^1].TaskMapPath : _settings.TaskMapPath;
        _vm.AddRecording(taskMap);
    }

    private void OnRemoveRecordingClicked(object? sender, RoutedEventArgs e)
    {
        // The remove button's DataContext is the row it belongs to, so the row is found without an
        // index.
        if (sender is Control { DataContext: MdfRecordingRow row })
            _vm.RemoveRecording(row);
    }

    /// <summary>
    /// Yields null when the sender is not a Control or its DataContext is not a row, and the browse
    /// handlers then do nothing.
    /// </summary>
    private static MdfRecordingRow? RowOf(object? sender) => (sender as Control)?.DataContext as MdfRecordingRow;

    private async void OnBrowseMdfClicked(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select MDF recording",
            AllowMultiple = false,
            FileTypeFilter = [MdfFilter, AllFilter]
        });
        // An empty result means the picker was dismissed, and the row's path is left unchanged.
        if (files.Count > 0)
            row.MdfPath = files[0].Path.LocalPath;
    }

    private async void OnBrowseTaskMapClicked(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select task-name/id map",
            AllowMultiple = false,
            FileTypeFilter = [TaskMapFilter, AllFilter]
        });
        if (files.Count > 0)
            row.TaskMapPath = files[0].Path.LocalPath;
    }

    private async void OnBrowseOutDirClicked(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Output folder for extracted files",
            AllowMultiple = false
        });
        if (folders.Count > 0)
            _vm.OutputDirectory = folders[0].Path.LocalPath;
    }

    private async void OnExtractClicked(object? sender, RoutedEventArgs e)
    {
        // Takes a snapshot so that indexes stay aligned with the cores and folderNames lists built
        // from it.
        var rows = _vm.Recordings.ToList();
        var cores = new List<int[]>();
        foreach (var row in rows)
        {
            // Validation stops at the first bad row and shows an error status before anything is
            // written.
            if (!File.Exists(row.MdfPath))
            {
                _vm.SetStatus($"{row.Title}: select an MDF recording.", true);
                return;
            }
            if (!File.Exists(row.TaskMapPath))
            {
                _vm.SetStatus($"{row.Title}: select a task map (CSV or system.txt).", true);
                return;
            }
            try
            {
                // For example, "0  1" gives [0, 1], while a blank field gives an empty array,
                // which is later passed to the extractor as null.
                cores.Add(row.Cores.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray());
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                _vm.SetStatus($"{row.Title}: cores must be space-separated numbers, e.g. \"0 1\".", true);
                return;
            }
        }
        if (string.IsNullOrWhiteSpace(_vm.OutputDirectory))
        {
            _vm.SetStatus("Select an output folder.", true);
            return;
        }

        // Full paths are compared ignoring case, so the same file entered as "A.MDF" and ".\a.mdf"
        // is caught as a duplicate.
        var duplicate = rows.Select(r => Path.GetFullPath(r.MdfPath))
            .GroupBy(p => p, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            _vm.SetStatus($"{Path.GetFileName(duplicate.Key)} is listed twice.", true);
            return;
        }

        // each recording gets its own subfolder (named after the MDF) so overlapping core
        // numbers don't overwrite each other; a name clash gets a numbered suffix (_2, _3, ...)
        var folderNames = new List<string>();
        foreach (var row in rows)
        {
            var baseName = Path.GetFileNameWithoutExtension(row.MdfPath);
            var name = baseName;
            // Three different files all named run.mdf in separate folders yield the subfolders
            // run, run_2 and run_3.
            for (var n = 2; folderNames.Contains(name, StringComparer.OrdinalIgnoreCase); n++)
                name = $"{baseName}_{n}";
            folderNames.Add(name);
        }

        _vm.IsBusy = true;
        _vm.SetStatus("Extracting…");

        var recordings = new List<ExtractedRecording>();
        try
        {
            // Saved before extraction, so the task map is remembered even if extraction later
            // fails.
            _settings.TaskMapPath = rows[0].TaskMapPath;
            _settings.Save();

            _cts = new CancellationTokenSource();
            for (var i = 0; i < rows.Count; i++)
            {
                // The loop variable is copied because the progress callback can run after i has
                // moved on.
                var index = i;
                var count = rows.Count;
                var row = rows[index];
                row.Status = "extracting…";

                var progress = new Progress<ImportProgressInfo>(p =>
                {
                    // With 4 recordings, the second one (index 1) at 50% gives (1 + 0.5) / 4 * 100
                    // = 37.5%.
                    _vm.ProgressPercent = Math.Clamp((index + p.Percent / 100d) / count * 100d, 0d, 100d);
                    _vm.SetStatus(count > 1 ? $"{row.Title}: {p.Message}" : p.Message);
                });

                // A single recording writes straight into the output folder, while several use
                // their own subfolder; a blank Exclude and an empty core list are passed as null.
                var options = new MdfExtractorOptions
                {
                    MdfPath = row.MdfPath,
                    TaskMapCsv = row.TaskMapPath,
                    OutputDirectory = count > 1
                        ? Path.Combine(_vm.OutputDirectory, folderNames[index])
                        : _vm.OutputDirectory,
                    Exclude = string.IsNullOrWhiteSpace(row.Exclude) ? null : row.Exclude,
                    Cores = cores[index].Length == 0 ? null : cores[index]
                };
                if (count > 1)
                    _vm.AppendLog($"=== {row.Title}: {Path.GetFileName(row.MdfPath)}");

                // Each log line is posted to the UI dispatcher so that AppendLog runs on the UI
                // thread.
                var result = await MdfExtractor.RunAsync(options, progress,
                    line => global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _vm.AppendLog(line)),
                    _cts.Token);

                // A recording with no output files aborts the whole batch through the general
                // catch below.
                if (result.Files.Count == 0)
                    throw new InvalidOperationException($"{row.Title}: no core produced any events.");

                row.Status = "cores " + string.Join(", ", result.Cores);
                recordings.Add(new ExtractedRecording(folderNames[index], row.MdfPath, row.TaskMapPath, result));
            }
            // Extracted is set only after every row succeeds; on failure or cancel it stays empty.
            Extracted = recordings;
            Close(true);
        }
        catch (OperationCanceledException)
        {
            _vm.SetStatus("Cancelled.");
        }
        catch (Exception ex)
        {
            _vm.SetStatus("Extraction failed.", isError: true);
            _vm.AppendLog(ex.Message);
            // Only the row in progress still has the "extracting…" status; rows that finished
            // earlier keep their cores summary.
            foreach (var row in rows.Where(r => r.Status == "extracting…"))
                row.Status = "failed";
        }
        finally
        {
            // Re-enables the UI after success, cancellation or failure alike.
            _vm.IsBusy = false;
        }
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        // Stops any running extraction before closing with false, so Extracted remains empty.
        _cts?.Cancel();
        Close(false);
    }
}
