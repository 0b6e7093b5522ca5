namespace TMAnalyzer.Importers.Hcp4.Tests;

/// <summary>Builds EVTB cores and task maps in memory and reads the Simple window files back.</summary>
public static class Evtb
{
    /// <summary>
    /// Ticks per millisecond, so one tick is 10 ns.
    /// </summary>
    public const long Ms = 100_000;

    /// <summary>A core whose task <paramref name="tid"/> runs at each start for <paramref name="runtime"/> ticks.</summary>
    public static EvtbCore Core(byte coreId, params (int Tid, long[] Starts, long Runtime)[] tasks)
    {
        List<EvtbEvent> events = [];
        foreach ((int tid, long[] starts, long runtime) in tasks)
        {
            foreach (long start in starts)
            {
                // Transition 0 marks the start and 1 the end, with both read from buffer 0.
                events.Add(new EvtbEvent(start, (byte)tid, 0, 0, 0));
                events.Add(new EvtbEvent(start + runtime, (byte)tid, 1, 0, 0));
            }
        }
        return new EvtbCore(coreId, 4, 0, 1, [.. events.OrderBy(e => e.Ts)]);
    }

    /// <summary>Starts at offset, offset + period, ... (count of them), in ticks.</summary>
    public static long[] Every(long periodMs, int count, long offset = 0) =>
        [.. Enumerable.Range(0, count).Select(k => offset + k * periodMs * Ms)];

    /// <summary>A task map of the given tasks, loaded by TaskMap from a CSV.</summary>
    public static Dictionary<int, TaskInfo> Tasks(params (int Id, string Name)[] tasks)
    {
        using var dir = new TempDir();
        // One "name,id" line per task, with no header.
        File.WriteAllLines(dir.File("tasks.csv"), tasks.Select(t => $"{t.Name},{t.Id}"));
        return TaskMap.Load(dir.File("tasks.csv"));
    }

    /// <summary>Reads a Simple window file: its hyperperiod and each task's (offset, end) pairs.</summary>
    public static (int HyperperiodMs, Dictionary<int, List<(uint Offset, uint End)>> Jobs) ReadWindow(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        // The two 16-bit header values are checked, the hyperperiod is read, and the following
        // 32-bit field is skipped.
        Assert.Equal(4944, reader.ReadInt16());
        Assert.Equal(1, reader.ReadInt16());
        int hyperperiod = reader.ReadInt32();
        reader.ReadInt32();
        Dictionary<int, List<(uint, uint)>> jobs = [];
        // The rest of the file is blocks of task id, job count and that many (offset, end) pairs.
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            int tid = reader.ReadInt32();
            uint count = reader.ReadUInt32();
            jobs[tid] = [.. Enumerable.Range(0, (int)count).Select(_ => (reader.ReadUInt32(), reader.ReadUInt32()))];
        }
        return (hyperperiod, jobs);
    }
}
