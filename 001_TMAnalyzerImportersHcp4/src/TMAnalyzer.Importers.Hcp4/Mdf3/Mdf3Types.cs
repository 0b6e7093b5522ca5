namespace TMAnalyzer.Importers.Hcp4.Mdf3;

/// <summary>
/// One reconstructed numeric channel: its samples and their time axis.
/// </summary>
public sealed class Mdf3Signal
{
    public required string Name { get; init; }
    public required double[] Timestamps { get; init; }
    public required double[] Samples { get; init; }

    /// <summary>
    /// Length follows Samples only; Timestamps is not checked to be the same length.
    /// </summary>
    public int Length => Samples.Length;
}

/// <summary>
/// The conversion between raw values and physical units. Only the linear
/// conversion type is applied, as <c>raw × A + B</c>; any other type leaves
/// values unchanged.
/// </summary>
public sealed record Mdf3Conversion(ushort Type, double A, double B)
{
    public const ushort Linear = 0;
    public const ushort None = 0xFFFF;

    /// <summary>True when applying this conversion changes no value.</summary>
    public bool IsIdentity => Type != Linear || (A == 1.0 && B == 0.0);

    /// <summary>
    /// Non-linear types, such as None (0xFFFF), return raw unchanged. For example, A=0.5 and B=10
    /// turn raw 4 into 12.
    /// </summary>
    public double Apply(double raw)
    {
        if (IsIdentity) return raw;
        var v = raw * A;
        if (B != 0.0) v += B;
        return v;
    }
}

public sealed class Mdf3Channel
{
    public required string Name { get; init; }
    public required ushort ChannelType { get; init; }
    public required ushort DataType { get; init; }
    public required ushort BitCount { get; init; }
    public required ushort StartBit { get; init; }
    /// <summary>
    /// This value counts bytes and BitOffset scales it by 8. StartBit 3 with a byte offset of 2
    /// gives bit 19.
    /// </summary>
    public required ushort AdditionalByteOffset { get; init; }
    public Mdf3Conversion? Conversion { get; init; }

    /// <summary>
    /// A ChannelType of 1 is the only thing that marks the master channel.
    /// </summary>
    public bool IsMaster => ChannelType == 1;

    /// <summary>Absolute position of this channel's value inside one record.</summary>
    public int BitOffset => StartBit + AdditionalByteOffset * 8;

    public override string ToString() => $"{Name} type={DataType} bits={BitCount} @bit {BitOffset}";
}

public sealed class Mdf3Group
{
    public required int Index { get; init; }
    public required uint Cycles { get; init; }
    public required ushort RecordSize { get; init; }
    public required ushort RecordId { get; init; }
    public required ushort RecordIdLen { get; init; }
    public required long DataAddress { get; init; }
    public required bool Sorted { get; init; }
    public required IReadOnlyList<Mdf3Channel> Channels { get; init; }
    public required int MasterIndex { get; init; }

    /// <summary>Raw record block.</summary>
    internal byte[]? Records;
}
