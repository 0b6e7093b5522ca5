using System.Globalization;
using System.Text.RegularExpressions;

namespace TMAnalyzer.Importers.Hcp4;

/// <summary>One task's identity from a task map.</summary>
public sealed class TaskInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>Milliseconds, when the name carries a <c>_(\d+)(ms|s)_</c> period; seconds values are <c>×1000</c>.</summary>
    public double? PeriodMs { get; init; }
    /// <summary>The number from the name's <c>_C(\d+)_</c> token; <c>0</c> when there is none.</summary>
    public int Core { get; init; }
    /// <summary>Only ever non-zero for the 7-column <c>system.txt</c> form.</summary>
    public int Priority { get; init; }
}

public static class TaskMap
{
    private static readonly Regex PeriodRe = new(@"_(\d+)(ms|s)_", RegexOptions.Compiled);
    private static readonly Regex CoreRe = new(@"_C(\d+)_", RegexOptions.Compiled);

    /// <summary>
    /// Loads a task map — either a <c>.csv</c> of name and task id (a "task"
    /// header row is skipped) or a tab-separated 7-column <c>system.txt</c>
    /// with the priority in the sixth column.
    /// </summary>
    public static Dictionary<int, TaskInfo> Load(string path) =>
        path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
            ? LoadCsv(path)
            : LoadSystemTxt(path);

    private static Dictionary<int, TaskInfo> LoadCsv(string path)
    {
        var result = new Dictionary<int, TaskInfo>();
        foreach (var line in File.ReadLines(path))
        {
            var parts = line.Split(',');
            if (parts.Length < 2) continue;
            var name = parts[0].Trim();
            var taskIdField = parts[1].Trim();
            // Rows with a non-integer id are skipped silently. A "task" name is also skipped,
            // which drops a header row even if its id field is numeric.
            if (!IsInt(taskIdField) || name.Equals("task", StringComparison.OrdinalIgnoreCase)) continue;
            var tid = int.Parse(taskIdField, CultureInfo.InvariantCulture);
            // For a duplicate id, the later line overwrites the earlier one.
            result[tid] = Build(tid, name, priority: 0);
        }
        return result;
    }

    private static Dictionary<int, TaskInfo> LoadSystemTxt(string path)
    {
        var result = new Dictionary<int, TaskInfo>();
        foreach (var line in File.ReadLines(path))
        {
            var parts = line.Split('\t');
            // Lines with fewer than 7 tab-separated fields or a non-integer id are skipped.
            if (parts.Length < 7 || !IsInt(parts[1].Trim())) continue;
            var name = parts[0].Trim();
            var tid = int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
            var priorityField = parts[5].Trim();
            // NumberStyles.None rejects signs, so a negative or non-numeric priority becomes 0.
            var priority = IsUnsignedInt(priorityField) ? int.Parse(priorityField, CultureInfo.InvariantCulture) : 0;
            result[tid] = Build(tid, name, priority);
        }
        return result;
    }

    private static TaskInfo Build(int tid, string name, int priority)
    {
        double? periodMs = null;
        var pm = PeriodRe.Match(name);
        if (pm.Success)
        {
            var v = double.Parse(pm.Groups[1].Value, CultureInfo.InvariantCulture);
            // Only the first period token is used. "_2s_" gives 2000 ms and "_10ms_" gives 10.
            periodMs = pm.Groups[2].Value == "s" ? v * 1000.0 : v;
        }

        var core = 0;
        var cm = CoreRe.Match(name);
        // A core number beyond the int range throws OverflowException and aborts the whole load.
        if (cm.Success) core = int.Parse(cm.Groups[1].Value, CultureInfo.InvariantCulture);

        return new TaskInfo { Id = tid, Name = name, PeriodMs = periodMs, Core = core, Priority = priority };
    }

    /// <summary>
    /// A leading sign is allowed, so negative task ids are accepted.
    /// </summary>
    private static bool IsInt(string s) => int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _);
    private static bool IsUnsignedInt(string s) => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out _);
}
