namespace TMAnalyzer.Importers.Hcp4;

/// <summary>
/// Joins decoded recordings into the one recording the slicing works on.
/// </summary>
public static class Hcp4RecordingSet
{
    public sealed record MergeResult(
        IReadOnlyList<EvtbCore> Cores,
        Dictionary<int, TaskInfo> TaskInfo,
        (long Start, long End) Coverage,
        IReadOnlyList<string> Warnings);

    /// <summary>
    /// Fails, rather than guessing, when a core shows up in more than one
    /// recording: two sets of events under one id would pair across batches
    /// and produce jobs that never ran.
    /// </summary>
    public static MergeResult Merge(IReadOnlyList<Hcp4Recording> recordings)
    {
        if (recordings.Count == 0)
        {
            throw new InvalidOperationException("No recordings to merge.");
        }

        List<string> warnings = [];

        // A core must be distinguishable, or the union is meaningless.
        Dictionary<int, string> owners = [];
        List<string> conflicts = [];
        // Every clash is collected before throwing, so the message lists all of them. A recording
        // that lists the same core twice clashes with itself.
        foreach (Hcp4Recording recording in recordings)
        {
            foreach (int coreId in recording.CoreIds)
            {
                if (owners.TryGetValue(coreId, out string? earlier))
                {
                    conflicts.Add(
                        $"core {coreId} is in both \"{earlier}\" and \"{recording.Label}\"");
                }
                else
                {
                    owners[coreId] = recording.Label;
                }
            }
        }
        if (conflicts.Count > 0)
        {
            throw new InvalidOperationException(
                "A core may come from one recording only: " + string.Join("; ", conflicts) + ". Restrict the cores of one of them in the extraction step.");
        }

        Dictionary<int, TaskInfo> taskInfo = MergeTaskMaps(recordings, warnings);

        List<EvtbCore> merged = [];
        foreach (Hcp4Recording recording in recordings)
        {
            foreach (EvtbCore core in recording.Cores)
            {
                // Each recording's OffsetTicks is applied here, so all merged cores share one time
                // base.
                merged.Add(Shift(core, recording.OffsetTicks));
            }
        }
        // Order by core id so the slicing does not depend on the order the
        // recordings were given in.
        merged.Sort((a, b) => a.CoreId.CompareTo(b.CoreId));

        // Coverage is the span every recording has data for.
        long coverageStart = recordings.Max(r => r.Start + r.OffsetTicks);
        long coverageEnd = recordings.Min(r => r.End + r.OffsetTicks);
        // Non-overlap only produces a warning; the returned coverage then has End <= Start.
        if (coverageEnd <= coverageStart)
        {
            warnings.Add(
                "The recordings do not overlap in time; no window has data from every core.");
        }

        return new MergeResult(merged, taskInfo, (coverageStart, coverageEnd), warnings);
    }

    /// <summary>
    /// Union of the recordings' task maps. Where two recordings name a task
    /// id differently, the first one is kept and a warning is added.
    /// </summary>
    public static Dictionary<int, TaskInfo> MergeTaskMaps(
        IReadOnlyList<Hcp4Recording> recordings, List<string>? warnings = null)
    {
        Dictionary<int, TaskInfo> taskInfo = [];
        foreach (Hcp4Recording recording in recordings)
        {
            foreach ((int tid, TaskInfo info) in recording.TaskInfo)
            {
                // The first map wins for every field, but only a name mismatch is reported.
                if (taskInfo.TryGetValue(tid, out TaskInfo? earlier))
                {
                    if (earlier.Name != info.Name)
                    {
                        warnings?.Add(
                            $"task {tid} is \"{earlier.Name}\" in one task map and \"{info.Name}\" in \"{recording.Label}\"; keeping the first");
                    }
                    continue;
                }
                taskInfo[tid] = info;
            }
        }
        return taskInfo;
    }

    /// <summary>
    /// Returns the core with every event timestamp moved by offsetTicks.
    /// </summary>
    public static EvtbCore Shift(EvtbCore core, long offsetTicks)
    {
        // A zero offset returns the same instance rather than a copy.
        if (offsetTicks == 0)
        {
            return core;
        }
        List<EvtbEvent> events = new(core.Events.Count);
        foreach (EvtbEvent e in core.Events)
        {
            events.Add(e with { Ts = e.Ts + offsetTicks });
        }
        // Only the event timestamps change; core id, version, capacity and duration are carried
        // over.
        return new EvtbCore(core.CoreId, core.Version, core.Capacity, core.DurationSec, events);
    }
}
