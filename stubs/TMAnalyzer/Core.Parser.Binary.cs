// Stand-in for the analyzer (TMAnalyzer), the host program that loads the importers:
// only the members that the parts call. The real analyzer is not in this repository.
using TMAnalyzer.Model.Measurements;
using TMAnalyzer.Model.ProjectSettings;

namespace TMAnalyzer.Core.Parser.Binary;

public sealed class Importer
{
    /// <summary>
    /// Reads Simple window files (int16 magic 4944, int16 version, int32 hyperperiod ms, int32 0,
    /// then per task: int32 id, uint32 count, count x (uint32 start, uint32 end)) into a measurement.
    /// </summary>
    public Measurement ImportBinary(IReadOnlyList<string> binFiles, Project project, IProgress<float>? progress,
        CancellationToken cancellationToken, Action<string>? log, BinReaderType readerType)
    {
        if (readerType != BinReaderType.Simple)
            throw new NotSupportedException($"Reader {readerType} is not supported.");
        var measurement = new Measurement(project);
        for (int i = 0; i < binFiles.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var reader = new BinaryReader(File.OpenRead(binFiles[i]));
            if (reader.ReadInt16() != 4944)
                throw new InvalidDataException($"{Path.GetFileName(binFiles[i])} is not a Simple window file.");
            reader.ReadBytes(10);
            var window = new Dictionary<int, List<(long Start, long End)>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                int taskId = reader.ReadInt32();
                uint count = reader.ReadUInt32();
                var jobs = window[taskId] = new List<(long Start, long End)>((int)count);
                for (uint j = 0; j < count; j++)
                    jobs.Add((reader.ReadUInt32(), reader.ReadUInt32()));
            }
            measurement.Windows.Add(window);
            log?.Invoke($"{Path.GetFileName(binFiles[i])}: {window.Count} tasks");
            progress?.Report((i + 1) * 100f / binFiles.Count);
        }
        return measurement;
    }
}
