/*
 * Draws a scrollable, zoomable timeline of task execution per core for one or more recordings, and
 * handles mouse selection, panning and recording alignment. SetData flattens every recording into
 * one list of rows: an optional recording header, a header for each core that has jobs, then one
 * row per task. It also precomputes loss and gap bands per (recording, core). RecomputeExtents
 * derives the trace extent from job spans shifted by each recording's offset. Render draws only
 * the rows visible at the current ScrollOffset and maps ticks to pixels through the view window
 * _viewStart.._viewEnd. The pointer handlers change that window, the selection or a recording's
 * OffsetTicks, then raise RangeChanged, DataChanged or RecordingOffsetChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TMAnalyzer.Importers.Hcp4.Avalonia;

/// <summary>
/// Single per-core event trace canvas: a time axis across the top, one
/// lane per core showing per-task-type execution bars.  Coordinates map
/// directly onto EvtbCore.Events' timestamps (one tick = 10 ns).
/// </summary>
public sealed class EventTraceCanvas : Control
{
    /// <summary>
    /// Layout sizes are in device-independent pixels. Because every row is exactly RowHeight tall,
    /// RowAt and Render can turn a y position into a row index by plain division.
    /// </summary>
    private const double LabelPaneWidth = 230;
    private const double AxisHeight = 26;
    private const double RowHeight = 18;
    /// <summary>
    /// A press or hover within 6 px of a selection edge grabs that edge instead of starting a new
    /// range.
    /// </summary>
    private const double HandleTolerancePx = 6;
    /// <summary>
    /// Zooming in stops at a 1000-tick span, which is 10 µs across the whole plot at 10 ns per
    /// tick.
    /// </summary>
    private const double MinVisibleTicks = 1000;
    /// <summary>
    /// If more than 400 marks fall inside the view, DrawMarks draws none of them.
    /// </summary>
    private const int MaxMarksDrawn = 400;
    /// <summary>
    /// 1e8 ticks per second matches 10 ns ticks; the recording header divides by 100000 to show
    /// milliseconds on the same scale.
    /// </summary>
    private const double TicksPerSecond = 1e8;

    /// <summary>Every recording's cores and optional per-recording system offset.</summary>
    private readonly List<Hcp4Recording> _recordings = new();

    /// <summary>
    /// Lanes pick a color by CoreId modulo the 8 entries, so cores 0 and 8 get the same color.
    /// </summary>
    private static readonly Color[] CorePalette =
    {
        Color.FromRgb(31, 119, 180),  Color.FromRgb(255, 127, 14),  Color.FromRgb(44, 160, 44),
        Color.FromRgb(214, 39, 40),   Color.FromRgb(148, 103, 189), Color.FromRgb(140, 86, 75),
        Color.FromRgb(227, 119, 194), Color.FromRgb(127, 127, 127),
    };

    /// <summary>
    /// Vertical scroll offset in pixels, clamped to the content height.
    /// </summary>
    public static readonly StyledProperty<double> ScrollOffsetProperty =
        AvaloniaProperty.Register<EventTraceCanvas, double>(nameof(ScrollOffset), 0,
            coerce: (o, v) => ((EventTraceCanvas)o).ClampScroll(v));

    static EventTraceCanvas()
    {
        // Registering the property as affecting render means every assignment to ScrollOffset
        // repaints the control, so the wheel and pan code that scrolls needs no explicit repaint
        // for that part.
        AffectsRender<EventTraceCanvas>(ScrollOffsetProperty);
    }

    /// <summary>Raised with the recording index after a recording has been
    ///  shifted by dragging.</summary>
    public event Action<int>? RecordingOffsetChanged;

    /// <summary>
    /// Values are coerced through ClampScroll into 0..ContentHeight-ViewportHeight. Example: 100
    /// rows give 1800 px of content; with a 500 px viewport the offset stays within 0..1300.
    /// </summary>
    public double ScrollOffset
    {
        get => GetValue(ScrollOffsetProperty);
        set => SetValue(ScrollOffsetProperty, value);
    }

    /// <summary>
    /// Counts every row, headers included, at the fixed row height.
    /// </summary>
    public double ContentHeight => _rows.Count * RowHeight;
    /// <summary>
    /// Kept at least 1 so the scroll clamp stays well defined before the first layout pass.
    /// </summary>
    public double ViewportHeight => Math.Max(1, Bounds.Height - AxisHeight);

    /// <summary>Selected time range in ticks, or null when nothing is selected.</summary>
    public (long Start, long End)? SelectedRange =>
        _selStart is { } a && _selEnd is { } b && a != b
            ? (Math.Min(a, b), Math.Max(a, b))
            : null;

    /// <summary>Full trace extent in ticks.</summary>
    public long TraceStart => _traceStart;
    public long TraceEnd => _traceEnd;

    /// <summary>
    /// Raised by SetData, ResetRange and SetRange, and on release of a selection drag; not raised
    /// while a selection is still being dragged.
    /// </summary>
    public event Action? RangeChanged;
    /// <summary>
    /// Raised after the row list has been rebuilt by SetData and after
    /// the control has been resized, so hosts that keep their own parallel
    /// row metadata can refresh it.
    /// </summary>
    public event Action? DataChanged;

    public EventTraceCanvas()
    {
    }

    /// <summary>Loads a single recording.  Empty row set when no core contains any job.</summary>
    public void SetData(
        IReadOnlyList<EvtbCore> cores,
        IReadOnlyDictionary<int, TaskInfo> taskInfo)
    {
        // Wraps the cores as one recording with an empty label and a copy of the task dictionary.
        // With a single recording, no recording header row is added.
        SetData(new[] { new Hcp4Recording("", cores, new Dictionary<int, TaskInfo>(taskInfo)) });
    }

    /// <summary>
    /// Loads one or more independent recordings.  Each recording is
    /// drawn shifted by its own clock offset; a header row names each
    /// recording when there is more than one.
    /// </summary>
    public void SetData(IReadOnlyList<Hcp4Recording> recordings)
    {
        // Keeps the caller's recording objects rather than copies, so a drag that writes
        // OffsetTicks changes the same objects the host holds.
        _recordings.Clear();
        _recordings.AddRange(recordings);

        // All derived state is rebuilt from scratch, so a second SetData fully replaces the
        // earlier content.
        _rows.Clear();
        _lossRegions.Clear();
        _gapRegions.Clear();
        // Marks are cleared as well; a host that wants them must call SetMarks again after
        // loading.
        _marks.Clear();

        for (int ri = 0; ri < recordings.Count; ri++)
        {
            var recording = recordings[ri];

            // Only show a sub-header naming each recording when there is
            // more than one; the common single-file case stays unchanged.
            if (recordings.Count > 1)
            {
                // A recording header keeps CoreId 0, TaskId -1 and an empty Jobs list, so it adds
                // nothing to the extent computation.
                _rows.Add(new TraceRow
                {
                    RecordingIndex = ri,
                    IsRecordingHeader = true,
                    Label = recording.Label,
                });
            }

            foreach (var core in recording.Cores.OrderBy(c => c.CoreId))
            {
                // PairJobs is called one core at a time, so each task row holds only that core's
                // jobs. A core with no paired jobs gets no rows and no loss or gap bands.
                var taskJobs = Hcp4Pipeline.PairJobs(new[] { core }, null);
                if (taskJobs.Count == 0) continue;

                // The event count only includes events whose Transition is below 2, so
                // out-of-queue markers are left out.
                _rows.Add(new TraceRow
                {
                    RecordingIndex = ri,
                    CoreId = core.CoreId,
                    IsCoreHeader = true,
                    Label =
                        $"Core {core.CoreId}   ({core.Events.Count(e => e.Transition < 2):N0} events, {core.DurationSec:F1} s)",
                });

                foreach (var taskId in taskJobs.Keys.OrderBy(t => t))
                {
                    // Jobs become (start, end) tick spans sorted by start. RecomputeExtents reads
                    // the first and last entries, and DrawJobBars binary-searches on Start; both
                    // depend on this order.
                    var jobs = taskJobs[taskId]
                        .Select(j => (Start: j.Ts, End: j.Ts + j.Duration))
                        .OrderBy(j => j.Start)
                        .ToList();
                    // When the task has no entry in TaskInfo, the label is only "T" and the id.
                    string name = recording.TaskInfo.TryGetValue(taskId, out var info) ? info.Name : "";
                    _rows.Add(new TraceRow
                    {
                        RecordingIndex = ri,
                        CoreId = core.CoreId,
                        TaskId = taskId,
                        Label = $"T{taskId}  {name}",
                        Jobs = jobs,
                    });
                }

                // Bands are keyed by (recording index, core id), so equal core ids in different
                // recordings stay separate. A core's header row and its task rows look up the same
                // lists.
                _lossRegions[(ri, core.CoreId)] = ComputeLossRegions(core);
                _gapRegions[(ri, core.CoreId)] = ComputeGapRegions(core);
            }
        }

        // RecomputeExtents must run first because the view is reset to the extent it sets. Every
        // reload shows the full trace, clears the selection and scrolls back to the top.
        RecomputeExtents();
        _viewStart = _traceStart;
        _viewEnd = _traceEnd;
        _selStart = _selEnd = null;
        ScrollOffset = 0;
        InvalidateVisual();
        // DataChanged fires before RangeChanged, so hosts rebuild their row data before reacting
        // to the cleared selection.
        DataChanged?.Invoke();
        RangeChanged?.Invoke();
    }

    /// <summary>Tick positions drawn as dashed vertical lines across the plot.</summary>
    public void SetMarks(IEnumerable<long> ticks)
    {
        // Marks are sorted so DrawMarks can find the visible slice by binary search. They are
        // absolute ticks and no recording offset is added to them.
        _marks = ticks.OrderBy(t => t).ToList();
        InvalidateVisual();
    }

    /// <summary>Called after the owning view changes a recording's clock offset.</summary>
    public void OffsetsChanged()
    {
        // The extent moves with the new offset, so the view window is slid or shrunk back inside
        // it before repainting.
        RecomputeExtents();
        ClampView();
        InvalidateVisual();
    }

    /// <summary>
    /// Only the selection is cleared; the zoom and pan window stays as it is.
    /// </summary>
    public void ResetRange()
    {
        _selStart = _selEnd = null;
        InvalidateVisual();
        RangeChanged?.Invoke();
    }

    /// <summary>
    /// Sets the selection to an arbitrary tick range (ticks, the same
    /// unit as <see cref="TraceStart"/>/<see cref="TraceEnd"/> and the
    /// event timestamps), clamped to the trace extent.  Null clears it.
    /// Fires <see cref="RangeChanged"/>.
    /// </summary>
    public void SetRange((long Start, long End)? range)
    {
        // Empty or reversed input clears the selection. Example: with a trace of 1000..5000, the
        // range (500, 2000) is stored as 1000..2000.
        if (range is { } r && r.End > r.Start)
        {
            _selStart = Math.Max(r.Start, _traceStart);
            _selEnd = Math.Min(r.End, _traceEnd);
        }
        else
        {
            _selStart = _selEnd = null;
        }
        InvalidateVisual();
        RangeChanged?.Invoke();
    }

    // ---- layout ------------------------------------------------------

    private enum DragMode { None, NewRange, MoveStartHandle, MoveEndHandle, Pan, ShiftRecording }

    /// <summary>
    /// One drawn row of one of three kinds: recording header, core header, or task row. A task row
    /// has neither flag set, a TaskId of 0 or more, and filled Jobs; header rows keep an empty Jobs
    /// list.
    /// </summary>
    private sealed class TraceRow
    {
        public int RecordingIndex;
        public int CoreId;
        public bool IsCoreHeader;
        public bool IsRecordingHeader;
        public int TaskId = -1;
        public string Label = "";
        public List<(long Start, long End)> Jobs = new();
    }

    private readonly List<TraceRow> _rows = new();
    /// <summary>
    /// Spans are in the recording's own clock, and the recording's current offset is added at draw
    /// time. As a result, shifting a recording never requires recomputing them.
    /// </summary>
    private readonly Dictionary<(int Recording, int Core), List<(long Start, long End)>> _lossRegions = new();
    private readonly Dictionary<(int Recording, int Core), List<(long Start, long End)>> _gapRegions = new();
    private List<long> _marks = new();
    /// <summary>
    /// _traceEnd starts at 1 and is always kept at least _traceStart + 1, so spans derived from the
    /// extent are never zero.
    /// </summary>
    private long _traceStart;
    private long _traceEnd = 1;
    /// <summary>
    /// The view window uses doubles so zoom and pan can move it by fractions of a tick. TickToX and
    /// XToTick divide by its width.
    /// </summary>
    private double _viewStart;
    private double _viewEnd = 1;
    /// <summary>
    /// Absolute tick endpoints of the selection, both null when nothing is selected. They may be
    /// equal during a drag; a release then clears them.
    /// </summary>
    private long? _selStart, _selEnd;
    private DragMode _drag;
    private Point _lastMouse;
    /// <summary>
    /// During a handle or new-range drag, this holds the fixed edge of the selection; during a
    /// recording shift, it holds the tick under the pointer at press time.
    /// </summary>
    private long _dragAnchorTick;
    int _dragRecording = -1;
    private long _dragStartOffset;

    // The left LabelPaneWidth pixels hold the row labels; the rest is the
    // event timeline.
    private Rect PlotArea => new(LabelPaneWidth, AxisHeight,
        Math.Max(1, Bounds.Width - LabelPaneWidth), Math.Max(1, Bounds.Height - AxisHeight));

    /// <summary>Clock offset of the recording a row belongs to.</summary>
    private long OffsetOf(TraceRow row) => _recordings[row.RecordingIndex].OffsetTicks;

    /// <summary>
    /// Spans the earliest first-job start to the latest last-job end across task rows, each shifted
    /// by its recording's offset; header rows are skipped because their Jobs are empty. Example:
    /// recording A with jobs 100..900 at offset 0, and B with jobs 50..400 at offset 1000, give
    /// 100..1400.
    /// </summary>
    private void RecomputeExtents()
    {
        long minTick = long.MaxValue, maxTick = long.MinValue;
        foreach (var row in _rows)
        {
            if (row.Jobs.Count == 0) continue;
            long off = OffsetOf(row);
            minTick = Math.Min(minTick, row.Jobs[0].Start + off);
            maxTick = Math.Max(maxTick, row.Jobs[^1].End + off);
        }
        // With no jobs at all, the extent falls back to 0..1 so that its span is never zero.
        if (minTick == long.MaxValue) { minTick = 0; maxTick = 1; }
        _traceStart = minTick;
        _traceEnd = Math.Max(maxTick, minTick + 1);
        // Keep an existing selection inside the (possibly moved) extent.
        if (_selStart is { } s && _selEnd is { } e)
        {
            _selStart = Math.Clamp(s, _traceStart, _traceEnd);
            _selEnd = Math.Clamp(e, _traceStart, _traceEnd);
        }
    }

    /// <summary>
    /// Lost-message spans: each out-of-queue event (Transition == 2)
    /// whose Extra reached the core's queue capacity, up to the next
    /// event timestamped later.
    /// </summary>
    private static List<(long Start, long End)> ComputeLossRegions(EvtbCore core)
    {
        var regions = new List<(long Start, long End)>();
        // A core with zero capacity gets no loss bands.
        if (core.Capacity == 0) return regions;

        // The span ends at the first following event with a later
        // timestamp, whatever kind of event that is.
        var events = core.Events;
        for (int i = 0; i < events.Count; i++)
        {
            var ev = events[i];
            if (ev.Transition != 2 || ev.Extra < core.Capacity) continue;

            // Example: an out-of-queue event at tick 500 with Extra equal to Capacity, followed by
            // events at 500 and 620, gives the span 500..620. If no later-timestamped event
            // follows, end stays 500 and nothing is added.
            long end = ev.Ts;
            for (int j = i + 1; j < events.Count; j++)
            {
                if (events[j].Ts > ev.Ts) { end = events[j].Ts; break; }
            }
            if (end > ev.Ts) regions.Add((ev.Ts, end));
        }
        return regions;
    }

    /// <summary>
    /// Pairs each out-of-queue event (Transition == 2) with the next one
    /// and reports the span between them as a gap in event capture when
    /// both lie in the same capture buffer.  Applies to capture format
    /// version 4 and later only.
    /// </summary>
    private static List<(long Start, long End)> ComputeGapRegions(EvtbCore core)
    {
        var regions = new List<(long Start, long End)>();
        if (core.Version < 4) return regions;

        // prevOut moves on with every out-of-queue event, so gaps only pair consecutive ones. A
        // change of Buf or a timestamp that does not increase skips that pair, but the new event
        // still starts the next pair. Example: (buf 1, 100), (buf 1, 300), (buf 2, 400) give one
        // gap, 100..300.
        EvtbEvent? prevOut = null;
        foreach (var ev in core.Events)
        {
            if (ev.Transition != 2) continue;
            if (prevOut is { } p && ev.Buf == p.Buf && ev.Ts > p.Ts)
                regions.Add((p.Ts, ev.Ts));
            prevOut = ev;
        }
        return regions;
    }

    // ---- coordinate helpers -------------------------------------------

    private double TickToX(double tick) =>
        PlotArea.Left + (tick - _viewStart) / (_viewEnd - _viewStart) * PlotArea.Width;

    /// <summary>
    /// Inverse of TickToX, truncated to a whole tick; an x left of the plot gives a tick before the
    /// view start. Example: with view 0..10000 on a 1000 px plot starting at 230, x = 730 maps to
    /// 5000.
    /// </summary>
    private long XToTick(double x) =>
        (long)(_viewStart + (x - PlotArea.Left) / PlotArea.Width * (_viewEnd - _viewStart));

    private static double TicksToSeconds(double ticks) => ticks / TicksPerSecond;

    // ---- ScrollOffset -------------------------------------------------

    private double ClampScroll(double v) => Math.Max(0, Math.Min(v, Math.Max(0, ContentHeight - ViewportHeight)));

    /// <summary>
    /// Returns the index in _rows under a y position, taking the scroll into account, or -1 over
    /// the axis or below the last row. Example: y = 62 at scroll 0 gives (62 - 26) / 18 = 2.
    /// </summary>
    private int RowAt(double y)
    {
        if (y < AxisHeight) return -1;
        int idx = (int)((y - AxisHeight + ScrollOffset) / RowHeight);
        return idx >= 0 && idx < _rows.Count ? idx : -1;
    }

    // ---- drawing ------------------------------------------------------

    private static readonly Typeface LabelFont = new("Segoe UI", FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
    private static readonly Typeface HeaderFont = new("Segoe UI", FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // A new height changes the largest allowed scroll, so the current offset is coerced again.
        ScrollOffset = ClampScroll(ScrollOffset);
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Order matters. The axis is drawn first, then marks and rows inside a clip below the axis,
    /// then the divider, and the selection last so its band and badge sit over the bars.
    /// </summary>
    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(Brushes.White, new Rect(Bounds.Size));

        if (_rows.Count == 0)
        {
            var msg = MakeText("No events loaded.", LabelFont, 12, Brushes.Gray);
            ctx.DrawText(msg, new Point((Bounds.Width - msg.Width) / 2, (Bounds.Height - msg.Height) / 2));
            return;
        }

        var plot = PlotArea;
        double scroll = ScrollOffset;

        // Plot area.
        DrawTimeAxis(ctx, plot);
        using (ctx.PushClip(new Rect(0, AxisHeight, Bounds.Width, Math.Max(0, Bounds.Height - AxisHeight))))
        {
            DrawMarks(ctx, plot);

            // Only rows that intersect the viewport are drawn; the +1 covers a partly visible last
            // row. Example: scroll 40 with a 200 px plot draws rows 2 through 14.
            int firstRow = Math.Max(0, (int)(scroll / RowHeight));
            int lastRow = Math.Min(_rows.Count - 1, (int)((scroll + plot.Height) / RowHeight) + 1);
            for (int r = firstRow; r <= lastRow; r++)
            {
                double y = AxisHeight + r * RowHeight - scroll;
                var row = _rows[r];
                var color = CorePalette[row.CoreId % CorePalette.Length];
                long off = OffsetOf(row);

                if (row.IsRecordingHeader)
                {
                    ctx.FillRectangle(new SolidColorBrush(Color.FromRgb(232, 232, 232)), new Rect(0, y, Bounds.Width, RowHeight));
                    // The offset is shown in milliseconds (100000 ticks each), always with a sign,
                    // to three decimals.
                    var hdrFormatted = MakeText($"{row.Label}     offset {off / 100000.0:+0.000;-0.000;0.000} ms", HeaderFont, 11.5,
                        new SolidColorBrush(Color.FromRgb(40, 40, 40)));
                    using (ctx.PushClip(new Rect(0, y, Bounds.Width - 8, RowHeight)))
                    {
                        ctx.DrawText(hdrFormatted, new Point(4, y + (RowHeight - hdrFormatted.Height) / 2));
                    }
                }
                else if (row.IsCoreHeader)
                {
                    ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(24, color.R, color.G, color.B)), new Rect(0, y, Bounds.Width, RowHeight));
                    var formatted = MakeText(row.Label, HeaderFont, 11.5,
                        new SolidColorBrush(Color.FromRgb(60, 60, 60)));
                    using (ctx.PushClip(new Rect(0, y, Bounds.Width - 8, RowHeight)))
                    {
                        // When recording headers are present, labels are indented further so cores
                        // read as nested under their recording.
                        ctx.DrawText(formatted, new Point(_recordings.Count > 1 ? 10 : 4, y + (RowHeight - formatted.Height) / 2));
                    }
                    // Core header rows also show the core's loss and gap bands across their full
                    // height.
                    DrawLossRegions(ctx, plot, row, y, off);
                }
                else
                {
                    var formatted = MakeText(row.Label, LabelFont, 11.5, Brushes.Black);
                    using (ctx.PushClip(new Rect(0, y, LabelPaneWidth - 4, RowHeight)))
                    {
                        ctx.DrawText(formatted, new Point(_recordings.Count > 1 ? 22 : 16, y + (RowHeight - formatted.Height) / 2));
                    }
                    DrawJobBars(ctx, plot, row, y, color, off);
                    DrawLossRegions(ctx, plot, row, y, off);
                }
            }
        }

        // Divider between the scrolling label column and the event
        // timeline, so labels never visually run into the bars.
        ctx.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#DCDCDC")), 1),
            new Point(LabelPaneWidth, 0), new Point(LabelPaneWidth, Bounds.Height));

        DrawSelection(ctx, plot);
    }

    private void DrawJobBars(DrawingContext ctx, Rect plot, TraceRow row, double y, Color color, long off)
    {
        var jobs = row.Jobs;
        // Binary search on the row's own clock finds the first job starting at or after the view
        // start. Stepping back one also includes a job that began earlier but may still run into
        // the view.
        int startIdx = LowerBound(jobs, (long)_viewStart - off);
        if (startIdx > 0) startIdx--;

        var barBrush = new SolidColorBrush(color);
        const double margin = 3;
        const double height = RowHeight - 2 * margin;

        // Bars whose drawn pixel ranges overlap (or touch) when zoomed
        // out are merged into one rectangle instead of drawn separately.
        double pendingX = double.NaN, pendingRight = double.NaN;
        for (int i = startIdx; i < jobs.Count; i++)
        {
            var (start, end) = jobs[i];
            // Jobs are sorted by start, so the first one that starts after the view end ends the
            // loop.
            if (start + off > _viewEnd) break;
            // Bar edges are clamped to the plot, so bars that are partly off-screen never spill
            // into the label pane.
            double x1 = Math.Max(TickToX(start + off), plot.Left);
            double x2 = Math.Min(TickToX(end + off), plot.Right);
            if (x2 - x1 < 1) x2 = x1 + 1; // never vanish entirely at zoomed-out views
            if (double.IsNaN(pendingX))
            {
                pendingX = x1; pendingRight = x2;
            }
            else if (x1 <= pendingRight + 0.5)
            {
                // Example: a bar at 100..100.4 px is widened to 100..101, and a following bar at
                // 101.3..102 merges with it into 100..102, since 101.3 is within 0.5 px of 101.
                pendingRight = Math.Max(pendingRight, x2);
            }
            else
            {
                ctx.FillRectangle(barBrush, new Rect(pendingX, y + margin, pendingRight - pendingX, height));
                pendingX = x1; pendingRight = x2;
            }
        }
        if (!double.IsNaN(pendingX))
            ctx.FillRectangle(barBrush, new Rect(pendingX, y + margin, pendingRight - pendingX, height));
    }

    // Loss and gap regions are drawn as clearly distinct shaded bands
    // over the lane -- visible at a glance instead of hunting for
    // individual transition ticks.
    private void DrawLossRegions(DrawingContext ctx, Rect plot, TraceRow row, double y, long off)
    {
        if (_lossRegions.TryGetValue((row.RecordingIndex, row.CoreId), out var regions))
            DrawRegions(ctx, plot, regions, Color.FromArgb(70, 200, 60, 60), y, off);
        if (_gapRegions.TryGetValue((row.RecordingIndex, row.CoreId), out var gaps))
            DrawRegions(ctx, plot, gaps, Color.FromArgb(70, 220, 60, 220), y, off);
    }

    private void DrawRegions(DrawingContext ctx, Rect plot, List<(long Start, long End)> regions, Color color, double y, long off)
    {
        if (regions.Count == 0) return;
        var brush = new SolidColorBrush(color);
        foreach (var (start, end) in regions)
        {
            // Regions entirely outside the view are skipped. Visible ones fill the whole row
            // height and are at least 2 px wide.
            if (end + off < _viewStart || start + off > _viewEnd) continue;
            double x1 = Math.Max(TickToX(start + off), plot.Left);
            double x2 = Math.Min(TickToX(end + off), plot.Right);
            ctx.FillRectangle(brush, new Rect(x1, y, Math.Max(x2 - x1, 2), RowHeight));
        }
    }

    // Dashed vertical lines at the mark positions, skipped when too many are in view.
    private void DrawMarks(DrawingContext ctx, Rect plot)
    {
        if (_marks.Count == 0) return;
        // firstMark..lastMark is half-open: it covers marks from the view start up to, but not
        // including, the view end. Both bounds truncate the double view edges to whole ticks.
        int firstMark = LowerBound(_marks, (long)_viewStart);
        int lastMark = LowerBound(_marks, (long)_viewEnd);
        if (lastMark - firstMark > MaxMarksDrawn) return;
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(120, 30, 110, 210)), 1, new DashStyle(new[] { 4d, 4d }, 0));
        for (int m = firstMark; m < lastMark; m++)
        {
            double x = TickToX(_marks[m]);
            ctx.DrawLine(pen, new Point(x, plot.Top), new Point(x, plot.Bottom));
        }
    }

    private void DrawTimeAxis(DrawingContext ctx, Rect plot)
    {
        var axisPen = new Pen(new SolidColorBrush(Color.Parse("#DCDCDC")), 1);
        var gridPen = new Pen(new SolidColorBrush(Color.Parse("#F0F0F0")), 1);
        var labelBrush = new SolidColorBrush(Color.Parse("#696969")); // DimGray

        ctx.DrawLine(axisPen, new Point(plot.Left, AxisHeight - 1), new Point(plot.Right, AxisHeight - 1));

        double spanSec = TicksToSeconds(_viewEnd - _viewStart);
        // The target is about one axis label per 90 px; NiceStep rounds the raw seconds per label
        // to 1, 2 or 5 times a power of ten. Example: a 0.5 s span on a 900 px plot gives a raw
        // 0.05 s, which stays 0.05 s.
        double step = NiceStep(spanSec / Math.Max(plot.Width / 90.0, 1));
        // The first grid line is the first multiple of the step at or after the view start, so
        // lines stay at round times while panning.
        double t0 = Math.Ceiling(TicksToSeconds(_viewStart) / step) * step;
        for (double t = t0; t <= TicksToSeconds(_viewEnd); t += step)
        {
            double x = TickToX(t * TicksPerSecond);
            ctx.DrawLine(gridPen, new Point(x, AxisHeight), new Point(x, Bounds.Height));
            ctx.DrawLine(axisPen, new Point(x, AxisHeight - 5), new Point(x, AxisHeight - 1));
            // The label unit follows the step, so every label on the axis uses the same unit.
            var label = MakeText(FormatTime(t, step), LabelFont, 10.5, labelBrush);
            ctx.DrawText(label, new Point(x + 2, 4));
        }
    }

    private void DrawSelection(DrawingContext ctx, Rect plot)
    {
        if (_selStart is not { } selStart || _selEnd is not { } selEnd) return;

        // Endpoints are ordered again here because a selection set by a drag in progress can be
        // read in either order.
        long s0 = Math.Min(selStart, selEnd), s1 = Math.Max(selStart, selEnd);
        // Edges are clamped to 1 px outside the plot, so the edge lines stay at the border when
        // the selection extends past it. A selection that lies entirely off-screen draws nothing.
        double x1 = Math.Max(TickToX(s0), plot.Left - 1);
        double x2 = Math.Min(TickToX(s1), plot.Right + 1);
        if (x2 < plot.Left || x1 > plot.Right) return;

        ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(45, 51, 153, 255)), new Rect(x1, AxisHeight, x2 - x1, Math.Max(0, Bounds.Height - AxisHeight)));

        var edgePen = new Pen(new SolidColorBrush(Color.FromArgb(200, 30, 110, 210)), 2);
        ctx.DrawLine(edgePen, new Point(x1, AxisHeight), new Point(x1, Bounds.Height));
        ctx.DrawLine(edgePen, new Point(x2, AxisHeight), new Point(x2, Bounds.Height));

        var dur = MakeText($"{TicksToSeconds(s1 - s0):F3} s", HeaderFont, 11.5, new SolidColorBrush(Color.FromRgb(30, 110, 210)));
        double midX = (x1 + x2) / 2;
        // The duration badge is centered on the visible part of the band, just below the axis, on
        // a nearly opaque white backing.
        var badge = new Rect(midX - dur.Width / 2 - 3, AxisHeight + 3, dur.Width + 6, dur.Height + 2);
        ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)), badge);
        ctx.DrawText(dur, new Point(badge.Left + 3, badge.Top + 1));
    }

    // ---- helpers -------------------------------------------------------

    private static int LowerBound(List<(long Start, long End)> jobs, long tick)
    {
        // Returns the first index whose Start is not less than tick, or Count when all starts are
        // smaller; needs jobs sorted by Start.
        int lo = 0, hi = jobs.Count;
        while (lo < hi) { int mid = (lo + hi) / 2; if (jobs[mid].Start < tick) lo = mid + 1; else hi = mid; }
        return lo;
    }

    private static int LowerBound(List<long> values, long tick)
    {
        // Same lower-bound search over a sorted list of plain tick values.
        int lo = 0, hi = values.Count;
        while (lo < hi) { int mid = (lo + hi) / 2; if (values[mid] < tick) lo = mid + 1; else hi = mid; }
        return lo;
    }

    private static double NiceStep(double raw)
    {
        // raw is floored at 1e-9 so Log10 never receives zero or a negative number. Example: raw
        // 0.0037 gives mag 0.001, r 3.7, nice 5, step 0.005.
        double mag = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(raw, 1e-9))));
        double r = raw / mag;
        double nice = r <= 1 ? 1 : r <= 2 ? 2 : r <= 5 ? 5 : 10;
        return nice * mag;
    }

    /// <summary>
    /// The step, not the value, chooses the unit: 1 s or more gives seconds, 1 ms or more gives
    /// milliseconds, and anything smaller gives microseconds, all without decimals.
    /// </summary>
    private static string FormatTime(double seconds, double step) =>
        step >= 1 ? $"{seconds:F0} s" : step >= 1e-3 ? $"{seconds * 1e3:F0} ms" : $"{seconds * 1e6:F0} µs";

    private static FormattedText MakeText(string s, Typeface font, double size, IBrush brush) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, font, size, brush);

    // ---- pointer interaction ------------------------------------------

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        var pos = e.GetPosition(this);
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Ctrl+wheel zooms centered on the cursor.
            double factor = e.Delta.Y > 0 ? 0.8 : 1.25;
            // Zoom keeps the tick under the cursor fixed. Example: with view 0..10000, cursor at
            // tick 2500 and wheel up, the span becomes 8000, frac is 0.25, and the view becomes
            // 500..8500.
            double tick = XToTick(pos.X);
            // Zooming out can ask for more than the whole trace; ClampView then caps the span at
            // the trace length.
            double newSpan = Math.Max((_viewEnd - _viewStart) * factor, MinVisibleTicks);
            double frac = (tick - _viewStart) / (_viewEnd - _viewStart);
            _viewStart = tick - frac * newSpan;
            _viewEnd = _viewStart + newSpan;
            ClampView();
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            // Shift+wheel scrolls vertically through lanes.
            ScrollOffset -= Math.Sign(e.Delta.Y) * 3 * RowHeight;
        }
        else
        {
            // Wheel scrolls horizontally through time.
            double shift = (_viewEnd - _viewStart) * 0.1 * -Math.Sign(e.Delta.Y);
            _viewStart += shift;
            _viewEnd += shift;
            ClampView();
        }

        InvalidateVisual();
        // Marking the event handled keeps the wheel from also reaching controls further up the
        // tree.
        e.Handled = true;
    }

    private void ClampView()
    {
        // The span is capped at the trace length, then the window is slid back inside the extent
        // while keeping that span. Example: trace 0..1000 with view -200..300 becomes 0..500; view
        // 800..2000 becomes 0..1000.
        double span = Math.Min(_viewEnd - _viewStart, _traceEnd - _traceStart);
        if (_viewStart < _traceStart) { _viewStart = _traceStart; _viewEnd = _viewStart + span; }
        if (_viewEnd > _traceEnd) { _viewEnd = _traceEnd; _viewStart = _viewEnd - span; }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        var pos = e.GetPosition(this);
        // Stored so Pan can turn each move into a delta from the previous pointer position.
        _lastMouse = pos;

        var point = e.GetCurrentPoint(this);
        // Middle-button panning starts anywhere, including over the label pane.
        if (point.Properties.IsMiddleButtonPressed)
        {
            _drag = DragMode.Pan;
            e.Handled = true;
            return;
        }
        // Left presses in the label pane do nothing.
        if (!point.Properties.IsLeftButtonPressed || pos.X < PlotArea.Left) return;

        // Alt+drag on a lane shifts that whole recording in time, so
        // several recordings can be dragged into alignment.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && _recordings.Count > 1 &&
            RowAt(pos.Y) is var hit && hit >= 0)
        {
            // The offset and tick at press time are kept, so each move sets the offset to that
            // start offset plus the total pointer travel in ticks, rather than adding up per-move
            // deltas.
            _drag = DragMode.ShiftRecording;
            _dragRecording = _rows[hit].RecordingIndex;
            _dragStartOffset = _recordings[_dragRecording].OffsetTicks;
            _dragAnchorTick = XToTick(pos.X);
            Cursor = new Cursor(StandardCursorType.SizeWestEast);
            e.Handled = true;
            return;
        }

        // Dragging a selection handle moves that handle; dragging anywhere
        // else (including on top of the band's interior) starts a new
        // selection.
        if (_selStart is { } cs && _selEnd is { } ce)
        {
            // The start edge is tested first, so when both edges are within 6 px of the pointer
            // the start handle wins. The opposite edge becomes the fixed anchor.
            long c0 = Math.Min(cs, ce), c1 = Math.Max(cs, ce);
            if (Math.Abs(pos.X - TickToX(c0)) <= HandleTolerancePx) { _drag = DragMode.MoveStartHandle; _dragAnchorTick = c1; e.Handled = true; return; }
            if (Math.Abs(pos.X - TickToX(c1)) <= HandleTolerancePx) { _drag = DragMode.MoveEndHandle; _dragAnchorTick = c0; e.Handled = true; return; }
        }

        // Any other left press starts a zero-width selection at the press point; moves then clamp
        // the moving end to the trace extent.
        _drag = DragMode.NewRange;
        _dragAnchorTick = XToTick(pos.X);
        _selStart = _dragAnchorTick;
        _selEnd = _dragAnchorTick;
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        var pos = e.GetPosition(this);
        switch (_drag)
        {
            case DragMode.Pan:
            {
                // Middle-drag pans freely in both directions, independently.
                double dTick = (pos.X - _lastMouse.X) / PlotArea.Width * (_viewEnd - _viewStart);
                // Dragging right moves the view to earlier ticks, so the content follows the
                // pointer. Vertical travel scrolls rows pixel for pixel.
                _viewStart -= dTick; _viewEnd -= dTick;
                ClampView();
                ScrollOffset -= pos.Y - _lastMouse.Y;
                _lastMouse = pos;
                InvalidateVisual();
                return;
            }
            case DragMode.ShiftRecording:
            {
                // Example: with a start offset of 0 and a press at tick 5000, a pointer now at
                // tick 5600 gives offset 600. The event fires only when the value changes, and the
                // view is clamped on release.
                long off = _dragStartOffset + (XToTick(pos.X) - _dragAnchorTick);
                if (off != _recordings[_dragRecording].OffsetTicks)
                {
                    _recordings[_dragRecording].OffsetTicks = off;
                    RecomputeExtents();
                    InvalidateVisual();
                    RecordingOffsetChanged?.Invoke(_dragRecording);
                }
                break;
            }
            case DragMode.NewRange:
            case DragMode.MoveStartHandle:
            case DragMode.MoveEndHandle:
            {
                // The moving end is clamped to the extent, and min/max keeps _selStart no greater
                // than _selEnd whichever side of the anchor the pointer is on.
                long t = Math.Clamp(XToTick(pos.X), _traceStart, _traceEnd);
                _selStart = Math.Min(_dragAnchorTick, t);
                _selEnd = Math.Max(_dragAnchorTick, t);
                InvalidateVisual();
                return;
            }
            default:
                // The hover cursor is only updated when no drag is running.
                UpdateHoverCursor(pos, e.KeyModifiers);
                break;
        }
    }

    /// <summary>Horizontal-resize cursor over a lane while Alt is held (recordings can be shifted) or near a selection handle, default elsewhere.</summary>
    private void UpdateHoverCursor(Point pos, KeyModifiers modifiers)
    {
        // These checks match the ones in OnPointerPressed, so the cursor shows what a left press
        // at this point would do.
        if (modifiers.HasFlag(KeyModifiers.Alt) && _recordings.Count > 1 && pos.X >= PlotArea.Left && RowAt(pos.Y) >= 0)
        {
            Cursor = new Cursor(StandardCursorType.SizeWestEast);
            return;
        }

        if (_selStart is { } cs && _selEnd is { } ce && pos.X >= PlotArea.Left)
        {
            long c0 = Math.Min(cs, ce), c1 = Math.Max(cs, ce);
            bool nearHandle = Math.Abs(pos.X - TickToX(c0)) <= HandleTolerancePx || Math.Abs(pos.X - TickToX(c1)) <= HandleTolerancePx;
            Cursor = nearHandle ? new Cursor(StandardCursorType.SizeWestEast) : Cursor.Default;
            return;
        }

        Cursor = Cursor.Default;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_drag is DragMode.NewRange or DragMode.MoveStartHandle or DragMode.MoveEndHandle)
        {
            // A click without a drag (< 3 px of travel) clears the
            // selection rather than leaving a zero-width one.
            if (_selStart is { } ss && _selEnd is { } se && Math.Abs(TickToX(se) - TickToX(ss)) < 3)
                _selStart = _selEnd = null;

            InvalidateVisual();
            RangeChanged?.Invoke();
        }
        else if (_drag == DragMode.ShiftRecording)
        {
            // Extents may have grown past the visible window's right edge.
            ClampView();
            InvalidateVisual();
            Cursor = Cursor.Default;
        }
        // Every release, panning included, ends the drag and forgets the shifted recording.
        _drag = DragMode.None;
        _dragRecording = -1;
    }
}
