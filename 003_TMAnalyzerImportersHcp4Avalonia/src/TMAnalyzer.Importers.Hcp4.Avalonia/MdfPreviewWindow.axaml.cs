/*
 * Previews one or more HCP4 recordings on a shared time axis, lets the user shift recordings
 * against each other and pick a time range, then exports that range. The constructor wires offset
 * list items, canvas events and scroll bar sync. On Opened the window loads the data, fills
 * statistics and, with several recordings, finds the reference, draws anchor marks and selects the
 * overlap. Offset edits from the list or the canvas all pass through OnOffsetsChanged, which
 * updates the other side, the marks, the overlap selection and the label. Export runs the pipeline
 * on a background task and closes the window with the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using TMAnalyzer.Core.Importers;

namespace TMAnalyzer.Importers.Hcp4.Avalonia;

public partial class MdfPreviewWindow : Window
{
    /// <summary>
    /// Rows with orphans get this highlight instead of the alternating even/odd backgrounds.
    /// </summary>
    private static readonly IBrush OrphanRowBrush = new SolidColorBrush(Color.Parse("#FFE4E1"));
    private static readonly IBrush EvenRowBrush = Brushes.White;
    private static readonly IBrush OddRowBrush = new SolidColorBrush(Color.Parse("#F7F7F7"));

    private readonly MdfPreviewViewModel _vm = new();
    private readonly IReadOnlyList<Hcp4Recording> _recordings = Array.Empty<Hcp4Recording>();
    private readonly string _outputDirectory = "";
    private Hcp4Recording? _reference;
    /// <summary>
    /// Anchor job start times in the reference's own time, without its offset; UpdateMarks adds the
    /// current offset when drawing.
    /// </summary>
    private List<long> _referenceAnchorStarts = new();
    /// <summary>
    /// True while the selection is the overlap set by ApplyCoverageSelection, so later offset
    /// changes may move it; a range the user sets clears it.
    /// </summary>
    private bool _selectionIsCoverage;
    /// <summary>
    /// Raised only around Preview.SetRange in ApplyCoverageSelection, so a RangeChanged raised
    /// during that call does not clear _selectionIsCoverage.
    /// </summary>
    private bool _settingRange;

    /// <summary>Set when the selection was exported: the result and the exported range.</summary>
    public ImportResult? ExportResult { get; private set; }
    /// <summary>
    /// Null when no range was selected, which the label shows as the full trace.
    /// </summary>
    public (long Start, long End)? ExportedRange { get; private set; }

    public MdfPreviewWindow()
    {
        InitializeComponent();
        DataContext = _vm;
    }

    /// <summary>
    /// Wraps a single set of cores as one recording with an empty label.
    /// </summary>
    public MdfPreviewWindow(IReadOnlyList<EvtbCore> cores, Dictionary<int, TaskInfo> taskInfo,
        string outputDirectory)
        : this([new Hcp4Recording("", cores, taskInfo)], outputDirectory)
    {
    }

    public MdfPreviewWindow(IReadOnlyList<Hcp4Recording> recordings, string outputDirectory) : this()
    {
        _recordings = recordings;
        _outputDirectory = outputDirectory;
        foreach (Hcp4Recording recording in recordings)
        {
            var item = new RecordingOffsetItem(recording);
            // List edits pass fromCanvas false, so the canvas is told about the new offsets.
            item.OffsetEdited += () => OnOffsetsChanged(false);
            _vm.Recordings.Add(item);
        }

        _vm.SelectedRecording = _vm.Recordings.FirstOrDefault();
        _vm.NotifyRecordingsChanged();
        // The first statistics column is shown only with several recordings, matching
        // FillStatistics, which leaves labels empty for one recording.
        StatsGrid.Columns[0].IsVisible = recordings.Count > 1;

        Preview.RangeChanged += OnRangeChanged;
        Preview.DataChanged += UpdateScrollBar;
        // Marks are the reference's anchor starts plus its offset, so they are redrawn only when
        // the dragged recording is the reference.
        Preview.RecordingOffsetChanged += index => OnOffsetsChanged(true,
            _reference != null && ReferenceEquals(_recordings[index], _reference));
        VScroll.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
                Preview.ScrollOffset = VScroll.Value;
        };
        Preview.PropertyChanged += (_, e) =>
        {
            if (e.Property == EventTraceCanvas.ScrollOffsetProperty)
                VScroll.Value = Preview.ScrollOffset;
        };

        Opened += (_, _) =>
        {
            // Detaching before attaching keeps a repeated Opened from adding the handler twice.
            StatsGrid.LoadingRow -= OnStatsRowLoading;
            StatsGrid.LoadingRow += OnStatsRowLoading;
            Preview.SetData(_recordings);
            FillStatistics();

            if (_recordings.Count > 1)
            {
                _reference = Hcp4Alignment.FindReference(_recordings);
                _referenceAnchorStarts = AnchorStarts(_reference);
                foreach (RecordingOffsetItem item in _vm.Recordings)
                    item.IsReference = ReferenceEquals(item.Recording, _reference);
                // A null reference leaves the anchor list empty, so no marks are drawn.
                _vm.AlignmentText = _reference == null
                    ? "No recording contains a task with the hyperperiod's period; add the recording of that core."
                    : $"Reference: {_reference.Label}";
                UpdateMarks();
                ApplyCoverageSelection();
            }
        };
    }

    private void UpdateScrollBar()
    {
        // The maximum is the scrollable distance, e.g. content 1000 and viewport 400 give 600; it
        // is clamped at 0 when the content fits.
        VScroll.Maximum = Math.Max(0, Preview.ContentHeight - Preview.ViewportHeight);
        VScroll.ViewportSize = Preview.ViewportHeight;
        VScroll.SmallChange = 18;
        VScroll.LargeChange = Preview.ViewportHeight;
    }

    private void OnRangeChanged()
    {
        // Any range change not made by ApplyCoverageSelection counts as the user's, so the overlap
        // stops following offset changes.
        if (!_settingRange) _selectionIsCoverage = false;
        UpdateRangeLabel();
    }

    private void UpdateRangeLabel()
    {
        if (Preview.SelectedRange is var (start, end))
        {
            // Ticks are measured from the trace start at 1e8 per second, e.g. 250,000,000 ticks
            // after the start gives 2.500 s.
            double s = (start - Preview.TraceStart) / 1e8;
            double e = (end - Preview.TraceStart) / 1e8;
            _vm.RangeText =
                $"Selection: {s:F3} s – {e:F3} s  ({e - s:F3} s){(_selectionIsCoverage ? "  = overlap of all recordings" : "")}";
        }
        else
        {
            double total = (Preview.TraceEnd - Preview.TraceStart) / 1e8;
            _vm.RangeText = $"Selection: full trace ({total:F3} s)";
        }
    }

    private void FillStatistics()
    {
        // Rows are rebuilt per recording and appended in recording order.
        _vm.Stats.Clear();
        foreach (Hcp4Recording recording in _recordings)
            foreach (EvtbTaskStatistic stat in EvtbStatistics.Compute(recording.Cores, recording.TaskInfo))
                _vm.Stats.Add(EvtbStatRow.From(stat, _recordings.Count > 1 ? recording.Label : ""));
    }

    private void OnStatsRowLoading(object? sender, DataGridRowEventArgs e)
    {
        // The orphan highlight takes priority; otherwise rows with an odd index get the grey
        // background.
        e.Row.Background = e.Row.DataContext is EvtbStatRow { HasOrphans: true } ? OrphanRowBrush
            : e.Row.GetIndex() % 2 == 1 ? OddRowBrush : EvenRowBrush;
    }

    private void OnResetRangeClicked(object? sender, RoutedEventArgs e)
    {
        // Clearing the flag keeps the reset range from being labelled as the overlap.
        _selectionIsCoverage = false;
        Preview.ResetRange();
    }

    /// <summary>Overlap of all recordings on the shared clock, or null without overlap.</summary>
    private (long Start, long End)? Coverage()
    {
        if (_recordings.Count < 2) return null;
        // Latest shifted start and earliest shifted end. For example, A spans 0–1000 with offset 0
        // and B spans 0–800 with offset 300, giving 300–800. With B's offset at 1200, the start
        // 1200 exceeds the end 1000, so the result is null.
        long start = _recordings.Max(r => r.Start + r.OffsetTicks);
        long end = _recordings.Min(r => r.End + r.OffsetTicks);
        return end > start ? (start, end) : null;
    }

    /// <summary>
    /// Selects the overlap of all recordings while there is no selection or the
    /// selection is still the overlap set here; a range the user drew stays.
    /// </summary>
    private void ApplyCoverageSelection()
    {
        // A range the user drew is left untouched.
        if (Preview.SelectedRange != null && !_selectionIsCoverage) return;
        (long Start, long End)? coverage = Coverage();
        // With no overlap the flag is cleared and SetRange receives null.
        _selectionIsCoverage = coverage != null;
        _settingRange = true;
        // The finally block resets the flag even if SetRange throws.
        try
        {
            Preview.SetRange(coverage);
        }
        finally
        {
            _settingRange = false;
        }
    }

    /// <summary>Start times of the hyperperiod anchor task jobs in the reference recording (single-recording time).</summary>
    private List<long> AnchorStarts(Hcp4Recording? reference)
    {
        if (reference == null) return [];
        // The hyperperiod and its anchor task come from the task map merged over all recordings,
        // while the events come from every core of the reference only.
        Dictionary<int, TaskInfo> map = Hcp4RecordingSet.MergeTaskMaps(_recordings);
        long? hyper = Hcp4Pipeline.HyperperiodMs(map);
        int? anchor = hyper is { } h ? Hcp4Pipeline.AnchorTaskId(map, h) : null;
        if (anchor == null) return [];
        return reference.Cores.SelectMany(c => c.Events)
            .Where(e => e.Transition == EventTransition.Start && e.TaskId == anchor)
            .Select(e => e.Ts).OrderBy(t => t).ToList();
    }

    private void UpdateMarks()
    {
        // Moves the anchor times onto the shared clock.
        long off = _reference?.OffsetTicks ?? 0;
        Preview.SetMarks(_referenceAnchorStarts.Select(t => t + off));
    }

    private void OnOffsetsChanged(bool fromCanvas, bool marksStale = true)
    {
        // Canvas changes are already in the recordings, so the list items reread them; list edits
        // are pushed to the canvas instead.
        if (fromCanvas)
            foreach (RecordingOffsetItem item in _vm.Recordings)
                item.RefreshFromRecording();
        else
            Preview.OffsetsChanged();
        if (marksStale) UpdateMarks();
        ApplyCoverageSelection();
        UpdateRangeLabel();
    }

    private async void OnAutoAlignClicked(object? sender, RoutedEventArgs e)
    {
        // Without a hyperperiod reference, the first recording serves, as the status text then
        // says.
        Hcp4Recording reference = _reference ?? _recordings[0];
        var notes = new List<string>();
        foreach (Hcp4Recording recording in _recordings)
        {
            // The reference keeps its offset; every other recording with a suggestion has its
            // offset replaced.
            if (ReferenceEquals(recording, reference)) continue;
            Hcp4Alignment.Suggestion? suggestion = Hcp4Alignment.Suggest(reference, recording);
            if (suggestion == null)
            {
                notes.Add($"{recording.Label}: no periodic task with two activations, left as is");
                continue;
            }

            recording.OffsetTicks = suggestion.OffsetTicks;
            string refTask = reference.TaskInfo.TryGetValue(suggestion.ReferenceTaskId, out TaskInfo ri)
                ? ri.Name : $"T{suggestion.ReferenceTaskId}";
            string otherTask = recording.TaskInfo.TryGetValue(suggestion.OtherTaskId, out TaskInfo oi)
                ? oi.Name : $"T{suggestion.OtherTaskId}";
            // Offset ticks divided by 100000 give milliseconds, e.g. 150000 ticks shows as +1.500
            // ms.
            notes.Add($"{recording.Label}: {otherTask} in phase with {refTask} (mod {suggestion.PeriodMs:0.#} ms) → {suggestion.OffsetTicks / 100000.0:+0.000;-0.000} ms");
        }

        Preview.OffsetsChanged();
        // fromCanvas true makes the list items reread the offsets just written; marks are redrawn
        // by default.
        OnOffsetsChanged(true);
        _vm.AlignmentText = "Reference: " + reference.Label +
                            (_reference == null ? " (no hyperperiod anchor found, first recording used)" : "");
        await MessageWindow.ShowAsync(this, "Auto-align", "Between separate runs no true offset exists; each " +
                                                          "recording was shifted so that its longest-period task is in phase with the reference. " +
                                                          "Adjust by hand where the schedule table differs.\n\n" +
                                                          string.Join("\n", notes));
    }

    private void OnResetOffsetsClicked(object? sender, RoutedEventArgs e)
    {
        foreach (Hcp4Recording recording in _recordings) recording.OffsetTicks = 0;
        Preview.OffsetsChanged();
        OnOffsetsChanged(true);
    }

    private async void OnExportClicked(object? sender, RoutedEventArgs e)
    {
        (long Start, long End)? range = Preview.SelectedRange;
        _vm.IsBusy = true;
        try
        {
            ExportResult = await Task.Run(() =>
            {
                IReadOnlyList<EvtbCore> cores;
                Dictionary<int, TaskInfo> taskInfo;
                var warnings = new List<string>();
                // A single recording is exported as is; several are merged first, and the merge
                // warnings are collected.
                if (_recordings.Count == 1)
                {
                    cores = _recordings[0].Cores;
                    taskInfo = _recordings[0].TaskInfo;
                }
                else
                {
                    Hcp4RecordingSet.MergeResult merged = Hcp4RecordingSet.Merge(_recordings);
                    cores = merged.Cores;
                    taskInfo = merged.TaskInfo;
                    warnings.AddRange(merged.Warnings);
                }

                ImportResult result = Hcp4Pipeline.Run(cores, taskInfo, _outputDirectory, range, null, default);
                // The result is rebuilt with the same BinFiles, ReaderType and ProjectFile,
                // putting the merge warnings ahead of the pipeline warnings.
                if (warnings.Count > 0) result = new ImportResult
                {
                    BinFiles = result.BinFiles, ReaderType = result.ReaderType,
                    ProjectFile = result.ProjectFile, Warnings = warnings.Concat(result.Warnings).ToList()
                };
                return result;
            });
            ExportedRange = range;
            if (ExportResult.Warnings.Count > 0)
                await MessageWindow.ShowAsync(this, "MDF export",
                    "Export finished with warnings:\n\n" + string.Join("\n", ExportResult.Warnings));
            // The result also becomes the dialog result; ExportResult and ExportedRange are set
            // only when the export succeeds.
            Close(ExportResult);
        }
        catch (Exception ex)
        {
            // On failure the window stays open so the user can retry.
            await MessageWindow.ShowAsync(this, "MDF export failed", ex.Message);
        }
        finally
        {
            // Cleared in every case, including after Close.
            _vm.IsBusy = false;
        }
    }
}
