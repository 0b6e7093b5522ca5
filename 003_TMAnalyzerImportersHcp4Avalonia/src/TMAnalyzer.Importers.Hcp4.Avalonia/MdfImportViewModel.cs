/*
 * Holds the state of the MDF import window: a list of recording rows, each with MDF path, task map
 * and filter texts, plus the output folder, busy flag, progress, status and log. The
 * CommunityToolkit source generator turns each underscored field into a notifying property. Rows
 * are meant to be added through AddRecording, which hooks each row's MdfPath changes so the first
 * row's file can default the output folder. Every collection change renumbers the row titles and
 * refreshes CanRemove.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace TMAnalyzer.Importers.Hcp4.Avalonia;

    public partial class MdfRecordingRow : ObservableObject
    {
        [ObservableProperty] private string _title = "Recording";
        [ObservableProperty] private string _mdfPath = "";
        [ObservableProperty] private string _taskMapPath = "";
        [ObservableProperty] private string _exclude = "";
        [ObservableProperty] private string _cores = "";
        [ObservableProperty] private string _status = "";

        /// <summary>The MDF file name without extension, or the title while no file is chosen.</summary>
        public string Label => string.IsNullOrWhiteSpace(MdfPath)
            ? Title
            : Path.GetFileNameWithoutExtension(MdfPath);
    }

    public partial class MdfImportViewModel : ObservableObject
    {
        public ObservableCollection<MdfRecordingRow> Recordings { get; } = [];

        [ObservableProperty] private string _outputDirectory = "";

        /// <summary>
        /// IsNotBusy is computed from this flag, so changing it also raises a change notification
        /// for IsNotBusy.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNotBusy))]
        private bool _isBusy;

        [ObservableProperty] private double _progressPercent;
        [ObservableProperty] private string _statusText = "";
        [ObservableProperty] private bool _statusIsError;
        [ObservableProperty] private string _logText = "";

        public MdfImportViewModel()
        {
            Recordings.CollectionChanged += OnRecordingsChanged;
        }

        public bool IsNotBusy => !IsBusy;
        /// <summary>
        /// Computed from the row count, so OnRecordingsChanged raises its change notification by
        /// hand.
        /// </summary>
        public bool CanRemove => Recordings.Count > 1;

        public MdfRecordingRow AddRecording(string? taskMapPath = null)
        {
            var row = new MdfRecordingRow { TaskMapPath = taskMapPath ?? "" };
            // The handler captures its own row so the view model knows which row changed; only
            // MdfPath edits are forwarded.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MdfRecordingRow.MdfPath))
                    OnRecordingMdfChanged(row);
            };
            Recordings.Add(row);
            return row;
        }

        public void RemoveRecording(MdfRecordingRow row)
        {
            // The last remaining row cannot be removed, so the list keeps at least one entry once
            // a row exists.
            if (Recordings.Count > 1)
                Recordings.Remove(row);
        }

        /// <summary>
        /// For example, removing row 2 of three retitles the former "Recording 3" as "Recording 2".
        /// </summary>
        private void OnRecordingsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Keep the numbering contiguous as rows come and go.
            for (int i = 0; i < Recordings.Count; i++)
                Recordings[i].Title = $"Recording {i + 1}";
            OnPropertyChanged(nameof(CanRemove));
        }

        private void OnRecordingMdfChanged(MdfRecordingRow row)
        {
            // Default the output folder from the first recording's file:
            // <dir>/<name>.mdf → <dir>/<name>_timealyzer
            if (Recordings.Count > 0 && !ReferenceEquals(row, Recordings[0]))
                return;

            string path = row.MdfPath;
            // Only an existing file fills an output folder that is still empty, so a folder the
            // user typed is never overwritten; C:\data\run1.mdf gives C:\data\run1_timealyzer.
            if (File.Exists(path) &&
                string.IsNullOrWhiteSpace(OutputDirectory))
            {
                OutputDirectory = Path.Combine(
                    Path.GetDirectoryName(path)!,
                    Path.GetFileNameWithoutExtension(path) + "_timealyzer");
            }
        }

        public void SetStatus(string text, bool isError = false)
        {
            StatusText = text;
            StatusIsError = isError;
        }

        /// <summary>
        /// Each line gets a trailing newline, and the whole string is reassigned so bound views
        /// refresh.
        /// </summary>
        public void AppendLog(string line)
            => LogText = LogText + line + Environment.NewLine;
    }
