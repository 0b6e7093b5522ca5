using System.Text;

namespace TMAnalyzer.Importers.Hcp4.Tests;

/// <summary>One channel of a test MDF 3 data group; Linear is (factor, offset) for a CC block.</summary>
public sealed record MdfChannel(string Name, ushort DataType, ushort Bits, ushort BitOffset,
    bool Master = false, (double Factor, double Offset)? Linear = null);

/// <summary>A data group with one channel group; ChannelGroups above 1 marks it unsorted.</summary>
public sealed record MdfGroup(IReadOnlyList<MdfChannel> Channels, int RecordSize, IReadOnlyList<byte[]> Records,
    ushort ChannelGroups = 1);

/// <summary>Writes small MDF 3 files: id block, HD, then per group DG, CG, CNs, CCs and the records.</summary>
public static class Mdf3Writer
{
    /// <summary>
    /// The event tick field is 23 bits, 8_388_608 ticks, about 83.9 ms at 100_000 ticks per ms. A
    /// default Recording runs from 50 to about 152.5 ms and wraps it once.
    /// </summary>
    public const long Wrap = 1 << 23;

    /// <summary>The tasks of the test recordings: id, name, core, period (ms, 0 = event triggered), offset (ms), runtime (ms).</summary>
    public static readonly (int Id, string Name, int Core, double Period, double Offset, double Runtime)[] Tasks =
    [
        (1, "OsTask_C0_FG1_5ms_Fast", 0, 5, 0.2, 0.6),
        (2, "OsTask_C0_FG2_10ms_Mid", 0, 10, 1.5, 1.2),
        (3, "OsTask_C0_Irq_CanRx", 0, 0, 3.1, 0.3),
        (4, "OsTask_C1_FG1_20ms_Slow", 1, 20, 0.5, 2.5),
    ];

    public static void Write(string path, IReadOnlyList<MdfGroup> groups, string version = "3.30")
    {
        using var w = new BinaryWriter(File.Create(path));
        // The id block is 24 ASCII bytes of file id, version and program, 4 zero bytes, the
        // version as a uint16 (3.30 gives 330), and padding to 64 bytes.
        w.Write(Encoding.ASCII.GetBytes("MDF     " + version.PadRight(8) + "tests   "));
        w.Write(new byte[4]);
        w.Write((ushort)(int)Math.Round(double.Parse(version, System.Globalization.CultureInfo.InvariantCulture) * 100));
        w.Write(new byte[34]);
        // Positions are computed first so blocks can link forward to blocks not yet written. The
        // sizes here must match the writes below.
        List<long> at = [];
        long pos = 64 + 208;
        foreach (MdfGroup g in groups)
        {
            at.Add(pos);
            // Per group: DG 28, CG 30, 228 per CN, 62 per linear channel's CC, then the records.
            pos += 28 + 30 + 228 * g.Channels.Count + 62 * g.Channels.Count(c => c.Linear != null) + g.RecordSize * g.Records.Count;
        }
        Block(w, "HD", 208);
        // With no groups, the first-DG link is zero.
        w.Write((uint)(at.Count > 0 ? at[0] : 0));
        w.Write(new byte[200]);
        for (int gi = 0; gi < groups.Count; gi++)
        {
            MdfGroup g = groups[gi];
            long cg = at[gi] + 28, cn = cg + 30, cc = cn + 228 * g.Channels.Count;
            long data = cc + 62 * g.Channels.Count(c => c.Linear != null);
            Block(w, "DG", 28);
            w.Write((uint)(gi + 1 < at.Count ? at[gi + 1] : 0));
            w.Write((uint)cg);
            w.Write(0u);
            w.Write((uint)data);
            // A channel group count above 1 makes the reader treat the group as unsorted.
            w.Write(g.ChannelGroups);
            w.Write((ushort)0);
            w.Write(0u);
            Block(w, "CG", 30);
            w.Write(0u);
            w.Write((uint)cn);
            w.Write(0u);
            w.Write((ushort)0);
            w.Write((ushort)g.Channels.Count);
            w.Write((ushort)g.RecordSize);
            w.Write((uint)g.Records.Count);
            w.Write(0u);
            // CCs follow all CNs in channel order, so each linear channel's link is 62 past the
            // previous one.
            long nextCc = cc;
            for (int ci = 0; ci < g.Channels.Count; ci++)
            {
                MdfChannel c = g.Channels[ci];
                Block(w, "CN", 228);
                w.Write((uint)(ci + 1 < g.Channels.Count ? cn + 228 * (ci + 1) : 0));
                w.Write((uint)(c.Linear != null ? nextCc : 0));
                nextCc += c.Linear != null ? 62 : 0;
                w.Write(new byte[12]);
                w.Write((ushort)(c.Master ? 1 : 0));
                // PadRight does not truncate: a name longer than 32 ASCII chars would shift every
                // later block.
                w.Write(Encoding.ASCII.GetBytes(c.Name.PadRight(32, '\0')));
                w.Write(new byte[128]);
                w.Write(c.BitOffset);
                w.Write(c.Bits);
                w.Write(c.DataType);
                w.Write(new byte[2 + 24 + 10]);
            }
            foreach ((double factor, double offset) in g.Channels.Where(c => c.Linear != null).Select(c => c.Linear!.Value))
            {
                Block(w, "CC", 62);
                w.Write(new byte[38]);
                // Formula type 0 with two parameters, offset then factor, read as factor × raw +
                // offset.
                w.Write((ushort)0);
                w.Write((ushort)2);
                w.Write(offset);
                w.Write(factor);
            }
            foreach (byte[] record in g.Records)
                w.Write(record);
        }
    }

