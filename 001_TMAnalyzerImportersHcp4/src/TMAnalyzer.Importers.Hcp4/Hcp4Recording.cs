namespace TMAnalyzer.Importers.Hcp4;

/// <summary>
/// One decoded EVTB recording with its task map. Several recordings, each
/// covering its own cores, are joined by Hcp4RecordingSet.
/// </summary>
public sealed class Hcp4Recording
{
    public string MdfPath { get; init; } = "";

    public string TaskMapPath { get; init; } = "";

    public Hcp4Recording(string label, IReadOnlyList<EvtbCore> cores, Dictionary<int, TaskInfo> taskInfo)
    {
        Label = label;
        Cores = cores;
        TaskInfo = taskInfo;

        // Start and End come only from STARTING and STARTED events, the same ones PairJobs uses.
        // They are in raw ticks, without OffsetTicks.
        long start = long.MaxValue;
        long end = long.MinValue;
        foreach (EvtbCore core in cores)
        {
            foreach (EvtbEvent e in core.Events)
            {
                if (e.Transition >= 2)
                {
                    continue;
                }
                if (e.Ts < start)
                {
                    start = e.Ts;
                }
                if (e.Ts > end)
                {
                    end = e.Ts;
                }
            }
        }
        // A recording with no such events gets 0 for both Start and End.
        Start = start == long.MaxValue ? 0 : start;
        End = end == long.MinValue ? 0 : end;
    }

    public string Label { get; }

    public IReadOnlyList<EvtbCore> Cores { get; }

    public Dictionary<int, TaskInfo> TaskInfo { get; }

    /// <summary>
    /// Offset added to this recording's timestamps when recordings are
    /// merged.
    /// </summary>
    public long OffsetTicks { get; set; }

    public long Start { get; }

    public long End { get; }

    /// <summary>
    /// A recording that lists one core id twice shows that id twice here.
    /// </summary>
    public IEnumerable<int> CoreIds => Cores.Select(c => (int)c.CoreId);
}
