/*
 * Tests Mdf3File on files built by Mdf3Writer. Each test group has a float64 master time in bytes
 * 0 to 7 and two 12-byte records, and the extra channels read bytes 8 to 11, so every value can be
 * traced by hand. The tests cover linear conversion, byte order, name lookup across groups, and
 * the files and layouts that Open or Get turn down.
 */
using TMAnalyzer.Importers.Hcp4.Mdf3;

namespace TMAnalyzer.Importers.Hcp4.Tests;

public class Mdf3FileTests
{
    private static MdfGroup Group(ushort channelGroups = 1, params MdfChannel[] extra) => new(
        [new("t", 3, 64, 0, Master: true), .. extra],
        12,
        [[.. BitConverter.GetBytes(0.5), 10, 0, 0x01, 0x02], [.. BitConverter.GetBytes(1.5), 20, 0, 0x03, 0x04]],
        channelGroups);

    [Fact]
    public void Get_applies_the_linear_conversion_GetRaw_does_not_and_big_endian_data_types_are_swapped()
    {
        using var dir = new TempDir();
        Mdf3Writer.Write(dir.File("a.mdf"), [Group(1, new MdfChannel("speed", 0, 16, 64, Linear: (0.5, 100)), new MdfChannel("be", 9, 16, 80))]);

        using Mdf3File mdf = Mdf3File.Open(dir.File("a.mdf"));

        Mdf3Signal speed = mdf.Get("speed");
        // speed reads bytes 8 and 9 as little-endian 16-bit values, 10 and 20; 0.5 × 10 + 100 =
        // 105.
        Assert.Equal([105.0, 110.0], speed.Samples);
        Assert.Equal([0.5, 1.5], speed.Timestamps);
        Assert.Equal([10.0, 20.0], mdf.GetRaw(0, 1));
        // be reads bytes 10 and 11 in swapped order: 0x0102 = 258 and 0x0304 = 772.
        Assert.Equal([258.0, 772.0], mdf.Get("be").Samples);
        // The header version 3.30 reads as 330.
        Assert.Equal(330, mdf.Version);
        // Occurrences gives (group, channel index) pairs; be is the third channel of group 0.
        Assert.Equal([(0, 2)], mdf.Occurrences("be"));
        Assert.True(mdf.ChannelsDb.ContainsKey("t"));
    }

    [Fact]
    public void Rejects_other_files_MDF_4_unsorted_groups_and_names_that_occur_twice()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(dir.File("x.mdf"), new byte[64]);
        // A file of 64 zero bytes is not taken for an MDF file.
        Assert.Throws<InvalidDataException>(() => Mdf3File.Open(dir.File("x.mdf")));

        Mdf3Writer.Write(dir.File("v4.mf4"), [], "4.10");
        Assert.Contains("MDF 4.10", Assert.Throws<NotSupportedException>(() => Mdf3File.Open(dir.File("v4.mf4"))).Message);

        Mdf3Writer.Write(dir.File("unsorted.mdf"), [Group(2, new MdfChannel("a", 0, 8, 64))]);
        // Opening succeeds; the unsorted group is refused only when a channel is read.
        using (Mdf3File unsorted = Mdf3File.Open(dir.File("unsorted.mdf")))
            Assert.Contains("unsorted", Assert.Throws<NotSupportedException>(() => unsorted.Get("a")).Message);

        Mdf3Writer.Write(dir.File("twice.mdf"), [Group(1, new MdfChannel("a", 0, 8, 64)), Group(1, new MdfChannel("a", 0, 8, 88))]);
        using Mdf3File twice = Mdf3File.Open(dir.File("twice.mdf"));
        Assert.Equal([(0, 1), (1, 1)], twice.Occurrences("a"));
        Assert.Contains("Multiple occurrences", Assert.Throws<InvalidOperationException>(() => twice.Get("a")).Message);
        // Group 1's a sits at bit 88, the record's last byte, so it reads 2 and 4.
        Assert.Equal([2.0, 4.0], twice.Get(1, 1).Samples);
    }
}
