namespace TMAnalyzer.Importers.Hcp4.Avalonia;


    /// <summary>
    /// One display row per task, with every measured value already formatted as text. Missing
    /// expected-period data shows as "-", and a task with no orphans has an empty Orphans string.
    /// </summary>
    public class EvtbStatRow
    {
        public string Rec { get; init; } = "";
        public int Core { get; init; }
        public int Id { get; init; }
        public string Name { get; init; } = "";

        // What was measured
        public int Count { get; init; }               // Cnt
        public string MeasMs { get; init; } = "";    // Mean measured period (ms)

        // How it compares to the designed period
        public string ExpMs { get; init; } = "";     // Expected/nominal period (ms)
        public string DeltaUs { get; init; } = "";     // Mean - Expected (+a lag / -early)
        public string JitterUs { get; init; } = "";    // Period variation around its own mean (up/down)
        public string EndJitterUs { get; init; } = ""; // Dispersion of the task END points (up/down)
        public string SkewUs { get; init; } = "";      // Max instantaneous show-up skew (us)

        // Execution time
        public string RtUs { get; init; } = "";      // Mean execution time (us)
        public string RtStdUs { get; init; } = "";   // How constant it is (us). Ideal = 0

        public string Class { get; init; } = "";     // PERIODIC / APERIODIC
        public string Orphans { get; init; } = "";     // missing stop/start summary
        public bool HasOrphans { get; init; }

        /// <summary>
        /// MeasMs has 3 decimals and ExpMs has 1. DeltaUs always carries a sign: 12.5 becomes
        /// "+12.50", -3 becomes "-3.00", and zero becomes "+0.00". Orphans reads like "2 stop / 0
        /// start".
        /// </summary>
        public static EvtbStatRow From(
            EvtbTaskStatistic s,
            string recording = "") => new()
        {
            Rec = recording,
            Core = s.CoreId,
            Id = s.TaskId,
            Name = s.Name,
            Count = s.ActivationCount,
            MeasMs = $"{s.MeanPeriodMs:F3}",
            ExpMs = s.ExpectedPeriodMs is { } e ? $"{e:F1}" : "-",
            DeltaUs = s.PeriodDeltaUs is { } d ? $"{d:+0.00;-0.00}" : "-",
            JitterUs = $"{s.PeriodJitterUs:F2}",
            EndJitterUs = $"{s.EndJitterUs:F2}",
            SkewUs = $"{s.MaxSkewUs:F2}",
            RtUs = $"{s.MeanRuntimeUs:F2}",
            RtStdUs = $"{s.RuntimeStdUs:F2}",
            Class = s.IsPeriodic ? "PERIODIC" : "APERIODIC",
            Orphans = s.HasOrphans ? $"{s.MissingStop} stop / {s.MissingStart} start" : "",
            HasOrphans = s.HasOrphans
        };
    }
