/*
 * Converts per-core start/stop event streams into hyperperiod-aligned windows that the analyzer
 * reads as Simple .bin files, plus a generated project.json describing every task. Run checks its
 * inputs and derives the hyperperiod in whole milliseconds from IntegerPeriods and Lcm. It then
 * picks an anchor task with AnchorTaskId and turns the event streams into jobs with PairJobs. Each
 * job is placed in a window with BisectRight over the anchor's release times. The filled windows
 * go to ClassifyPseudoPeriodic, WriteSimple and BuildProjectJson. The windows array built in Run
 * is the only state these steps share, and every step after it only reads it.
 */
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Model.Measurements;

using Newtonsoft.Json;

namespace TMAnalyzer.Importers.Hcp4;

/// <summary>
/// Turns decoded EVTB recordings into analyzable per-window .bin files plus
/// project.json. The hyperperiod is reconstructed from the task periods.
///
/// Logic:
///   1. Pair STARTING+STARTED into (timestamp, duration) jobs per task.
///   2. Find the hyperperiod: the LCM of all integer-period tasks; the
///      smallest-ID task with exactly that period is the anchor.
///   3. Take that anchor task's release timestamps; cut the timeline into
///      hyperperiod-long windows anchored at those releases.
///   4. Assign every job to exactly one window (job's start falls in it),
///      store its offset from that window's anchor.
///   5. Write one .bin per window + project.json with pseudo-periodic
///      task classification.
/// </summary>
public sealed class Hcp4Pipeline
{
    /// <summary>
    /// Tick rate of the AURIX STM timer (100 MHz).
    /// </summary>
    public const long StmHz = 100_000_000;

