/*
 * Converts event-buffer recordings stored in an MDF file into one binary event file per CPU core,
 * plus a text report sent to the output callback. Run first finds the Buf_data byte-channel
 * families and keeps the requested cores. For each core it then reads every buffer's byte columns
 * and fill index per acquisition, skips repeated acquisitions, unpacks the 32-bit event words and
 * unwraps their 23-bit tick stamps against the acquisition time. The decoded events are sorted,
 * filtered by excluded tasks and the optional cutoff, and written in the EVTB v4 layout together
 * with deduplicated swap markers. The task map loaded at the start supplies both the exclusion
 * names and the data for the per-task statistics.
 */
namespace TMAnalyzer.Importers.Hcp4;

using System.Buffers.Binary;
using System.Globalization;
using System.Text.RegularExpressions;
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Importers.Hcp4.Mdf3;
using TMAnalyzer.Model;

public static class EventBufferExtractor
{
    /// <summary>
    /// Tick rate of the event timestamps: 100 MHz, so one tick is 10 ns.
    /// </summary>
    private const long StmHz   =   100_000_000L;
    /// <summary>
    /// Range of the 23-bit tick field in each event word; at 100 MHz it wraps about every 83.9 ms.
    /// </summary>
    private const long StmWrap =  8_388_608L;    // 2^23

    /// <summary>
    /// Groups are core, buffer and byte index; only the start is anchored, so trailing text after
    /// the bracket still matches.
    /// </summary>
    private static readonly Regex BufChannelRe =
        new(@"^Buf_data_c(\d+)_b(\d+)\[(\d+)\]", RegexOptions.Compiled);

    // Internal raw event record.
    private readonly record struct RawEvent(long Ts32, byte TaskId, byte Transition, ushort Buf);

    // Internal swap marker record.
    private readonly record struct SwapMarker(long Ts32, uint BufIdx, ushort Buf);

    // ------------------------------------------------------------------
    // Public entry point
    // ------------------------------------------------------------------

