using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TMAnalyzer.Importers.Hcp4.Avalonia;

/// <summary>
/// UI model for one HCP recording: a view over the model's
/// <see cref="Hcp4Recording.OffsetTicks"/>. The offset is edited here in
/// milliseconds while the model stores 10-ns (100 MHz) ticks; the conversion
/// happens at this boundary. <see cref="RefreshFromRecording"/> pulls a
/// value that changed elsewhere into the grid.
/// </summary>
public partial class RecordingOffsetItem : ObservableObject
{
    /// <summary>
    /// At 100 MHz, one ms is 100,000 ticks.
    /// </summary>
    private const decimal TicksPerMs = 100_000m;

    public RecordingOffsetItem(Hcp4Recording recording)
    {
        Recording = recording;
        // Setting the field directly skips OnOffsetMsChanged, so construction neither writes back
        // nor raises OffsetEdited.
        _offsetMs = ToMs(recording.OffsetTicks);
    }

    private static decimal ToMs(long ticks) => ticks / TicksPerMs;

    public Hcp4Recording Recording { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Label))]
    private bool _isReference;

    public string Label => Recording.Label + (IsReference ? "  (reference)" : "");

    [ObservableProperty]
    private decimal _offsetMs;

    /// <summary>
    /// Raised when an edited offset changes the recording's ticks.
    /// </summary>
    public event Action? OffsetEdited;

    // The recording is written back only when the rounded ticks differ
    // from what it already holds, so OffsetEdited fires only on a real
    // change.
    partial void OnOffsetMsChanged(decimal value)
    {
        // Decimal Math.Round rounds half to even. Digits below one tick are dropped for the
        // recording but stay in OffsetMs.
        var ticks = (long)Math.Round(value * TicksPerMs);
        if (ticks == Recording.OffsetTicks)
            return;

        Recording.OffsetTicks = ticks;
        OffsetEdited?.Invoke();
    }

    /// <summary>
    /// Pull the recording's current offset into the grid, e.g. after it
    /// was changed outside this item.
    /// </summary>
    public void RefreshFromRecording()
    {
        var ms = ToMs(Recording.OffsetTicks);
        // Assigning only when the value differs avoids a spurious notification. When it does
        // assign, the ticks computed back equal the recording's, so OnOffsetMsChanged writes
        // nothing and raises no event.
        if (ms != OffsetMs)
            OffsetMs = ms;
    }
}