    /// <summary>
    /// Slices decoded EVTB recordings into per-window bins + project.json.
    /// `range` is an optional (start, end) tick filter; pass null for the
    /// whole recording.
    /// </summary>
    public static ImportResult Run(
        IReadOnlyList<EvtbCore> cores,
        Dictionary<int, TaskInfo> taskInfo,
        string workingDirectory,
        (long Start, long End)? range,
        IProgress<ImportProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        if (cores.Count == 0)
        {
            throw new InvalidOperationException(
                "No EVTB core data given.");
        }
        if (taskInfo.Count == 0)
        {
            throw new InvalidOperationException(
                "Task map contained no tasks.");
        }

        List<string> warnings = [];

        Directory.CreateDirectory(workingDirectory);
        // Tasks whose name contains this marker are kept out of the windows and the
        // pseudo-periodic check, but they still appear in project.json.
        HashSet<int> ignoredTids = [.. taskInfo.Values
            .Where(t => t.Name.Contains("GLIWA"))
            .Select(t => t.Id)];

        List<long> periods = IntegerPeriods(taskInfo);
        if (periods.Count == 0)
        {
            throw new InvalidOperationException("No periodic tasks found in task map — cannot compute hyperperiod.");
        }
        // The hyperperiod is the LCM of the distinct whole-millisecond periods; for example,
        // periods 5, 10 and 20 give 20 ms.
        long hpMs = periods.Aggregate(Lcm);
        double hyperperiodS = hpMs / 1000.0;
        // The LCM must itself be the period of some task. Periods 4 and 6 give 12 ms, so without a
        // 12 ms task the import stops here.
        int? anchorTid = AnchorTaskId(taskInfo, hpMs);
        if (anchorTid == null)
        {
            throw new InvalidOperationException(
                $"No task with period={hpMs}ms found — needed as hyperperiod anchor.");
        }

        progress?.Report(
            new ImportProgressInfo(0, "Pairing task events"));
        Dictionary<int, List<(long Ts, long Duration)>> jobs = PairJobs(
            cores, warnings, cancellationToken);

        if (range != null)
        {
            (long start, long end) = range.Value;
            // The loop walks a snapshot because it removes entries from the dictionary it would
            // otherwise be enumerating.
            foreach (KeyValuePair<int, List<(long Ts, long Duration)>> kvp in jobs.ToList())
            {
                // Both range ends are inclusive and are compared against the job start, not its
                // end. A task left with no jobs is removed entirely.
                List<(long Ts, long Duration)> keep = [.. kvp.Value.Where(j => j.Ts >= start && j.Ts <= end)];
                if (keep.Count == 0)
                {
                    jobs.Remove(kvp.Key);
                }
                else
                {
                    // The filtered jobs replace the contents of the existing list in place, so no
                    // dictionary write happens during the loop.
                    kvp.Value.Clear();
                    kvp.Value.AddRange(keep);
                }
            }
        }
        foreach (List<(long Ts, long Duration)> job in jobs.Values)
        {
            // PairJobs appends each core's jobs one core after another, so a task seen on several
            // cores has unsorted timestamps until this sort.
            job.Sort((a, b) => a.Ts.CompareTo(b.Ts));
        }

        List<long> anchorReleases = jobs.TryGetValue(anchorTid.Value, out List<(long Ts, long Duration)>? anchorJobs)
            ? [.. anchorJobs.Select(j => j.Ts).OrderBy(s => s)]
            : [];
        // At least two releases are needed because one window runs from one release to the next.
        if (anchorReleases.Count < 2)
        {
            throw new InvalidOperationException(
                $"Task {anchorTid} has fewer than 2 activations{(range == null ? "" : " in the selected range")} — cannot slice.");
        }
        // n releases bound n-1 windows. The last release only closes the final window.
        int nWindows = anchorReleases.Count - 1;
        Dictionary<int, List<(long Offset, long Duration)>>[] windowJobs =
            new Dictionary<int, List<(long, long)>>[nWindows];
        for (int i = 0; i < nWindows; i++)
        {
            windowJobs[i] = [];
        }
        foreach (KeyValuePair<int, List<(long Ts, long Duration)>> kvp in jobs)
        {
            (int tid, List<(long Ts, long Duration)> taskJobs) = kvp;
            if (ignoredTids.Contains(tid))
            {
                continue;
            }
            foreach ((long ts, long duration) in taskJobs)
            {
                // BisectRight finds the last release at or before the job start. With releases
                // 100, 200 and 300, a job at 250 gets idx 1 and offset 50. A job at 300 gets idx
                // 2, which equals nWindows, so it is dropped. Jobs before the first release get -1
                // and are also dropped.
                int idx = BisectRight(anchorReleases, ts) - 1;
                if (idx < 0 || idx >= nWindows)
                {
                    continue;
                }
                Dictionary<int, List<(long, long)>> dict = windowJobs[idx];
                if (!dict.TryGetValue(tid, out List<(long, long)>? list))
                {
                    dict[tid] = list = [];
                }
                // The stored offset is measured in ticks from the start of the window, not from
                // the start of the recording.
                list.Add((ts - anchorReleases[idx], duration));
            }
        }

        HashSet<int> pseudoTids = ClassifyPseudoPeriodic(
            taskInfo, ignoredTids, windowJobs, nWindows, hpMs);

        progress?.Report(new ImportProgressInfo(50,
            $"Writing {nWindows} hyperperiod windows"));
        // The .bin header stores the hyperperiod as a 32-bit int.
        int hpMsInt = (int)hpMs;
        List<string> outFiles = new(nWindows);
        for (int i = 0; i < nWindows; i++)
        {
            // Cancellation is checked between files, so files written before cancellation stay on
            // disk.
            cancellationToken.ThrowIfCancellationRequested();
            string path = Path.Combine(workingDirectory, $"data_{i}.bin");
            WriteSimple(path, windowJobs[i], hpMsInt);
            outFiles.Add(path);
        }

        progress?.Report(new ImportProgressInfo(90, "Writing project.json"));
        string projectPath = Path.Combine(workingDirectory, "project.json");
        File.WriteAllText(projectPath, BuildProjectJson(
            taskInfo, pseudoTids, windowJobs, nWindows, hyperperiodS, hpMs, periods));

        progress?.Report(new ImportProgressInfo(100, "Done"));
        return new ImportResult
        {
            BinFiles = outFiles,
            ReaderType = BinReaderType.Simple,
            ProjectFile = projectPath,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Periods of tasks with a positive whole-millisecond period, distinct
    /// and ascending.
    /// </summary>
    public static List<long> IntegerPeriods(
        IReadOnlyDictionary<int, TaskInfo> taskInfo) => [.. taskInfo.Values
            .Where(t => t.PeriodMs is { } p && p > 0 && p == Math.Floor(p))
            .Select(t => (long)t.PeriodMs!.Value)
            .Distinct()
            .OrderBy(p => p)];

    /// <summary>
    /// Uses the same LCM as Run and returns null when no task has a positive whole-millisecond
    /// period.
    /// </summary>
    public static long? HyperperiodMs(IReadOnlyDictionary<int, TaskInfo> taskInfo)
    {
        List<long> periods = IntegerPeriods(taskInfo);
        return periods.Count == 0 ? null : periods.Aggregate(Lcm);
    }

    /// <summary>
    /// Smallest task id whose period equals the hyperperiod — used as the
    /// anchor for slicing.
    /// </summary>
    public static int? AnchorTaskId(IReadOnlyDictionary<int, TaskInfo> taskInfo, long hyperperiodMs) => taskInfo.Keys
        .OrderBy(k => k)
        .Where(k => taskInfo[k].PeriodMs == hyperperiodMs)
        .Select(k => (int?)k)
        .FirstOrDefault();

    /// <summary>
    /// Pairs STARTING+STARTED into (timestamp, duration) per task, per core,
    /// keeping one open start per task id.
    /// </summary>
    public static Dictionary<int, List<(long Ts, long Duration)>> PairJobs(
            IReadOnlyList<EvtbCore> cores,
            List<string>? warnings = null,
            CancellationToken cancellationToken = default)
    {
        Dictionary<int, List<(long, long)>> result = [];
        foreach (EvtbCore core in cores)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The open-start map is reset for each core, so a start on one core is never paired
            // with a stop on another.
            Dictionary<int, long> open = [];
            int duplicates = 0;
            int orphans = 0;
            foreach (EvtbEvent ev in core.Events)
            {
                // Only transitions 0 and 1 bound a job; every higher transition is ignored here.
                if (ev.Transition >= 2) // not a job pair boundary
                {
                    continue;
                }
                int tid = ev.TaskId;
                if (ev.Transition == EventTransition.Start) // STARTING
                {
                    // A second start before a stop replaces the earlier one, so the earlier
                    // activation is lost and counted as a duplicate.
                    if (open.ContainsKey(tid))
                    {
                        duplicates++;
                    }
                    open[tid] = ev.Ts;
                }
                else if (open.Remove(tid, out long startTs))
                {
                    if (!result.TryGetValue(tid, out List<(long, long)>? list))
                    {
                        result[tid] = list = [];
                    }
                    list.Add((startTs, ev.Ts - startTs));
                }
                else
                {
                    orphans++;
                }
            }
            // Starts still open at the end of the core's events never got a stop and are counted
            // together with the overwritten ones.
            duplicates += open.Count; // never stopped, leftover
            if (duplicates + orphans > 0)
            {
                warnings?.Add(
                    $"core{core.CoreId}: {duplicates} missing-stop, {orphans} missing-start orphan events");
            }
        }
        return result;
    }

    private static void WriteSimple(
            string path, Dictionary<int, List<(long Offset, long Duration)>> windowJobs, int hpMsInt)
    {
        using FileStream fs = File.Create(path);
        using BinaryWriter bw = new(fs);
        // The header is two 16-bit fields, the hyperperiod in ms and a zero int. BinaryWriter
        // writes all of them little-endian.
        bw.Write((short)4944); // magic
        bw.Write((short)1); // version
        bw.Write(hpMsInt);
        bw.Write(0);
        // Tasks are written in ascending id order, each as its id, its job count, and then one
        // start/end pair per job.
        foreach (int tid in windowJobs.Keys.OrderBy(k => k))
        {
            List<(long Offset, long Duration)> list = windowJobs[tid];
            bw.Write(tid);
            bw.Write((uint)list.Count);
            foreach ((long offset, long duration) in list)
            {
                // Only the low 32 bits of each offset and end are written. At 100 MHz a uint holds
                // about 42.9 s of ticks, so a 1000 ms hyperperiod (1e8 ticks) fits.
                bw.Write((uint)(offset & 0xFFFFFFFFL));
                bw.Write((uint)((offset + duration) & 0xFFFFFFFFL));
            }
        }
    }

    private static HashSet<int> ClassifyPseudoPeriodic(
            Dictionary<int, TaskInfo> taskInfo,
            HashSet<int> ignoredTids,
            Dictionary<int, List<(long Offset, long Duration)>>[] windows,
            int nWindows,
            long hyperperiodMs)
    {
        HashSet<int> pseudoTids = [];
        foreach (KeyValuePair<int, TaskInfo> kvp in taskInfo)
        {
            (int tid, TaskInfo info) = kvp;
            if (ignoredTids.Contains(tid))
            {
                continue;
            }
            bool fgPeriodic = Hcp4Naming.IsFgPeriodic(info.Name);
            bool intPeriodic = info.PeriodMs is { } p && p > 0 && p == Math.Floor(p);
            // A task counts as pseudo-periodic outright when Hcp4Naming does not treat its name as
            // periodic, or when its period is missing or not a positive whole number of ms.
            if (!fgPeriodic || !intPeriodic)
            {
                pseudoTids.Add(tid);
                continue;
            }
            // This is the job count a strictly periodic task has per window; for example, a 20 ms
            // hyperperiod and a 5 ms period give 4.
            int expected = (int)(hyperperiodMs / (long)info.PeriodMs!.Value);
            int fullWindows = 0;
            for (int i = 0; i < nWindows; i++)
            {
                // Only windows whose count matches exactly are counted as full, so one job too
                // many or too few makes a window not full.
                if (CountIn(windows[i], tid) == expected)
                {
                    fullWindows++;
                }
            }
            // With 10 windows, 4 full ones (0.4) mark the task pseudo-periodic, while 5 full ones
            // (0.5) do not.
            if (nWindows > 0 && fullWindows / (double)nWindows < 0.5)
            {
                pseudoTids.Add(tid);
            }
        }
        return pseudoTids;
    }

    private static string BuildProjectJson(
            Dictionary<int, TaskInfo> taskInfo,
            HashSet<int> pseudoTids,
            Dictionary<int, List<(long Offset, long Duration)>>[] windows,
            int nWindows,
            double hyperperiodS,
            long hyperperiodMs,
            List<long> periods)
    {
        // Max cannot fail here because Run rejects an empty task map before this point.
        int lastTid = taskInfo.Keys.Max();
        int maxCore = taskInfo.Values.Max(t => t.Core);

        // Dense task list up to the highest task id; gaps get empty
        // placeholder entries.
        List<object?> tasklist = new(lastTid + 1);
        // Ids missing from the map get placeholder entries, so each task's position in the list
        // equals its id.
        for (int tid = 0; tid <= lastTid; tid++)
        {
            if (!taskInfo.TryGetValue(tid, out TaskInfo? info))
            {
                tasklist.Add(new
                {
                    id = tid,
                    name = $"OsTaskEmpty_{tid}",
                    type = "Empty",
                    core = 0,
                    priority = 0,
                    deadline = 0,
                    period = 0.001,
                    callGraph = new[] { new { id = 0.0, type = "Simple" } },
                });
                continue;
            }
            double periodS = (info.PeriodMs ?? 0) / 1000.0;
            double planned;
            // A task with a positive period in the map uses that period for both period and
            // plannedPeriod.
            if (periodS > 0)
            {
                planned = periodS;
            }
            else
            {
                long totalJobs = 0;
                for (int i = 0; i < nWindows; i++)
                {
                    totalJobs += CountIn(windows[i], tid);
                }
                double avgJobs = nWindows > 0
                    ? totalJobs / (double)nWindows
                    : 0;
                if (avgJobs > 0 && periods.Count > 0)
                {
                    // Without a period, the average jobs per window give a rough period, which is
                    // rounded down to the nearest known integer period. For example, 100 ms with
                    // an average of 20 jobs gives 5, and BisectRight on [5, 10, 100] returns 1, so
                    // the result is 5 ms. A rough value below every known period falls back to the
                    // smallest one.
                    double rough = hyperperiodMs / avgJobs;
                    int idx = BisectRight(periods, (long)rough) - 1;
                    planned = periods[Math.Max(idx, 0)] / 1000.0;
                }
                else
                {
                    // A task with no jobs in any window gets the smallest integer period, or 1 ms
                    // if none exists.
                    planned = (periods.Count > 0 ? periods[0] : 1) / 1000.0;
                }
            }
            tasklist.Add(new
            {
                id = tid,
                name = info.Name,
                type = "Scheduled",
                core = info.Core,
                priority = info.Priority,
                deadline = 0,
                offset = 0.0,
                alwaysReleasAtTheBeginningOfTheRun = false,
                jitter = "",
                isBackground = info.Name.Contains("GLIWA"),
                tid,
                exitCriteria = "Deactivate",
                pseudoPeriodic = pseudoTids.Contains(tid),
                period = periodS > 0 ? periodS : planned,
                callbacks = Array.Empty<object?>(),
                escalations = Array.Empty<object?>(),
                plannedPeriod = planned,
                callGraph = new[] { new { id = 0.0, type = "Simple" } },
            });
        }

        // The anonymous object's property names become the JSON keys. The hyperperiod is given in
        // seconds, and timestamps are in STM ticks at StmHz.
        var project = new
        {
            name = "HCP4",
            description = "Auto-generated from EVTB core files via Hcp4SimpleImporter.",
            state = 0,
            hyperperiod = hyperperiodS,
            sharedData = new
            {
                TicksPerSecond = StmHz,
                currentMode = -1,
                oses = new[]
                {
                    new { id = 0, name = "AURIX TC39x",
                        cores = Enumerable.Range(0, maxCore + 1)
                            .Select(c => new { id = c, name = $"Core{c}" })
                            .ToArray() },
                },
                tickCounters = new[]
                {
                    new
                    {
                        id = 0, name = "STM0",
                        tickService = true,
                        tickOffset = 0.0,
                    },
                },
                alarms = Array.Empty<object?>(),
                eventMasks = Array.Empty<object?>(),
                resources = Array.Empty<object?>(),
                tasklist,
                messages = Array.Empty<object?>(),
                eventQueues = Array.Empty<object?>(),
                systemModes = Array.Empty<object?>(),
                eventChains = Array.Empty<object?>(),
            },
        };
        // Indented formatting only affects layout; the JSON content is the same.
        return JsonConvert.SerializeObject(project, Formatting.Indented);
    }

    private static int CountIn(
            Dictionary<int, List<(long Offset, long Duration)>> window, int tid) => window.TryGetValue(tid, out List<(long, long)>? list) ? list.Count : 0;

    /// <summary>
    /// Euclid's algorithm, taking the absolute value so a negative input still gives a non-negative
    /// divisor.
    /// </summary>
    private static long Gcd(long a, long b)
    {
        while (b != 0)
        {
            (a, b) = (b, a % b);
        }
        return Math.Abs(a);
    }

    /// <summary>
    /// Exact integer LCM — periods here are whole milliseconds, and the
    /// analyzer wants an exact hyperperiod it can segment on, not a float.
    /// </summary>
    private static long Lcm(long a, long b) => a / Gcd(a, b) * b;

    /// <summary>First index in a sorted list where sorted[i] > value (Python bisect_right).</summary>
    internal static int BisectRight(List<long> sorted, long value)
    {
        int lo = 0, hi = sorted.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            // Equal values move the search to the right, so for [100, 200] and the value 200 the
            // result is 2. This places a job that starts exactly on a release into the window that
            // release opens.
            if (value < sorted[mid])
            {
                hi = mid;
            }
            else
            {
                lo = mid + 1;
            }
        }
        return lo;
    }
}