    public static MdfExtractResult Run(
        MdfExtractorOptions options,
        IProgress<ImportProgressInfo>? progress,
        Action<string>? onOutput,
        CancellationToken cancellationToken)
    {
        // Both callbacks are optional, so these helpers make every report a no-op when the caller
        // passes null.
        void Out(string line) => onOutput?.Invoke(line);
        void Pct(double pct, string msg) => progress?.Report(new ImportProgressInfo(pct, msg));

        if (!File.Exists(options.MdfPath))
            throw new FileNotFoundException("MDF file not found.", options.MdfPath);
        if (!File.Exists(options.TaskMapCsv))
            throw new FileNotFoundException("Task map not found.", options.TaskMapCsv);

        var inv = CultureInfo.InvariantCulture;

        // Load task map: task ID → name.
        var taskInfo  = TaskMap.Load(options.TaskMapCsv);
        // Names only; used to match exclusion tokens and to label excluded IDs in the log.
        var taskNames = taskInfo.ToDictionary(kv => kv.Key, kv => kv.Value.Name);
        Out($"  Task map: {options.TaskMapCsv}  ({taskNames.Count} tasks)");

        // Resolve exclusions (task IDs or name-substrings).
        var excludedTids = new HashSet<int>();
        // A null or empty Exclude yields no tokens. For example "3, idle" excludes ID 3 plus every
        // task whose name contains "idle" in any case.
        foreach (string token in (options.Exclude ?? "").Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            // An all-digit token is taken as a task ID, and int.Parse throws OverflowException if
            // it is too long for an int.
            if (token.All(char.IsAsciiDigit))
            {
                excludedTids.Add(int.Parse(token, inv));
            }
            else
            {
                // A name token that matches no task adds nothing and is not reported.
                foreach (var kv in taskNames)
                    if (kv.Value.Contains(token, StringComparison.OrdinalIgnoreCase))
                        excludedTids.Add(kv.Key);
            }
        }

        if (excludedTids.Count > 0)
            Out($"  Excluding {excludedTids.Count} task(s): " +
                string.Join(", ", excludedTids.OrderBy(t => t).Select(t =>
                    $"T{t}({(taskNames.TryGetValue(t, out string? n) ? n : "")})")));

        // The output directory is created before the MDF is opened, so it exists even if
        // extraction later throws.
        Directory.CreateDirectory(options.OutputDirectory);

        Pct(1, "Opening MDF");
        using var mdf = Mdf3File.Open(options.MdfPath);

        // ---- Step 1: discover Buf_data_cN_bM channels ----
        var coresBufs = new SortedDictionary<int, SortedSet<int>>();
        // Width of each (core, buffer) in bytes, which is the highest byte index seen plus one.
        // For example channels [000]..[127] give 128 bytes, or 32 event slots.
        var bufBytes  = new Dictionary<(int, int), int>();

        foreach (string name in mdf.ChannelsDb.Keys)
        {
            Match m = BufChannelRe.Match(name);
            if (!m.Success) continue;
            int core = int.Parse(m.Groups[1].Value, inv);
            int buf  = int.Parse(m.Groups[2].Value, inv);
            int byIdx= int.Parse(m.Groups[3].Value, inv);
            if (!coresBufs.TryGetValue(core, out var bufSet))
                coresBufs[core] = bufSet = new SortedSet<int>();
            bufSet.Add(buf);
            // Math.Max makes the width independent of the order in which channels are enumerated.
            bufBytes[(core, buf)] = Math.Max(bufBytes.TryGetValue((core, buf), out int old) ? old : 0, byIdx + 1);
        }

        foreach (var kv in bufBytes.OrderBy(kv => kv.Key.Item1).ThenBy(kv => kv.Key.Item2))
            Out($"  c{kv.Key.Item1}_b{kv.Key.Item2}: {kv.Value} bytes ({kv.Value / 4} events max)");

        // This check runs before the core filter, so a filter that removes every core returns an
        // empty result instead of throwing.
        if (coresBufs.Count == 0)
            throw new InvalidOperationException("No Buf_data_cN_bM channels found — is this an EventBuffer recording?");

        // Filter to requested cores.
        if (options.Cores is { Count: > 0 } requestedCores)
        {
            // Requested cores that are missing only produce a warning; extraction continues with
            // the cores that are available.
            var missingRequested = requestedCores.Where(c => !coresBufs.ContainsKey(c)).Distinct().OrderBy(c => c).ToList();
            if (missingRequested.Count > 0)
                Out($"  WARNING: --cores [{string.Join(", ", missingRequested)}] not found in MDF (available: [{string.Join(", ", coresBufs.Keys)}])");

            var toRemove = coresBufs.Keys.Where(c => !requestedCores.Contains(c)).ToList();
            foreach (int c in toRemove) coresBufs.Remove(c);
        }

        // The total number of byte channels across the kept cores drives progress from 2% to 95%
        // as each buffer is read.
        long totalChannels = coresBufs.Sum(kv => (long)kv.Value.Sum(b => bufBytes[(kv.Key, b)]));
        long processed = 0;
        var outputFiles = new List<string>();
        var outputCores = new List<int>();

        // ---- Step 2: process one core at a time ----
        foreach ((int core, SortedSet<int> bufSet) in coresBufs)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var events   = new List<RawEvent>();
            var swapMarkers = new List<SwapMarker>();

            foreach (int buf in bufSet)
            {
                cancellationToken.ThrowIfCancellationRequested();

                string prefix  = $"Buf_data_c{core}_b{buf}";
                int nBytes = bufBytes[(core, buf)];

                Pct(2.0 + 93.0 * processed / Math.Max(totalChannels, 1), $"Reading core {core} buffer {buf} ({nBytes} channels)");

                // Byte [000] supplies the acquisition timestamps used for all columns; every other
                // column is indexed by the same acquisition position i.
                var t0Sig  = mdf.Get($"{prefix}[000]");
                double[] timestamps = t0Sig.Timestamps;
                double[] samples0   = t0Sig.Samples;

                // The fill index of each acquisition: how many 4-byte events the buffer held.
                double[] bufIdxArr = mdf.Get($"Buf_idx_c{core}_b{buf}").Samples;

                var byteCols = new double[nBytes][];
                byteCols[0] = samples0;
                for (int bi = 1; bi < nBytes; bi++)
                    byteCols[bi] = mdf.Get($"{prefix}[{bi.ToString("000", inv)}]").Samples;
                processed += nBytes;

                // Taking the minimum over every array keeps the indexing below within the shortest
                // channel.
                int nAcq = Math.Min(timestamps.Length, bufIdxArr.Length);
                foreach (var col in byteCols) nAcq = Math.Min(nAcq, col.Length);

                // acqBuf is reused for every acquisition. The previous content is kept in a
                // separate acqSlice copy because acqBuf is overwritten.
                var acqBuf = new byte[nBytes];
                byte[]? prevAcqBuf = null;
                int     prevBufIdx = 0;
                var staleFrames = new List<int>();

                for (int i = 0; i < nAcq; i++)
                {
                    for (int bi = 0; bi < nBytes; bi++)
                        acqBuf[bi] = (byte)byteCols[bi][i];

                    int    bufIdx   = (int)bufIdxArr[i];
                    // Each event takes 4 bytes, and nRead clamps to the buffer width. For example
                    // a fill index of 40 on a 128-byte buffer gives nUse 160 and nRead 128.
                    int    nUse     = bufIdx * 4;
                    int    nRead    = Math.Min(nUse, nBytes);
                    byte[] acqSlice = acqBuf[..nRead].ToArray();

                    // An acquisition is stale when it has the same nonzero fill count and
                    // identical bytes as the last accepted one. A fill count of 0 is never stale,
                    // so empty acquisitions still get a swap marker.
                    if (prevAcqBuf is not null && nUse > 0 && nUse == prevBufIdx * 4 && acqSlice.AsSpan().SequenceEqual(prevAcqBuf))
                    {
                        staleFrames.Add(i);
                        continue;   // the events were decoded with the previous read
                    }
                    prevAcqBuf = acqSlice;
                    prevBufIdx = bufIdx;

                    // The reference is set one wrap period before the acquisition time, so the
                    // events of this read are resolved forward from that point.
                    long ts32 = (long)(timestamps[i] * StmHz) - StmWrap;
                    // Marks where this acquisition's events start, so the code can tell whether
                    // any were decoded.
                    int  tsStart = events.Count;

                    // The loop steps one word at a time; a trailing partial word is ignored.
                    for (int off = 0; off + 4 <= nRead; off += 4)
                    {
                        uint raw = BinaryPrimitives.ReadUInt32LittleEndian(acqSlice.AsSpan(off, 4));
                        // All-zero words are empty slots.
                        if (raw == 0) continue;

                        // Word layout: bits 0–22 hold the low tick bits, bits 23–30 the task ID
                        // and bit 31 the transition.
                        long tsLow = raw & 0x7F_FFFF;
                        byte frame = (byte)((raw >> 23) & 0xFF);
                        byte trans = (byte)((raw >> 31) & 1);

                        // Rounding plus the correction below gives the first tick at or after ts32
                        // whose low 23 bits equal tsLow. For example ts32 = 10,000,000 and tsLow =
                        // 1,000,000 give 9,000,000/8,388,608 ≈ 1.07, which rounds to 1, so ts =
                        // 9,388,608. That is below ts32, so one wrap is added to give 17,777,216.
                        long offsetSts = (long)Math.Round((ts32 - tsLow) / (double)StmWrap);
                        long ts = offsetSts * StmWrap + tsLow;
                        if (ts < ts32) ts += StmWrap;
                        events.Add(new RawEvent(ts, frame, trans, (ushort)buf));
                        // Each event becomes the reference for the next one, so stamps within one
                        // acquisition never decrease. Consecutive events must therefore be less
                        // than one wrap apart.
                        ts32 = ts;
                    }

                    // Stamp swap marker at the timestamp of this acquisition's last
                    // decoded event; fall back to the CPU wall-clock timestamp if
                    // the acquisition contained no events.
                    long swapTs = events.Count > tsStart ? events[^1].Ts32 : (long)(timestamps[i] * StmHz);
                    // One marker is recorded per accepted acquisition. The fallback time is not
                    // shifted back by a wrap, unlike ts32.
                    swapMarkers.Add(new SwapMarker(swapTs, (uint)bufIdx, (ushort)buf));
                }

                // Per-buffer capture summary (use all acquisitions, including
                // stale ones that still carry real timing information).
                LogBufferSummary(Out, core, buf, nAcq, timestamps, bufIdxArr, staleFrames);
            }

            // ---- Build sorted event list ----
            var sortedEvents = events.OrderBy(e => e.Ts32).ToList();

            // Exclusion runs after sorting and compares the byte TaskId against the integer set.
            if (excludedTids.Count > 0)
                sortedEvents = sortedEvents.Where(e => !excludedTids.Contains(e.TaskId)).ToList();

            // A core with no remaining events produces no file and no statistics, and it is left
            // out of the result.
            if (sortedEvents.Count == 0) continue;

            // t0 is the first kept event, and every time written to the file is an offset from it.
            long t0 = sortedEvents[0].Ts32;

            // ---- Cutoff filter ----
            if (options.Cutoff.HasValue)
            {
                // Cutoff is in ticks relative to t0. For example a cutoff of 100,000,000 keeps the
                // first second.
                long cutoffTs32 = t0 + options.Cutoff.Value;
                sortedEvents = sortedEvents.Where(e => e.Ts32 < cutoffTs32).ToList();
                if (sortedEvents.Count == 0)
                {
                    Out($"  (all events filtered by --cutoff on core {core})");
                    continue;
                }
            }

            // Deduplicate: keep highest buf_idx per timestamp.
            var swapDedup = new Dictionary<long, SwapMarker>();
            foreach (var sm in swapMarkers)
            {
                // The strict comparison keeps the first-added marker when two markers have the
                // same fill index.
                if (!swapDedup.TryGetValue(sm.Ts32, out var prev) || sm.BufIdx > prev.BufIdx)
                    swapDedup[sm.Ts32] = sm;
            }
            var sortedSwap = swapDedup.Values.OrderBy(s => s.Ts32).ToList();

            if (options.Cutoff.HasValue)
            {
                long cut = options.Cutoff.Value;
                // Markers are cut by the same offset from t0 as the events. Markers earlier than
                // t0 have negative offsets and pass this filter.
                sortedSwap = sortedSwap.Where(s => s.Ts32 - t0 < cut).ToList();
            }

            int    nEvents   = sortedEvents.Count;
            int    nSwap     = sortedSwap.Count;
            double totalSecs = (sortedEvents[^1].Ts32 - t0) / (double)StmHz;
            // Capacity in events of the widest buffer on this core; for example 128 bytes gives
            // 32.
            int    maxBufIdx = bufSet.Max(b => bufBytes.TryGetValue((core, b), out int n) ? n : 0) / 4;

            // ---- Write EVTB file ----
            string outPath = Path.GetFullPath(Path.Combine(options.OutputDirectory, $"core{core}_events.bin"));
            // Any existing file is overwritten; writes go through a 64 KiB buffer.
            using (var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            using (var bw = new BinaryWriter(fs))
            {
                // The header is 16 bytes: magic, version, core, capacity, record count and
                // duration. BinaryWriter writes every field little-endian.
                bw.Write("EVTB"u8.ToArray());
                bw.Write((byte)4);                      // EVTB v4
                // The cast keeps only the low byte of the core number.
                bw.Write((byte)core);
                bw.Write((ushort)(maxBufIdx & 0xFFFF));
                // The record count covers both events and swap markers.
                bw.Write((uint)(nEvents + nSwap));
                bw.Write((float)totalSecs);

                // All events are written before any marker, and each group is sorted within
                // itself. Every record is 16 bytes: int64 tick offset, task, transition, buffer
                // and a uint32.
                foreach (var e in sortedEvents)
                {
                    bw.Write(e.Ts32 - t0);
                    bw.Write(e.TaskId);
                    bw.Write(e.Transition);
                    bw.Write(e.Buf);
                    // The last field is zero for events; markers store their fill index there.
                    bw.Write((uint)0);
                }
                foreach (var s in sortedSwap)
                {
                    bw.Write(s.Ts32 - t0);
                    bw.Write((byte)0);             // task_id = 0 (no real task uses this)
                    bw.Write((byte)2);             // transition = 2 = swap marker
                    bw.Write(s.Buf);
                    bw.Write(s.BufIdx);
                }
            }

            outputFiles.Add(outPath);
            outputCores.Add(core);

            Out($"  -> core{core}_events.bin  {nEvents.ToString("N0", inv)} events  {nSwap.ToString("N0", inv)} swap markers  {totalSecs.ToString("0.000", inv)}s");
            Out("");

            // Statistics are computed from the kept events only, without swap markers.
            LogTaskStatistics(Out, core, sortedEvents, t0, taskInfo);
        }

        Pct(100, "Extraction finished");
        // Files and Cores are parallel lists in ascending core order, the order of the
        // SortedDictionary.
        return new MdfExtractResult { Files = outputFiles, Cores = outputCores };
    }

