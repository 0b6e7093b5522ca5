/*
 * Opens an MDF 3.x recording, walks its whole block tree once while it is being constructed, and
 * then decodes single channels into arrays of doubles when they are asked for. The constructor
 * checks the 64-byte id block, and ParseBlocks then follows the linked HD, DG, CG and CN blocks.
 * It turns each channel group into an Mdf3Group and indexes every channel name in _channelsDb. Get
 * and GetRaw pick a group and a channel. LoadRecords reads and caches that group's whole data
 * block, and Decode extracts one channel's column from it, applying the channel's conversion only
 * for physical values.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace TMAnalyzer.Importers.Hcp4.Mdf3;

/// <summary>
/// Reader for MDF 3.x recordings (e.g. <c>EventBuffer</c>).
/// </summary>
/// <remarks>
/// <para>64-byte id block ("MDF     ", format "3.xx"), then HD / DG / CG / CN / CC / TX blocks.</para>
/// </remarks>
public sealed class Mdf3File : IDisposable
{
    /// <summary>
    /// Opened by the constructor and kept open until Dispose. Every block and record read positions
    /// it at an absolute file address first.
    /// </summary>
    private readonly FileStream _stream;
    private readonly List<Mdf3Group> _groups = new();
    /// <summary>
    /// Maps each name to its (group index, channel index) pairs in parse order. A name seen in
    /// several groups, or twice in one group, gets several entries.
    /// </summary>
    private readonly Dictionary<string, List<(int group, int index)>> _channelsDb = new(StringComparer.Ordinal);

    private Mdf3File(string path)
    {
        Path = path;
        // The 64 KiB buffer suits the many small block reads. FileShare.Read still lets other
        // readers open the file.
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 16);

        Span<byte> header = stackalloc byte[64];
        // The id block starts at file offset 0 and is 64 bytes long. ReadExactly throws if the
        // file is shorter.
        ReadExactly(0, header);

        // The 8-byte magic must match exactly, including its trailing spaces.
        string magic = Encoding.ASCII.GetString(header[..8]);
        if (magic != "MDF     ")
        {
            throw new InvalidDataException($"{System.IO.Path.GetFileName(path)}: not an MDF file (magic '{magic.Trim()}').");
        }

        // The version is taken from the 16-bit field at offset 28. Only when that field is zero is
        // the text version at offsets 8 to 16 parsed instead.
        Version = BinaryPrimitives.ReadUInt16LittleEndian(header[28..30]);
        if (Version == 0 && double.TryParse(Encoding.ASCII.GetString(header[8..16]).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ver))
        {
            Version = (int)Math.Round(ver * 100); // "3.30    " -> 330
        }

        // Version 400 and above, that is any 4.x file, is rejected before any block is parsed.
        if (Version >= 400)
        {
            throw new NotSupportedException(
                $"{System.IO.Path.GetFileName(path)} is MDF {Version / 100.0:0.00}. This importer reads the MDF 3.x "
                + "EventBuffer recordings; MDF 4.x EventBuffer recordings are not supported.");
        }

        // Any non-zero value in the 16-bit field at offset 24 means big endian. Decode uses this
        // only for data types outside 9 to 16.
        DefaultBigEndian = BinaryPrimitives.ReadUInt16LittleEndian(header[24..26]) != 0;
        // Parsing the whole tree here means later lookups need only the in-memory groups and the
        // name index.
        ParseBlocks();
    }

    /// <summary>Opens and parses the recording.</summary>
    public static Mdf3File Open(string path) => new(path);

    /// <summary>Full path of the recording file.</summary>
    public string Path { get; }

    /// <summary>MDF version x100 (e.g. 330 for "3.30").</summary>
    public int Version { get; }

    /// <summary><c>True</c> when the file declares the Motorola (big endian) byte order in its id block.</summary>
    public bool DefaultBigEndian { get; }

    /// <summary>The data groups found in the file.</summary>
    public IReadOnlyList<Mdf3Group> Groups => _groups;

    /// <summary>
    /// The ChannelsDb: channel name to all its <c>(group index, channel index)</c> occurrences, across all
    /// data groups (ordinal, case sensitive). One name may map to several occurrences.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<(int group, int index)>> ChannelsDb
        => _channelsDb.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<(int, int)>)kv.Value, StringComparer.Ordinal);

    /// <summary>True when a channel with this name exists in any data group.</summary>
    public bool Contains(string name) => _channelsDb.ContainsKey(name);

    /// <summary>All occurrences of a channel name across the data groups (empty when it does not exist).</summary>
    public IReadOnlyList<(int group, int index)> Occurrences(string name)
        => _channelsDb.TryGetValue(name, out List<(int, int)>? occurrences) ? occurrences : Array.Empty<(int, int)>();

    // ------------------------------------------------------------------
    // Block parsing
    // ------------------------------------------------------------------

    private void ParseBlocks()
    {
        // The HD block directly follows the 64-byte id block. Its pointer at offset 4 is the first
        // DG block, and a zero pointer means the file has no groups.
        byte[] hd = ReadBlock(64, "HD");
        uint first = BinaryPrimitives.ReadUInt32LittleEndian(hd.AsSpan(4));

        // Each DG links to the next one through offset 4, and the chain ends at address 0.
        for (long dgAddr = first; dgAddr != 0; )
        {
            byte[] dg = ReadBlock(dgAddr, "DG");
            uint next = BinaryPrimitives.ReadUInt32LittleEndian(dg.AsSpan(4));
            uint firstCg = BinaryPrimitives.ReadUInt32LittleEndian(dg.AsSpan(8));
            uint dataAddr = BinaryPrimitives.ReadUInt32LittleEndian(dg.AsSpan(16));
            // The value at offset 20 and the record id length belong to the DG, so every channel
            // group of this DG shares them when Sorted is derived below.
            ushort sorted = BinaryPrimitives.ReadUInt16LittleEndian(dg.AsSpan(20));
            ushort recordIdLen = BinaryPrimitives.ReadUInt16LittleEndian(dg.AsSpan(22));

            Mdf3Group? group = null;
            long cgAddr = firstCg;
            while (cgAddr != 0)
            {
                byte[] cg = ReadBlock(cgAddr, "CG");
                uint nextCg = BinaryPrimitives.ReadUInt32LittleEndian(cg.AsSpan(4));
                uint firstCn = BinaryPrimitives.ReadUInt32LittleEndian(cg.AsSpan(8));
                ushort recordId = BinaryPrimitives.ReadUInt16LittleEndian(cg.AsSpan(16));
                ushort recordSize = BinaryPrimitives.ReadUInt16LittleEndian(cg.AsSpan(20));
                uint cycles = BinaryPrimitives.ReadUInt32LittleEndian(cg.AsSpan(22));

                List<Mdf3Channel> channels = new();
                int masterIndex = -1;
                long cnAddr = firstCn;
                // CN blocks are chained through offset 4. The list order becomes the channel index
                // used everywhere else.
                while (cnAddr != 0)
                {
                    byte[] cn = ReadBlock(cnAddr, "CN");
                    Mdf3Channel channel = ParseChannel(cn);
                    // Only the first channel flagged as master becomes the group's time base. Any
                    // later master stays an ordinary channel.
                    if (channel.IsMaster && masterIndex < 0)
                    {
                        masterIndex = channels.Count;
                    }

                    channels.Add(channel);
                    cnAddr = BinaryPrimitives.ReadUInt32LittleEndian(cn.AsSpan(4));
                }

                // Every CG becomes its own Mdf3Group, and all of them share the DG's data address.
                // Sorted requires the DG value at offset 20 to be 0 or 1 and no record ids, and
                // LoadRecords refuses any group where it is false.
                group = new Mdf3Group
                {
                    Index = _groups.Count,
                    Cycles = cycles,
                    RecordSize = recordSize,
                    RecordId = recordId,
                    RecordIdLen = recordIdLen,
                    DataAddress = dataAddr,
                    Sorted = sorted <= 1 && recordIdLen == 0,
                    Channels = channels,
                    MasterIndex = masterIndex,
                };
                _groups.Add(group);

                // The stored index is the position in this group's Channels list, which is the
                // same index that Get(int, int) and GetRaw take.
                for (int i = 0; i < channels.Count; i++)
                {
                    if (!_channelsDb.TryGetValue(channels[i].Name, out List<(int, int)>? occurrences))
                    {
                        _channelsDb[channels[i].Name] = occurrences = new List<(int, int)>();
                    }

                    occurrences.Add((group.Index, i));
                }

                cgAddr = nextCg;
            }

            dgAddr = next;
        }
    }

    /// <summary>
    /// Reads the CN fields at fixed byte offsets from the block start, then loads the optional long
    /// name and conversion blocks they point to.
    /// </summary>
    private Mdf3Channel ParseChannel(byte[] cn)
    {
        ReadOnlySpan<byte> block = cn;
        uint ccAddr = BinaryPrimitives.ReadUInt32LittleEndian(block[8..]);
        ushort channelType = BinaryPrimitives.ReadUInt16LittleEndian(block[24..]);

        ReadOnlySpan<byte> shortName = block.Slice(26, 32);
        ushort bitOffset = BinaryPrimitives.ReadUInt16LittleEndian(block[186..]);
        ushort bitCount = BinaryPrimitives.ReadUInt16LittleEndian(block[188..]);
        ushort dataType = BinaryPrimitives.ReadUInt16LittleEndian(block[190..]);

        // These two fields are read only when the block is long enough to hold them, so shorter CN
        // blocks parse with both set to zero.
        long longNameAddr = block.Length >= 222 ? BinaryPrimitives.ReadUInt32LittleEndian(block[218..]) : 0;
        ushort additionalByteOffset = block.Length >= 228 ? BinaryPrimitives.ReadUInt16LittleEndian(block[226..]) : (ushort)0;

        // Prefer the long name from a TX block, else the fixed-size short name.
        string name = longNameAddr != 0
            ? ReadText(longNameAddr)
            : Encoding.Latin1.GetString(shortName).Trim(new[] { ' ', '\t', '\n', '\r', '\0' });

        Mdf3Conversion? conversion = null;
        // A zero CC pointer leaves Conversion null, which Decode treats like an identity.
        if (ccAddr != 0)
        {
            byte[] cc = ReadBlock(ccAddr, "CC");
            ushort ccType = BinaryPrimitives.ReadUInt16LittleEndian(cc.AsSpan(42));
            // Only a linear conversion in a block of at least 62 bytes gets its two parameters
            // from offsets 46 and 54. Every other type keeps its type code, paired with the fixed
            // values 1 and 0.
            if (ccType == Mdf3Conversion.Linear && cc.Length >= 62)
            {
                double p1 = BinaryPrimitives.ReadDoubleLittleEndian(cc.AsSpan(46));
                double p2 = BinaryPrimitives.ReadDoubleLittleEndian(cc.AsSpan(54));
                conversion = new Mdf3Conversion(Mdf3Conversion.Linear, p2, p1);
            }
            else
            {
                conversion = new Mdf3Conversion(ccType, 1, 0);
            }
        }

        return new Mdf3Channel
        {
            Name = name,
            ChannelType = channelType,
            DataType = dataType,
            BitCount = bitCount,
            StartBit = bitOffset,
            AdditionalByteOffset = additionalByteOffset,
            Conversion = conversion,
        };
    }

    private string ReadText(long addr)
    {
        byte[] tx = ReadBlock(addr, "TX");
        // The text follows the 4-byte block header and is cut at the first NUL, so any padding
        // after it is dropped.
        ReadOnlySpan<byte> text = tx.AsSpan(4);
        int nul = text.IndexOf((byte)0);
        if (nul >= 0)
        {
            text = text[..nul];
        }

        string s;
        try
        {
            // The strict decoder throws on invalid bytes, which is what lets the catch fall back
            // to Latin-1.
            s = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(text);
        }
        catch (DecoderFallbackException)
        {
            s = Encoding.Latin1.GetString(text); // text that is not valid UTF-8 is read as Latin-1
        }

        return s.Trim([' ', '\r', '\t', '\n']);
    }

    /// <summary>
    /// Every MDF 3 block starts with a two-character id and a 16-bit total size. The header is read
    /// first so that the whole block, header included, can be fetched by a second read from the
    /// same address.
    /// </summary>
    private byte[] ReadBlock(long addr, string expectedId)
    {
        Span<byte> head = stackalloc byte[4];
        ReadExactly(addr, head);

        string id = Encoding.ASCII.GetString(head[..2]);
        if (id != expectedId)
        {
            throw new InvalidDataException($"{System.IO.Path.GetFileName(Path)}: expected {expectedId} block at 0x{addr:X}, found '{id}'.");
        }

        int total = BinaryPrimitives.ReadUInt16LittleEndian(head[2..]);
        // A declared size below 4 is raised to 4, so the returned array always contains at least
        // the header.
        if (total < 4)
        {
            total = 4;
        }

        byte[] block = new byte[total];
        ReadExactly(addr, block);
        return block;
    }

    private void ReadExactly(long addr, Span<byte> buffer)
    {
        // All reads share one stream position, so each read sets it first. Stream.ReadExactly
        // throws EndOfStreamException rather than returning fewer bytes.
        _stream.Position = addr;
        _stream.ReadExactly(buffer);
    }

    // ------------------------------------------------------------------
    // Signal access
    // ------------------------------------------------------------------

    /// <summary>
    /// Loads a channel as a physical-unit signal. <paramref name="name"/> must occur exactly once,
    /// otherwise use <see cref="Occurrences(string)"/> with <see cref="Get(int, int)"/>.
    /// </summary>
    public Mdf3Signal Get(string name)
    {
        // Looking up by name works only when the name is unambiguous. Zero matches throw
        // KeyNotFoundException, and several matches throw with every (group, index) pair listed.
        IReadOnlyList<(int group, int index)> occurrences = Occurrences(name);
        if (occurrences.Count == 0)
        {
            throw new KeyNotFoundException($"Channel '{name}' not found in {System.IO.Path.GetFileName(Path)}.");
        }

        if (occurrences.Count > 1)
        {
            throw new InvalidOperationException(
                $"Multiple occurrences for channel \"{name}\": {string.Join(", ", occurrences.Select(o => $"({o.group}, {o.index})"))}.");
        }

        return Get(occurrences[0].group, occurrences[0].index);
    }

    /// <summary>Loads a channel by index as a physical-unit signal.</summary>
    public Mdf3Signal Get(int groupIndex, int channelIndex)
    {
        Mdf3Group group = _groups[groupIndex];
        Mdf3Channel channel = group.Channels[channelIndex];
        // The records are loaded once per group, and the sample column and the master column are
        // both decoded from that same array.
        byte[] records = LoadRecords(group);

        double[] samples = Decode(group, channel, records, physical: true);
        // Without a master channel the timestamps are zeros, one for each sample.
        double[] timestamps = group.MasterIndex >= 0
            ? Decode(group, group.Channels[group.MasterIndex], records, physical: true)
            : new double[samples.Length];

        return new Mdf3Signal { Name = channel.Name, Timestamps = timestamps, Samples = samples };
    }

    /// <summary>The raw (unscaled) values of a channel by index - no timestamps, no conversion applied.</summary>
    public double[] GetRaw(int groupIndex, int channelIndex)
    {
        Mdf3Group group = _groups[groupIndex];
        // With physical set to false, the conversion is skipped, but the type and bounds checks in
        // Decode still apply.
        return Decode(group, group.Channels[channelIndex], LoadRecords(group), physical: false);
    }

    private byte[] LoadRecords(Mdf3Group group)
    {
        // Records stay cached on the group, so later channels from the same group cost no file
        // read.
        if (group.Records != null)
        {
            return group.Records;
        }

        if (!group.Sorted)
        {
            throw new NotSupportedException(
                $"{System.IO.Path.GetFileName(Path)}: data group of '{group.Channels.FirstOrDefault()?.Name}' is unsorted (several channel groups "
                + "with record ids); this reader only handles sorted data groups.");
        }

        // The product is computed in 64 bits, so it cannot overflow before the size check. For
        // example, 1,000,000 cycles of 24-byte records need 24,000,000 bytes.
        ulong byteCount = (ulong)group.Cycles * group.RecordSize;
        if (byteCount > int.MaxValue)
        {
            throw new NotSupportedException("Channel group data exceeds 2 GB.");
        }

        byte[] data = new byte[(int)byteCount];
        // With zero cycles the array is empty and the file is not touched.
        if (byteCount > 0)
        {
            ReadExactly(group.DataAddress, data);
        }

        group.Records = data;
        return data;
    }

    /// <summary>
    /// Decodes one channel's column out of a sorted recording's data block. The byte order follows the CN
    /// data type (9-12 big endian, 13-16 little endian), otherwise the file's default byte order.
    /// </summary>
    private double[] Decode(Mdf3Group group, Mdf3Channel channel, byte[] records, bool physical)
    {
        // An empty group yields an empty array before any type or bounds check runs.
        int rows = (int)group.Cycles;
        double[] output = new double[rows];
        if (rows == 0)
        {
            return output;
        }

        int recordSize = group.RecordSize;
        int offset = channel.BitOffset;
        // The bit position is split into a byte and a bit within that byte. For example, offset 19
        // gives firstByte 2 and shift 3.
        int firstByte = offset >> 3;
        int shift = offset & 7;
        int bits = channel.BitCount;
        ushort dataType = channel.DataType;

        // Types 9 to 12 are forced to big endian and 13 to 16 to little endian. Any other type
        // follows the id block's byte order.
        bool bigEndian = dataType is >= 9 and <= 12 ? true : dataType is >= 13 and <= 16 ? false : DefaultBigEndian;
        bool isSingle = dataType is 2 or 11 or 15;
        bool isDouble = dataType is 3 or 12 or 16;
        bool isSigned = dataType is 1 or 10 or 14;
        // Every type outside these sets, and so outside the integer and float families, throws
        // just below.
        bool isIntegral = dataType <= 1 || dataType is 9 or 10 or 13 or 14;

        if (!isSingle && !isDouble && !isIntegral)
        {
            throw new NotSupportedException($"Channel '{channel.Name}' has data type {dataType} (string / byte array), which has no numeric samples.");
        }

        // For example, shift 3 with 12 bits gives (3 + 12 + 7) >> 3 = 2 bytes.
        int spanBytes = (shift + bits + 7) >> 3; // bytes one sample touches (after byte alignment)
        // Checking the span once against the record size keeps every row's read inside its own
        // record, and therefore inside the records array.
        if (firstByte + spanBytes > recordSize)
        {
            throw new InvalidDataException($"Channel '{channel.Name}' extends past its {recordSize}-byte record.");
        }

        Mdf3Conversion? conversion = channel.Conversion;
        bool applyConversion = physical && conversion is { IsIdentity: false };

        // Byte order cannot matter for a single aligned byte, so it is copied directly.
        if (isIntegral && !isSigned && bits == 8 && shift == 0)
        {
            // Fast path: contiguous unsigned byte channels.
            for (int row = 0, source = firstByte; row < rows; row++, source += recordSize)
            {
                output[row] = records[source];
            }
        }
        else if (isDouble && bits == 64 && shift == 0)
        {
            // Only byte-aligned 64-bit doubles take this path. Other float widths or bit offsets
            // reach the final throw.
            for (int row = 0, source = firstByte; row < rows; row++, source += recordSize)
            {
                output[row] = bigEndian
                    ? BinaryPrimitives.ReadDoubleBigEndian(records.AsSpan(source, 8))
                    : BinaryPrimitives.ReadDoubleLittleEndian(records.AsSpan(source, 8));
            }
        }
        else if (isSingle && bits == 32 && shift == 0)
        {
            // Only byte-aligned 32-bit singles take this path.
            for (int row = 0, source = firstByte; row < rows; row++, source += recordSize)
            {
                output[row] = bigEndian
                    ? BinaryPrimitives.ReadSingleBigEndian(records.AsSpan(source, 4))
                    : BinaryPrimitives.ReadSingleLittleEndian(records.AsSpan(source, 4));
            }
        }
        else if (isIntegral)
        {
            // Values wider than 64 bits cannot fit the ulong result built below.
            if (bits > 64)
            {
                throw new NotSupportedException($"Channel '{channel.Name}': {bits}-bit integers are not supported.");
            }

            // For 12 bits the mask is 0xFFF. The 64-bit case is written out because shifting by 64
            // and subtracting 1 is avoided.
            UInt128 mask = bits == 64 ? ulong.MaxValue : ((UInt128)1 << bits) - 1;
            // A sample can touch up to 9 bytes (shift 7 plus 64 bits), which is more than a ulong
            // holds. That is why the bytes are assembled as a UInt128 in a 16-byte buffer.
            Span<byte> chunk = stackalloc byte[16];
            for (int row = 0, source = firstByte; row < rows; row++, source += recordSize)
            {
                // Clearing the buffer makes the bytes beyond spanBytes zero, so no data from the
                // previous row leaks into the high bits.
                chunk.Clear();
                records.AsSpan(source, spanBytes).CopyTo(chunk);
                if (bigEndian)
                {
                    // Reversing only the touched bytes turns a big-endian sample into
                    // little-endian order before the shift and mask.
                    chunk[..spanBytes].Reverse();
                }

                ulong value = (ulong)((BinaryPrimitives.ReadUInt128LittleEndian(chunk) >> shift) & mask);
                // A signed value with its top bit set is sign-extended. For example, 12 bits
                // holding 0xFFE has bit 0x800 set and becomes -2.
                output[row] = isSigned && bits < 64 && (value & ((ulong)1 << (bits - 1))) != 0
                    ? (long)value | (long)(~0UL << bits)
                    : isSigned ? (long)value : value;
            }
        }
        else
        {
            throw new NotSupportedException($"Channel '{channel.Name}': {bits}-bit floating point at bit {shift} is not supported.");
        }

        // The conversion runs after the raw values are decoded, once for each row, and only for
        // physical reads with a non-identity conversion.
        if (applyConversion)
        {
            Mdf3Conversion scale = conversion!;
            for (int row = 0; row < rows; row++)
            {
                output[row] = scale.Apply(output[row]);
            }
        }

        return output;
    }

    /// <summary>Closes the underlying file stream.</summary>
    public void Dispose() => _stream.Dispose();
}
