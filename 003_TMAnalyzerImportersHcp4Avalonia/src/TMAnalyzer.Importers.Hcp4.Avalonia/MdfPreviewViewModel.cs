using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TMAnalyzer.Importers.Hcp4.Avalonia;

public partial class MdfPreviewViewModel : ObservableObject
{
    public ObservableCollection<EvtbStatRow> Stats { get; } = new();
    public ObservableCollection<RecordingOffsetItem> Recordings { get; } = new();

    [ObservableProperty] private string _rangeText = "";

    /// <summary>
    /// IsNotBusy is computed from this field, so the attribute also raises its change; without it,
    /// bindings to IsNotBusy would keep a stale value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    private bool _isBusy;

    [ObservableProperty] private RecordingOffsetItem? _selectedRecording;
    [ObservableProperty] private string _alignmentText = "";

    public bool IsNotBusy => !IsBusy;
    /// <summary>
    /// True only with two or more recordings; an empty or single-entry list gives false.
    /// </summary>
    public bool HasMultipleRecordings => Recordings.Count > 1;

    /// <summary>
    /// Changes to <see cref="Recordings"/> do not raise
    /// <see cref="HasMultipleRecordings"/> by themselves, so callers report
    /// them here after filling the list.
    /// </summary>
    public void NotifyRecordingsChanged()
        => OnPropertyChanged(nameof(HasMultipleRecordings));
}