    // ------------------------------------------------------------------
    // Per-buffer capture summary: frame count, period, missing/stale frames.
    // ------------------------------------------------------------------

    private static void LogBufferSummary(
        Action<string> log,
        int core, int buf, int nAcq,
        double[] timestamps, double[] bufIdx,
        List<int> staleFrames)
    {
        // The summary is built from the acquisition timestamps alone. It flags gaps longer than
        // 1.5 times the median interval and lists the stale acquisitions found by Run.
        var inv = CultureInfo.InvariantCulture;
        if (nAcq == 0)
        {
            log($"  Core {core}  Buf {buf}: 0 acq");
            return;
        }

        // Interval in ms between consecutive acquisitions; Math.Max keeps the length non-negative.
        var deltas = new double[Math.Max(nAcq - 1, 0)];
        for (int i = 0; i < deltas.Length; i++)
            deltas[i] = (timestamps[i + 1] - timestamps[i]) * 1000.0;
        double medianDelta = Median(deltas);
        // For example a 10 ms median gives a 15 ms threshold, so a 30 ms interval is flagged with
        // a ratio of about 3. With a single acquisition the median is NaN, the NaN comparisons are
        // false, and no gaps are flagged.
        double gapThreshold = medianDelta * 1.5;
        var missingGaps = new List<int>();
        for (int i = 0; i < deltas.Length; i++)
            if (deltas[i] > gapThreshold)
                missingGaps.Add(i);

        var extras = new List<string>();
        if (missingGaps.Count > 0)
            extras.Add($"*** {missingGaps.Count} MISSING FRAME(S)");
        if (staleFrames.Count > 0)
            extras.Add($"*** {staleFrames.Count} STALE FRAME(S)");
        string extraStr = extras.Count > 0
            ? "  " + string.Join("  ", extras)
            : "";

        log($"  Core {core}  Buf {buf}: {nAcq} acq" +
            $"  t={timestamps[0].ToString("0.0000", inv)}s..{timestamps[nAcq - 1].ToString("0.0000", inv)}s" +
            $"  dt={medianDelta.ToString("0.0", inv)}ms{extraStr}");

        // Each gap is reported at the acquisition that comes before it.
        foreach (int i in missingGaps)
            log($"    missing frame at t={timestamps[i].ToString("0.0000", inv)}s  " +
                $"dt={deltas[i].ToString("0.0", inv)}ms  " +
                $"(~{(deltas[i] / medianDelta).ToString("0", inv)} missed frames)");

        // Each index is the repeated acquisition that was skipped, not the one it matched.
        foreach (int i in staleFrames)
            log($"    stale frame   at t={timestamps[i].ToString("0.0000", inv)}s  " +
                $"buf_idx={(int)bufIdx[i]}  (identical to previous)");
    }

