/*
 * Turns the EVTB records of each core into per-task activation statistics. For every core it walks
 * the events in stored order, pairing each start with the next stop of the same task in an
 * open-activation map, and records start times, stop times and runtimes. Starts and stops that
 * cannot be paired are counted as orphans. A second pass then derives period, jitter, skew and
 * runtime figures per task. Results are emitted core by core in input order, with tasks in
 * ascending id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TMAnalyzer.Importers.Hcp4;

/// <summary>
/// Figures are stored in ticks. The unit views below assume 100 ticks per microsecond and 100000
/// per millisecond.
/// </summary>
public sealed class EvtbTaskStatistic
{
   public int CoreId { get; init; }

   public int TaskId { get; init; }

   public string Name { get; init; } = "";

   public int ActivationCount { get; init; }

   /// <summary>Mean onset to onset period in ticks.</summary>
   public double MeanPeriodTicks { get; init; }

   /// <summary>Sample standard deviation of the onset to onset periods.</summary>
   public double PeriodJitterTicks { get; init; }

   /// <summary>
   /// Sample standard deviation of consecutive stop deltas. Zero when
   /// the task has fewer than three complete activations.
   /// </summary>
   public double EndJitterTicks { get; init; }

   /// <summary>From the App header. Null for event triggered tasks.</summary>
   public double? ExpectedPeriodMs { get; init; }

   /// <summary>
   /// Largest onset deviation after subtracting a perfectly periodic progression
   /// onset_k = t0 + k * mean.
   /// </summary>
   public double MaxSkewTicks { get; init; }

   public double MeanRuntimeTicks { get; init; }

   public double RuntimeStdTicks { get; init; }

   public int MissingStop { get; init; }

   public int MissingStart { get; init; }

   /// <summary>True when the task is named periodic and its mean period lies within 2 % of the expected one.</summary>
   public bool IsPeriodic { get; init; }

   public double MeanPeriodMs => this.MeanPeriodTicks / 100000.0;

   /// <summary>
   /// Signed difference between the measured and expected period. For example, expected 10 ms is
   /// 1000000 ticks, so a mean of 1000250 ticks gives +2.5 µs. It is null when no expected period
   /// is known.
   /// </summary>
   public double? PeriodDeltaUs =>
       this.ExpectedPeriodMs is { } expected
           ? (this.MeanPeriodTicks - expected * 100000.0) / 100.0
           : null;

   public double PeriodJitterUs => this.PeriodJitterTicks / 100.0;

   public double EndJitterUs => this.EndJitterTicks / 100.0;

   public double MaxSkewUs => this.MaxSkewTicks / 100.0;

   public double MeanRuntimeUs => this.MeanRuntimeTicks / 100.0;

   public double RuntimeStdUs => this.RuntimeStdTicks / 100.0;

   /// <summary>
   /// True when at least one start or stop of the task could not be paired.
   /// </summary>
   public bool HasOrphans => this.MissingStop > 0 || this.MissingStart > 0;
}

public static class EvtbStatistics
{
   /// <summary>
   /// Per task activation statistics for each core (ST 1.8.2 6.3.2.b).
   /// </summary>
   /// <remarks>
   /// <paramref name="range"/> restricts the record to a ts window, for instance
   /// to compare the recording against the measurement window of the other
   /// ASCII dumps.
   /// </remarks>
   public static List<EvtbTaskStatistic> Compute(
      IReadOnlyList<EvtbCore> cores,
      IReadOnlyDictionary<int, TaskInfo> taskInfo,
      (long StartTs, long EndTs)? range = null)
   {
      List<EvtbTaskStatistic> list = new List<EvtbTaskStatistic>();
      foreach (EvtbCore core in cores)
      {
         Dictionary<int, List<long>> starts = new Dictionary<int, List<long>>();
         Dictionary<int, List<long>> ends = new Dictionary<int, List<long>>();
         Dictionary<int, List<long>> runtimes = new Dictionary<int, List<long>>();
         Dictionary<int, int> missingStop = new Dictionary<int, int>();
         Dictionary<int, int> missingStart = new Dictionary<int, int>();
         Dictionary<int, long> open = new Dictionary<int, long>();
         foreach (EvtbEvent evtbEvent in core.Events)
         {
            // Only transitions 0 and 1 take part. The optional window is inclusive and is applied
            // before pairing, so a start inside the window whose stop falls outside it counts as a
            // missing stop.
            if (evtbEvent.Transition >= 2 || (range is { } window && (evtbEvent.Ts < window.StartTs || evtbEvent.Ts > window.EndTs)))
            {
               continue;
            }

            int taskId = evtbEvent.TaskId;
            if (evtbEvent.Transition == EventTransition.Start)
            {
               // A start while an activation is still open counts the earlier one as missing its
               // stop. The new start then replaces the open timestamp.
               if (open.ContainsKey(taskId))
               {
                  Bump(missingStop, taskId);
               }

               open[taskId] = evtbEvent.Ts;
               GetList(starts, taskId).Add(evtbEvent.Ts);
            }
            else if (open.Remove(taskId, out var startTs))
            {
               // Runtime is the stop tick minus the matched start tick, so it includes the
               // dispatch latency described on EvtbEvent.
               GetList(runtimes, taskId).Add(evtbEvent.Ts - startTs);
               GetList(ends, taskId).Add(evtbEvent.Ts);
            }
            else
            {
               // A stop with no open start for its task is only counted. It adds no runtime or end
               // time.
               Bump(missingStart, taskId);
            }
         }

         // Activations still open when the record ends are counted as missing their stop.
         foreach (int key in open.Keys)
         {
            Bump(missingStop, key);
         }

         foreach (int taskId in starts.Keys.OrderBy(t => t))
         {
            List<long> taskStarts = starts[taskId];
            // Three starts are needed to get two periods for a sample deviation. Tasks with fewer
            // starts are left out of the result, orphan counts included, and so are tasks that
            // only ever stopped.
            if (taskStarts.Count < 3)
            {
               continue;
            }

            double[] periods = new double[taskStarts.Count - 1];
            for (int i = 0; i < periods.Length; i++)
            {
               periods[i] = taskStarts[i + 1] - taskStarts[i];
            }

            double meanPeriod = periods.Average();
            double periodJitter = SampleStd(periods, meanPeriod);
            runtimes.TryGetValue(taskId, out List<long>? taskRuntimes);
            double meanRuntime = (taskRuntimes != null && taskRuntimes.Count > 0) ? taskRuntimes.Average() : 0.0;
            // Runtime mean is 0 without any paired activation, and the deviation is 0 with one or
            // none.
            double runtimeStd = (taskRuntimes == null || taskRuntimes.Count <= 1) ? 0.0 : SampleStd(taskRuntimes.Select(v => (double)v), meanRuntime);
            double endJitter = 0.0;
            // Stop deltas only need three paired stops. Otherwise end jitter stays 0.
            if (ends.TryGetValue(taskId, out var taskEnds) && taskEnds.Count >= 3)
            {
               double[] endDeltas = new double[taskEnds.Count - 1];
               for (int j = 0; j < endDeltas.Length; j++)
               {
                  endDeltas[j] = taskEnds[j + 1] - taskEnds[j];
               }

               endJitter = SampleStd(endDeltas, endDeltas.Average());
            }

            double maxSkew = 0.0;
            for (int k = 0; k < taskStarts.Count; k++)
            {
               // Example: starts at 0, 105 and 200 give a mean period of 100, deviations of 0, 5
               // and 0, and a skew of 5 ticks.
               maxSkew = Math.Max(maxSkew, Math.Abs(taskStarts[k] - (taskStarts[0] + k * meanPeriod)));
            }

            taskInfo.TryGetValue(taskId, out var info);
            string name = info?.Name ?? "";
            double? periodMs = info?.PeriodMs;
            bool isPeriodic = false;
            if (Hcp4Naming.IsFgPeriodic(name) && periodMs.HasValue)
            {
               double expectedMs = periodMs.GetValueOrDefault();
               // Relative period error, with the tick mean converted to ms. Example: expected 10
               // ms and a mean of 1015000 ticks (10.15 ms) gives 0.015, which is within 0.02, so
               // the task is periodic.
               isPeriodic = Math.Abs(meanPeriod / 100000.0 - expectedMs) / expectedMs <= 0.02;
            }

            list.Add(new EvtbTaskStatistic
            {
               CoreId = core.CoreId,
               TaskId = taskId,
               Name = name,
               ActivationCount = taskStarts.Count,
               MeanPeriodTicks = meanPeriod,
               PeriodJitterTicks = periodJitter,
               EndJitterTicks = endJitter,
               ExpectedPeriodMs = periodMs,
               MaxSkewTicks = maxSkew,
               MeanRuntimeTicks = meanRuntime,
               RuntimeStdTicks = runtimeStd,
               IsPeriodic = isPeriodic,
               MissingStop = missingStop.GetValueOrDefault(taskId),
               MissingStart = missingStart.GetValueOrDefault(taskId)
            });
         }
      }

      return list;
   }

   /// <summary>
   /// Creates and stores an empty list on first use of a task id, so callers can append directly.
   /// </summary>
   private static List<long> GetList(Dictionary<int, List<long>> map, int tid)
   {
      if (!map.TryGetValue(tid, out var value))
      {
         map[tid] = value = new List<long>();
      }

      return value;
   }

   private static void Bump(Dictionary<int, int> map, int tid)
   {
      map[tid] = map.GetValueOrDefault(tid) + 1;
   }

   /// <summary>
   /// Uses the n-1 divisor and enumerates the values only once. With one value or none it returns 0
   /// instead of dividing by zero.
   /// </summary>
   private static double SampleStd(IEnumerable<double> values, double mean)
   {
      double sumOfSquares = 0.0;
      int count = 0;
      foreach (double value in values)
      {
         sumOfSquares += (value - mean) * (value - mean);
         count++;
      }

      if (count <= 1)
      {
         return 0.0;
      }

      return Math.Sqrt(sumOfSquares / (count - 1));
   }
}
