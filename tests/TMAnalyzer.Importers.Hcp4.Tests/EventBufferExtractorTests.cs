/*
 * Tests MdfExtractor on recordings written by Mdf3Writer: one EVTB file per core, events decoded
 * from the two alternating buffers, swap markers, task statistics and the log. The Extract helper
 * writes the shared task map and runs the extractor into out, with optional exclusion, core subset
 * and cutoff. It returns the result together with the collected log lines joined by newlines.
 */
namespace TMAnalyzer.Importers.Hcp4.Tests;

public class EventBufferExtractorTests
{
    private static async Task<(MdfExtractResult Result, string Log)> Extract(TempDir dir, string mdf,
        string? exclude = null, int[]? cores = null, long? cutoff = null)
    {
        string taskMap = dir.File("tasks.csv");
        Mdf3Writer.TaskMap(taskMap);
        List<string> log = [];
        MdfExtractResult result = await MdfExtractor.RunAsync(new MdfExtractorOptions
        {
            MdfPath = mdf, TaskMapCsv = taskMap, OutputDirectory = dir.File("out"),
            Exclude = exclude, Cores = cores, Cutoff = cutoff,
        }, null, log.Add, default);
        return (result, string.Join("\n", log));
    }

    [Fact]
    public async Task Writes_one_EVTB_file_per_core_with_events_swap_markers_and_task_statistics()
    {
        using var dir = new TempDir();
        Mdf3Writer.Recording(dir.File("rec.mdf"), [0, 1]);

        var (result, log) = await Extract(dir, dir.File("rec.mdf"));

        Assert.Equal([0, 1], result.Cores);
        EvtbCore core0 = EvtbFile.Read(result.Files[0]);
        // Capacity 16 matches the slot count each buffer is written with.
        Assert.Equal((0, 4, 16), (core0.CoreId, core0.Version, core0.Capacity));
        // Transitions 0 and 1 are task starts and stops; 2 marks a buffer swap.
        List<EvtbEvent> events = [.. core0.Events.Where(e => e.Transition < 2)];
        Assert.Equal(new EvtbEvent(0, 1, 0, 1, 0), events[0]);   // T1 starts first, at 50.2 ms, read from buffer 1
        Assert.Contains(new EvtbEvent(130_000, 2, 0, 1, 0), events);   // T2 at 51.5 ms
        Assert.Equal(20, events.Count(e => e.TaskId == 1 && e.Transition == 0));
        // In 100 ms, T1 (5 ms) starts 20 times and T2 (10 ms) 10 times. The event task T3, every
        // 7.3 ms from 3.1 ms, starts 14 times. Each start has a stop.
        Assert.Equal(2 * 20 + 2 * 10 + 2 * 14, events.Count);
        List<EvtbEvent> swaps = [.. core0.Events.Where(e => e.Transition == 2)];
        // Reads come every 5 ms up to 110 ms, 22 in all, and each adds one swap marker.
        Assert.Equal(22, swaps.Count);
        Assert.Equal([0, 1], swaps.Select(s => (int)s.Buf).Distinct().Order());
        // Core 1 runs only T4.
        Assert.Equal(4, EvtbFile.Read(result.Files[1]).Events.Where(e => e.Transition < 2).Select(e => e.TaskId).Distinct().Single());
        // Buffer 1 takes the odd-numbered reads, 11 of the 22.
        Assert.Contains("Core 0  Buf 1: 11 acq", log);
        // T1: 20 activations, a 5 ms period both measured and named, the written 0.6 ms as a 600
        // µs runtime, and the periodic class.
        Assert.Matches(@"\s1\s+20\s+5\.000\s+5\.0\s+\+0\.00\s+0\.00\s+0\.00\s+600\.00\s+0\.00\s+PERIODIC", log);
        // T3's name carries no period, so its expected-period columns show a dash.
        Assert.Matches(@"\s3\s+14\s+7\.300\s+-\s+-.*APERIODIC", log);
    }

    [Fact]
    public async Task Exclude_cores_and_cutoff_filter_the_extraction()
    {
        using var dir = new TempDir();
        Mdf3Writer.Recording(dir.File("rec.mdf"), [0, 1]);

        var (excluded, log) = await Extract(dir, dir.File("rec.mdf"), exclude: "2 canrx");
        Assert.Equal([1], EvtbFile.Read(excluded.Files[0]).Events.Where(e => e.Transition < 2).Select(e => (int)e.TaskId).Distinct());
        // Exclusion takes ids and name fragments: 2 picks T2 and canrx matches T3.
        Assert.Contains("Excluding 2 task(s): T2(OsTask_C0_FG2_10ms_Mid), T3(OsTask_C0_Irq_CanRx)", log);
        var (_, commasLog) = await Extract(dir, dir.File("rec.mdf"), exclude: "2,canrx");   // the comma-separated form
        Assert.Contains("Excluding 2 task(s): T2(OsTask_C0_FG2_10ms_Mid), T3(OsTask_C0_Irq_CanRx)", commasLog);

        var (subset, subsetLog) = await Extract(dir, dir.File("rec.mdf"), cores: [1, 5]);
        Assert.Equal([1], subset.Cores);
        // A requested core missing from the MDF is warned about and skipped rather than failing
        // the run.
        Assert.Contains("WARNING: --cores [5] not found in MDF (available: [0, 1])", subsetLog);

        // The cutoff is in ticks from the first event; 10 ms keeps only T1's starts at 0 and 5 ms.
        var (cut, _) = await Extract(dir, dir.File("rec.mdf"), cutoff: 10 * Evtb.Ms);
        List<EvtbEvent> events = EvtbFile.Read(cut.Files[0]).Events;
        Assert.All(events, e => Assert.True(e.Ts < 10 * Evtb.Ms));
        Assert.Equal(2, events.Count(e => e.TaskId == 1 && e.Transition == 0));
    }

    [Fact]
    public async Task Logs_missing_and_stale_frames()
    {
        using var dir = new TempDir();
        Mdf3Writer.Recording(dir.File("rec.mdf"), [0], drop: 6, stale: 9);

        var (result, log) = await Extract(dir, dir.File("rec.mdf"));

        // Buffer 0 takes the even reads 2 to 22, 10 ms apart. Dropping read 6 (80 ms) leaves a 20
        // ms gap after the read at 70 ms.
        Assert.Contains("Core 0  Buf 0: 10 acq  t=0.0600s..0.1600s  dt=10.0ms  *** 1 MISSING FRAME(S)", log);
        Assert.Contains("missing frame at t=0.0700s  dt=20.0ms  (~2 missed frames)", log);
        // Buffer 1 has its 11 odd reads plus read 9 written again 2.5 ms later, at 97.5 ms, with
        // the same words.
        Assert.Contains("Core 0  Buf 1: 12 acq  t=0.0550s..0.1550s  dt=10.0ms  *** 1 STALE FRAME(S)", log);
        Assert.Contains("stale frame   at t=0.0975s  buf_idx=4  (identical to previous)", log);
        List<EvtbEvent> events = [.. EvtbFile.Read(result.Files[0]).Events.Where(e => e.Transition < 2)];
        // The repeated read carries read 9's words, yet no event appears twice.
        Assert.Equal(events.Distinct().Count(), events.Count);   // the stale read adds no events again
    }
}