    /// <summary>
    /// Returns NaN for an empty array and sorts a clone, so the caller's order is kept. For example
    /// [4,1,3,2] sorts to 1,2,3,4, which gives (2+3)/2 = 2.5.
    /// </summary>
    private static double Median(double[] values)
    {
        if (values.Length == 0) return double.NaN;
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        int n = sorted.Length;
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }

    // ------------------------------------------------------------------
    // Per-task runtime/period statistics via EvtbStatistics.
    // ------------------------------------------------------------------

    private static void LogTaskStatistics(
        Action<string> log,
        int core,
        List<RawEvent> events,
        long t0,
        Dictionary<int, TaskInfo> taskInfo)
    {
        var inv = CultureInfo.InvariantCulture;

        // Times are rebased to t0 and the last field is zero, matching the event records in the
        // file.
        var evtbEvents = events
            .Select(e => new EvtbEvent(e.Ts32 - t0, e.TaskId, e.Transition, e.Buf, 0))
            .ToList();

        // The events are wrapped in a single-core container with zero capacity and duration, so
        // only the event list feeds the statistics.
        var tempCore = new EvtbCore(
            coreId:            (byte)core,
            version:           4,
            capacity:          0,
            durationSec:       0,
            events:            evtbEvents);

        var stats = EvtbStatistics.Compute(
            new[] { tempCore },
            taskInfo,
            range: null);

        // The header widths match the row format below, so the columns line up.
        string header =
            $"  {"ID",4}  {"Count",5}  {"Meas ms",8}  {"Exp ms",7}  {"Delta us",8}  " +
            $"{"Jitter us",9}  {"Skew us",8}  {"RT us",8}  {"RT std",6}  {"Class",-10}  " +
            $"{"!Stop",5}  {"!Start",6}  Name";
        log(header);
        log("  " + new string('-', header.Length));

        foreach (var ts in stats.OrderBy(s => s.TaskId))
        {
            // A missing expected period or delta is printed as a dash padded to the column width.
            string expStr   = ts.ExpectedPeriodMs.HasValue
                ? ts.ExpectedPeriodMs.Value.ToString("0.0", inv).PadLeft(7)
                : "      -";
            string deltaStr = ts.PeriodDeltaUs.HasValue
                ? ts.PeriodDeltaUs.Value.ToString("+0.00;-0.00", inv).PadLeft(8)
                : "       -";
            string classStr = ts.IsPeriodic ? "PERIODIC" : "APERIODIC";
            // Tasks that have orphans get a marker after their name.
            string orphan   = ts.HasOrphans ? " !!!" : "";

            log($"  {ts.TaskId,4}  {ts.ActivationCount,5}  {ts.MeanPeriodMs.ToString("0.000", inv),8}  " +
                $"{expStr}  {deltaStr}  {ts.PeriodJitterUs.ToString("0.00", inv),9}  " +
                $"{ts.MaxSkewUs.ToString("0.00", inv),8}  {ts.MeanRuntimeUs.ToString("0.00", inv),8}  " +
                $"{ts.RuntimeStdUs.ToString("0.00", inv),6}  {classStr,-10}  " +
                $"{ts.MissingStop,5}  {ts.MissingStart,6}  {ts.Name}{orphan}");
        }
        log("");
    }
}