    /// <summary>
    /// Each block header is the two-char id plus its total size: 4 bytes.
    /// </summary>
    private static void Block(BinaryWriter w, string id, ushort size)
    {
        w.Write(Encoding.ASCII.GetBytes(id));
        w.Write(size);
    }

    /// <summary>An event word: the tick modulo 2^23, the task id from bit 23, the transition in bit 31.</summary>
    public static uint Word(long tick, int taskId, int transition) =>
        (uint)(tick % Wrap) | (uint)taskId << 23 | (uint)transition << 31;

    /// <summary>
    /// One EventBuffer buffer: master time (float64 s), Buf_idx_cN_bM (uint16) and the bytes
    /// Buf_data_cN_bM[000..]; each read is its time and the event words it holds.
    /// </summary>
    public static MdfGroup Buffer(int core, int buf, int slots, IEnumerable<(double Time, uint[] Words)> reads)
    {
        // A record is float64 time, a uint16 word count at byte 8, then slots × 4 bytes, each byte
        // its own channel from bit 80.
        List<MdfChannel> channels = [new("time", 3, 64, 0, Master: true), new($"Buf_idx_c{core}_b{buf}", 0, 16, 64)];
        for (int i = 0; i < slots * 4; i++)
            channels.Add(new($"Buf_data_c{core}_b{buf}[{i:000}]", 0, 8, (ushort)((10 + i) * 8)));
        List<byte[]> records = [];
        foreach ((double time, uint[] words) in reads)
        {
            byte[] record = new byte[10 + slots * 4];
            BitConverter.TryWriteBytes(record.AsSpan(0), time);
            BitConverter.TryWriteBytes(record.AsSpan(8), (ushort)words.Length);
            // Only the first slots words fit; bytes past the written words stay zero.
            for (int i = 0; i < words.Length; i++)
                BitConverter.TryWriteBytes(record.AsSpan(10 + 4 * i), words[i]);
            records.Add(record);
        }
        return new MdfGroup(channels, 10 + slots * 4, records);
    }

    /// <summary>
    /// An EventBuffer recording of <see cref="Tasks"/> on the given cores, <paramref name="ms"/> long:
    /// two buffers per core read in turn every 5 ms, the first events 50 ms (plus shiftMs) in.
    /// Read number <paramref name="drop"/> (from 1) is left out; read number <paramref name="stale"/> is read twice.
    /// </summary>
    public static void Recording(string path, int[] cores, double ms = 100, double shiftMs = 0, int? drop = null, int? stale = null)
    {
        List<MdfGroup> groups = [];
        foreach (int core in cores)
        {
            List<(long Tick, int Tid, int Tr)> events = [];
            foreach (var t in Tasks.Where(t => t.Core == core))
            {
                // Event-triggered tasks (period 0) repeat every 7.3 ms.
                double step = t.Period > 0 ? t.Period : 7.3;
                for (double s = t.Offset; s < ms; s += step)
                {
                    // Ticks are 100_000 per ms, and every event is shifted 50 ms plus shiftMs in.
                    events.Add(((long)Math.Round((s + 50 + shiftMs) * 100_000), t.Id, 0));
                    events.Add(((long)Math.Round((s + t.Runtime + 50 + shiftMs) * 100_000), t.Id, 1));
                }
            }
            // Tuples sort by tick first, so each read's words come out in time order.
            events.Sort();
            List<(double, uint[])>[] reads = [[], []];
            // An event at or before this bound is never read; every task offset is above zero, so
            // none sits on it.
            long previous = (long)Math.Round((50 + shiftMs) * 100_000);
            // Reads run 10 ms past ms, so the ends of the last jobs are still read; with ms = 100
            // this is k = 1..22.
            for (int k = 1; k * 5 <= ms + 10; k++)
            {
                // Read k is 17 ticks past 50 + shiftMs + 5k ms. It takes the events after the
                // previous read, up to and including this tick.
                long at = (long)Math.Round((50 + shiftMs + 5 * k) * 100_000) + 17;
                uint[] words = [.. events.Where(e => previous < e.Tick && e.Tick <= at).Select(e => Word(e.Tick, e.Tid, e.Tr))];
                // previous also advances for a dropped read, so its events are lost rather than
                // moved to the next read.
                previous = at;
                if (k != drop)
                    reads[k % 2].Add((at / 1e8, words));
                if (k == stale)
                    reads[k % 2].Add(((at + 250_000) / 1e8, words));
            }
            groups.Add(Buffer(core, 0, 16, reads[0]));
            groups.Add(Buffer(core, 1, 16, reads[1]));
        }
        Write(path, groups);
    }

    public static void TaskMap(string path) =>
        File.WriteAllLines(path, ["task,id", .. Tasks.Select(t => $"{t.Name},{t.Id}")]);
}
