/*
 * Checks EvtbStatistics.Compute on a hand-built core: activation counts, period and runtime means
 * and spreads, orphan starts and stops, and the periodic class judged against the period in each
 * task name, over the whole core and within a tick range.
 */
namespace TMAnalyzer.Importers.Hcp4.Tests;

public class EvtbStatisticsTests
{
    [Fact]
    public void Computes_period_jitter_runtime_orphans_and_the_periodic_class_per_task()
    {
        List<EvtbEvent> events =
        [
            .. Evtb.Core(0, (1, Evtb.Every(5, 4), 20_000), (2, Evtb.Every(6, 4), 10_000)).Events,
            new(250_000, 1, 1, 0, 0),     // a stop without its start
            new(2_000_000, 1, 0, 0, 0),   // a start that never stops
            new(0, 3, 0, 0, 0), new(10_000, 3, 1, 0, 0),
            new(100_000, 3, 0, 0, 0), new(120_000, 3, 1, 0, 0),
            new(300_000, 3, 0, 0, 0), new(330_000, 3, 1, 0, 0),
            new(310_000, 0, 2, 0, 16),    // swap markers do not count
        ];
        var core = new EvtbCore(0, 4, 16, 1, [.. events.OrderBy(e => e.Ts)]);
        var tasks = Evtb.Tasks((1, "OsTask_C0_FG1_5ms_A"), (2, "OsTask_C0_FG2_10ms_B"), (3, "Irq_C"));

        Dictionary<int, EvtbTaskStatistic> stats = EvtbStatistics.Compute([core], tasks).ToDictionary(s => s.TaskId);

        EvtbTaskStatistic t1 = stats[1];
        // T1 starts at 0, 5, 10, 15 and 20 ms: 5 activations at a steady 5 ms. Only the four
        // paired runs of 20_000 ticks count toward the 200 µs runtime.
        Assert.Equal((5, 5.0, 0.0, 200.0), (t1.ActivationCount, t1.MeanPeriodMs, t1.PeriodJitterUs, t1.MeanRuntimeUs));
        Assert.Equal((1, 1, true, true), (t1.MissingStop, t1.MissingStart, t1.HasOrphans, t1.IsPeriodic));
        Assert.False(stats[2].IsPeriodic);   // 6 ms measured against 10 ms named
        Assert.Equal(-4000.0, stats[2].PeriodDeltaUs);
        EvtbTaskStatistic t3 = stats[3];
        // T3 starts at 0, 1 and 3 ms, so periods of 1 and 2 ms average 1.5 ms. Its runtimes of
        // 100, 200 and 300 µs give a mean of 200 and a sample spread of 100.
        Assert.Equal((150_000.0, 200.0, 100.0), (t3.MeanPeriodTicks, t3.MeanRuntimeUs, t3.RuntimeStdUs));
        // The sample deviation of 1 ms and 2 ms periods is about 0.7071 ms. The largest distance
        // from the mean, 0.5 ms, is the skew.
        Assert.Equal(707.1, t3.PeriodJitterUs, 1);
        Assert.Equal(500.0, t3.MaxSkewUs);
        Assert.Null(t3.ExpectedPeriodMs);
        Assert.False(t3.IsPeriodic);
        // Starts count within 400_000..2_000_000 with both ends included: T1 at 5, 10, 15 and 20
        // ms, and T2 at 6, 12 and 18 ms. T3 has no start there and gets no row.
        Assert.Equal([(1, 4), (2, 3)], EvtbStatistics.Compute([core], tasks, (400_000, 2_000_000)).Select(s => (s.TaskId, s.ActivationCount)));
    }
}
