/*
 * Checks that TaskMap.Load builds a map of TaskInfo keyed by task id from a comma-separated task
 * list and from a tab-separated system.txt. Each test writes its input into a TempDir that is
 * deleted when the test ends.
 */
namespace TMAnalyzer.Importers.Hcp4.Tests;

public class TaskMapTests
{
    [Fact]
    public void Csv_skips_the_header_and_parses_period_and_core_from_the_name()
    {
        using var dir = new TempDir();
        string path = dir.File("tasks.csv");
        // The header and the line without a comma must be left out, while " 7" with a leading
        // space still parses.
        File.WriteAllLines(path, ["task,id", "OsTask_C1_FG1_10ms_Mid, 7", "OsTask_C0_FG2_2s_Slow,8", "Irq_Can,9", "broken line"]);

        Dictionary<int, TaskInfo> map = TaskMap.Load(path);

        Assert.Equal([7, 8, 9], map.Keys.Order());
        Assert.Equal(("OsTask_C1_FG1_10ms_Mid", 10.0, 1), (map[7].Name, map[7].PeriodMs, map[7].Core));
        // A seconds token is scaled to milliseconds, so 2s gives 2000.0.
        Assert.Equal(2000.0, map[8].PeriodMs);
        // A name with no period or C<n> token gives a null period and core 0.
        Assert.Null(map[9].PeriodMs);
        Assert.Equal(0, map[9].Core);
        // CSV rows carry no priority, so each entry keeps 0.
        Assert.All(map.Values, t => Assert.Equal(0, t.Priority));
    }

    [Fact]
    public void System_txt_reads_seven_tab_separated_columns_with_the_priority()
    {
        using var dir = new TempDir();
        string path = dir.File("system.txt");
        File.WriteAllLines(path,
        [
            "name\tid\ta\tb\tc\tprio\td",
            "OsTask_C2_FG1_5ms_Fast\t3\tx\tx\tx\t12\tx",
            "OsTask_C0_Bg\t4\tx\tx\tx\t-1\tx",
            "too\tfew\tcolumns",
        ]);

        Dictionary<int, TaskInfo> map = TaskMap.Load(path);

        // The three-column row is dropped.
        Assert.Equal([3, 4], map.Keys.Order());
        Assert.Equal((5.0, 2, 12), (map[3].PeriodMs!.Value, map[3].Core, map[3].Priority));
        // A listed priority of -1 is stored as 0.
        Assert.Equal(0, map[4].Priority);
    }
}
