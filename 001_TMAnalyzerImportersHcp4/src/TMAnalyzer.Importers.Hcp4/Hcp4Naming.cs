/*
 * Treats a task name as analyzable periodic only when it holds both an _FG-plus-digit token and an
 * underscore-wrapped period like _10ms_.
 */
using System.Text.RegularExpressions;

namespace TMAnalyzer.Importers.Hcp4;

/// <summary>
/// The analyzable periodic-task name predicate.
/// </summary>
internal static class Hcp4Naming
{
    public static bool IsFgPeriodic(string name) => FgRe.IsMatch(name) && PeriodRe.IsMatch(name);

    private static readonly Regex FgRe = new(@"_FG\d", RegexOptions.Compiled);
    private static readonly Regex PeriodRe = new(@"_\d+(ms|s)_", RegexOptions.Compiled);
}
