/*
 * Tests Hcp4Pipeline.Run, which cuts the cores' jobs into windows one hyperperiod long, writing
 * one window file each and a project JSON. The anchor is the task with the longest period in its
 * name, here T2 at 10 ms, and each window runs from one of its releases to the next. Job offsets
 * inside a window count from the window start. GLIWA tasks are left out of the windows but listed
 * in the project as background tasks.
 */
using Newtonsoft.Json.Linq;
using TMAnalyzer.Core.Importers;

namespace TMAnalyzer.Importers.Hcp4.Tests;

public class Hcp4PipelineTests
{
    private static readonly Dictionary<int, TaskInfo> TaskInfo = Evtb.Tasks(
        (1, "OsTask_C0_FG1_5ms_Fast"),
        (2, "OsTask_C0_FG2_10ms_Mid"),
        (4, "GLIWA_C0_FG1_5ms_Trace"),
        (5, "OsTask_C1_Irq_Can"));

    [Fact]
    public void Slices_the_jobs_into_hyperperiod_windows_anchored_at_the_anchor_task()
    {
        using var dir = new TempDir();
        EvtbCore core0 = Evtb.Core(0,
            (1, Evtb.Every(5, 8, 10_000), 20_000),
            (2, Evtb.Every(10, 4), 50_000),
            (4, Evtb.Every(5, 8), 1_000));
        EvtbCore core1 = Evtb.Core(1, (5, [3 * Evtb.Ms, 23 * Evtb.Ms], 7_000));

        ImportResult result = Hcp4Pipeline.Run([core0, core1], TaskInfo, dir.Path, null, null, default);

        Assert.Equal(3, result.BinFiles.Count);   // four anchor releases, three windows
        var (hyperperiod, jobs) = Evtb.ReadWindow(result.BinFiles[0]);
        Assert.Equal(10, hyperperiod);
        // T1's starts at 0.1 and 5.1 ms become offsets of 10_000 and 510_000 ticks from the window
        // start at 0.
        Assert.Equal([(10_000u, 30_000u), (510_000u, 530_000u)], jobs[1]);
        Assert.Equal([(0u, 50_000u)], jobs[2]);
        // Core 1's T5 at 3 ms lands in the first window; its second start, at 23 ms, falls in the
        // third.
        Assert.Equal([(300_000u, 307_000u)], jobs[5]);
        Assert.False(jobs.ContainsKey(4));   // GLIWA tasks are left out
        // The second window, 10 to 20 ms, holds no T5 job.
        Assert.Equal([1, 2], Evtb.ReadWindow(result.BinFiles[1]).Jobs.Keys.Order());
        Assert.Equal([(300_000u, 307_000u)], Evtb.ReadWindow(result.BinFiles[2]).Jobs[5]);

        JObject project = JObject.Parse(File.ReadAllText(result.ProjectFile!));
        // The project's hyperperiod is in seconds: 10 ms is 0.01.
        Assert.Equal(0.01, (double)project["hyperperiod"]!);
        JArray tasks = (JArray)project["sharedData"]!["tasklist"]!;
        // The task list is indexed by id from 0 to 5, so id 3, which is not in the map, is an
        // Empty placeholder.
        Assert.Equal(6, tasks.Count);
        Assert.Equal("Empty", (string)tasks[3]["type"]!);
        // T1 and T2 appear in every window, so neither is pseudo-periodic.
        Assert.False((bool)tasks[1]["pseudoPeriodic"]!);
        Assert.False((bool)tasks[2]["pseudoPeriodic"]!);
        Assert.True((bool)tasks[5]["pseudoPeriodic"]!);   // event-triggered
        Assert.True((bool)tasks[4]["isBackground"]!);
    }

    [Fact]
    public void A_periodic_task_missing_from_most_windows_is_pseudo_periodic()
    {
        using var dir = new TempDir();
        EvtbCore core = Evtb.Core(0, (1, Evtb.Every(5, 2, 10_000), 20_000), (2, Evtb.Every(10, 4), 50_000));

        ImportResult result = Hcp4Pipeline.Run([core], TaskInfo, dir.Path, null, null, default);

        JArray tasks = (JArray)JObject.Parse(File.ReadAllText(result.ProjectFile!))["sharedData"]!["tasklist"]!;
        // T1 starts only twice, both times in the first of three windows.
        Assert.True((bool)tasks[1]["pseudoPeriodic"]!);
        Assert.False((bool)tasks[2]["pseudoPeriodic"]!);
    }

    [Fact]
    public void An_anchor_task_with_fewer_than_two_activations_cannot_be_sliced()
    {
        using var dir = new TempDir();
        // T2's 10 ms name still makes it the anchor, but a single release cannot bound a window.
        EvtbCore core = Evtb.Core(0, (1, Evtb.Every(5, 8), 20_000), (2, Evtb.Every(10, 1), 50_000));

        var error = Assert.Throws<InvalidOperationException>(
            () => Hcp4Pipeline.Run([core], TaskInfo, dir.Path, null, null, default));
        Assert.Contains("Task 2 has fewer than 2 activations", error.Message);
    }
}
