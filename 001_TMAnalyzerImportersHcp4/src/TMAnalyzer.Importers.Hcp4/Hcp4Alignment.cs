namespace TMAnalyzer.Importers.Hcp4;

/// <summary>
/// Cross-core clock alignment derived from the cyclic tasks' firing grid.
/// </summary>
public static class Hcp4Alignment
{
    /// <summary>
    /// The reference recording to align against: the first recording holding a
    /// task that fired at least twice and whose period, in the merged task map,
    /// equals the hyperperiod. Returns <see langword="null"/> when the set has
    /// no hyperperiod or no recording holds such a task.
    /// </summary>
    public static Hcp4Recording? FindReference(IReadOnlyList<Hcp4Recording> recordings)
    {
        // The hyperperiod comes from the merged map of every recording, so a task's period must
        // equal the set-wide value, not just its own recording's.
        var merged = Hcp4RecordingSet.MergeTaskMaps(recordings);
        var hyper = Hcp4Pipeline.HyperperiodMs(merged);
        if (hyper is null) return null;

        foreach (var rec in recordings)
        {
            // Tasks are visited per recording in dictionary order, and the first recording with a
            // match is returned.
            foreach (var (tid, starts) in StartsByTask(rec))
                if (starts.Count >= 2 && merged.TryGetValue(tid, out var ti)
                    && ti.PeriodMs == hyper)
                    return rec;
        }
        return null;
    }

    /// <summary>
    /// One suggestion: the <see cref="Hcp4Recording.OffsetTicks"/>
    /// to impose on the other recording so its task lines up with the
    /// reference recording's.
    /// </summary>
    public sealed record Suggestion(long OffsetTicks, int OtherTaskId, int ReferenceTaskId, long PeriodTicks)
    {
        /// <summary>The shared period, in milliseconds (display only).</summary>
        public double PeriodMs => PeriodTicks / 100_000d;
    }

    /// <summary>
    /// The best single-shift suggestion for aligning <paramref name="other"/> to
    /// <paramref name="reference"/>. The reference task is matched by <em>period
    /// value</em>, never by id. Returns <see langword="null"/> when either
    /// recording has no periodic task that fired at least twice.
    /// </summary>
    public static Suggestion? Suggest(Hcp4Recording reference, Hcp4Recording other)
    {
        var refStarts = StartsByTask(reference);
        var otherStarts = StartsByTask(other);

        // The other recording's anchor: its longest-period candidate,
        // earliest id on a tie.
        var otherCandidates = PeriodicTasks(other.TaskInfo, otherStarts);
        var otherTask = otherCandidates
            .OrderByDescending(t => t.PeriodMs)
            .ThenBy(t => t.Id)
            .FirstOrDefault();
        if (otherTask is null) return null;

        // The reference anchor prefers the same period value (earliest id);
        // otherwise its own longest-period candidate.
        var sameGrid = PeriodicTasks(reference.TaskInfo, refStarts)
            .Where(t => t.PeriodMs == otherTask.PeriodMs)
            .OrderBy(t => t.Id)
            .ToList();
        var refTask = sameGrid.FirstOrDefault()
            ?? PeriodicTasks(reference.TaskInfo, refStarts)
                .OrderByDescending(t => t.PeriodMs)
                .ThenBy(t => t.Id)
                .FirstOrDefault();
        if (refTask is null) return null;

        // PeriodMs is non-null here because PeriodicTasks keeps only positive periods. At 100_000
        // ticks per ms, 10 ms is 1_000_000 ticks. The cast truncates any fraction.
        var periodTicks = (long)(otherTask.PeriodMs!.Value * 100_000d);
        // Index 0 is the earliest start because StartsByTask sorts, and PeriodicTasks guarantees
        // at least two starts. Adding the offset puts both firings on the shared axis.
        var refTicks = refStarts[refTask.Id][0] + reference.OffsetTicks;
        var otherTicks = otherStarts[otherTask.Id][0] + other.OffsetTicks;
        // Whole periods are equivalent, so only the smallest residual shift is kept. The period
        // used is always the other task's, even when the reference anchor came from the fallback.
        var shift = Reduce(refTicks - otherTicks, periodTicks);
        // The suggestion is an absolute offset: the current offset plus the shift.
        return new Suggestion(other.OffsetTicks + shift, otherTask.Id, refTask.Id, periodTicks);
    }

    /// <summary>
    /// Circular residual of <paramref name="value"/> mod <paramref name="period"/>, in <c>(-period/2, period/2]</c>;
    /// <paramref name="value"/> itself when <paramref name="period"/> is not positive.
    /// </summary>
    public static long Reduce(long value, long period)
    {
        if (period <= 0) return value;
        // C# % keeps the dividend's sign, so adding period maps negatives into [0, period). With
        // period 10: -7 gives 3, and 7 gives 7.
        var r = ((value % period) + period) % period;
        // The exact half goes positive. With period 10: 7 becomes -3, 5 stays 5, and 3 stays 3.
        return r <= period / 2 ? r : r - period;
    }

    /// <summary>
    /// The named periodic tasks among a recording's tasks that actually fired
    /// at least twice.
    /// </summary>
    private static IEnumerable<TaskInfo> PeriodicTasks(
        Dictionary<int, TaskInfo> taskInfo, Dictionary<int, List<long>> starts)
        => taskInfo.Values.Where(t =>
            t.PeriodMs is > 0 && Hcp4Naming.IsFgPeriodic(t.Name)
            && starts.TryGetValue(t.Id, out var ts) && ts.Count >= 2);

    /// <summary>
    /// Raw start timestamps, in ascending order, for each task that starts at
    /// least once, across all cores of the recording.
    /// </summary>
    private static Dictionary<int, List<long>> StartsByTask(Hcp4Recording rec)
    {
        var starts = new Dictionary<int, List<long>>();
        foreach (var core in rec.Cores)
            foreach (var ev in core.Events)
            {
                // Only Start transitions count as firings.
                if (ev.Transition != EventTransition.Start) continue;
                if (!starts.TryGetValue(ev.TaskId, out var list))
                    starts[ev.TaskId] = list = new List<long>();
                list.Add(ev.Ts);
            }

        // Starts are collected core by core, so they are only in time order after this sort.
        foreach (var list in starts.Values) list.Sort();
        return starts;
    }
}
