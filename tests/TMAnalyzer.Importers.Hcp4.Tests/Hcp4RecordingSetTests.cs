/*
 * Tests merging recordings and suggesting their alignment. Rec0 holds core 0, and Rec1 holds cores
 * 2 and 1 out of order; each takes an offset in ticks. Merge shifts each recording's events by its
 * offset, sorts the cores by id, joins the task maps, and reports the overlap as Coverage. It
 * warns when the recordings do not overlap, and a core found in two recordings is an error.
 */
namespace TMAnalyzer.Importers.Hcp4.Tests;

public class Hcp4RecordingSetTests
{
    private static readonly Dictionary<int, TaskInfo> Tasks0 = Evtb.Tasks((1, "OsTask_C0_FG1_5ms_A"), (2, "OsTask_C0_FG2_10ms_B"));
    private static readonly Dictionary<int, TaskInfo> Tasks1 = Evtb.Tasks((4, "OsTask_C1_FG1_20ms_C"), (6, "OsTask_C1_FG2_10ms_D"));

    private static Hcp4Recording Rec0(long offset = 0) => new("rec0",
        [Evtb.Core(0, (1, Evtb.Every(5, 8), 1_000), (2, Evtb.Every(10, 4, 100_000), 1_000))], Tasks0) { OffsetTicks = offset };

    private static Hcp4Recording Rec1(long offset = 0) => new("rec1",
        [Evtb.Core(2, (4, Evtb.Every(20, 2, 3_800_000), 1_000)), Evtb.Core(1, (6, Evtb.Every(10, 4, 3_900_000), 1_000))],
        Tasks1) { OffsetTicks = offset };

    [Fact]
    public void Merge_applies_the_offsets_orders_the_cores_and_refuses_a_core_in_two_recordings()
    {
        Hcp4RecordingSet.MergeResult merged = Hcp4RecordingSet.Merge([Rec1(-1_000_000), Rec0()]);

        Assert.Equal([0, 1, 2], merged.Cores.Select(c => (int)c.CoreId));
        // Core 2's first start, 3_800_000, shifted by -1_000_000.
        Assert.Equal(2_800_000, merged.Cores[2].Events[0].Ts);
        Assert.Equal(0, merged.Cores[0].Events[0].Ts);
        Assert.Equal([1, 2, 4, 6], merged.TaskInfo.Keys.Order());
        // Coverage runs from the latest start, rec1's 2_800_000, to the earliest end, rec0's last
        // T1 stop at 35 ms plus 1_000 ticks.
        Assert.Equal((2_800_000, 3_501_000), merged.Coverage);
        Assert.Empty(merged.Warnings);

        // With +10_000_000, rec1 begins after rec0 has ended.
        Assert.Contains("do not overlap", Hcp4RecordingSet.Merge([Rec0(), Rec1(10_000_000)]).Warnings.Single());
        var error = Assert.Throws<InvalidOperationException>(() => Hcp4RecordingSet.Merge([Rec0(), Rec0()]));
        Assert.Contains("core 0 is in both \"rec0\" and \"rec0\"", error.Message);
    }

    [Fact]
    public void Alignment_takes_the_hyperperiod_recording_as_reference_and_shifts_by_the_shared_period()
    {
        Hcp4Recording rec0 = Rec0(), rec1 = Rec1();

        Assert.Same(rec1, Hcp4Alignment.FindReference([rec0, rec1]));   // it holds the 20 ms task
        Hcp4Alignment.Suggestion suggestion = Hcp4Alignment.Suggest(rec1, rec0)!;

        // rec0's longest task (T2, 10 ms) is matched with rec1's 10 ms task T6, not its longest T4;
        // their first starts are 38 ms apart, which modulo 10 ms is the nearer -2 ms.
        Assert.Equal((2, 6, 1_000_000), (suggestion.OtherTaskId, suggestion.ReferenceTaskId, suggestion.PeriodTicks));
        Assert.Equal(-200_000, suggestion.OffsetTicks);
    }
}
