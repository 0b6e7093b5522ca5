using System;
using System.Collections.Generic;
using System.Linq;

namespace TMAnalyzer.Importers.Hcp4;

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

   public double? PeriodDeltaUs =>
       this.ExpectedPeriodMs is { } expected
           ? (this.MeanPeriodTicks - expected * 100000.0) / 100.0
           : null;

   public double PeriodJitterUs => this.PeriodJitterTicks / 100.0;

   public double EndJitterUs => this.EndJitterTicks / 100.0;

   public double MaxSkewUs => this.MaxSkewTicks / 100.0;

   public double MeanRuntimeUs => this.MeanRuntimeTicks / 100.0;

   public double RuntimeStdUs => this.RuntimeStdTicks / 100.0;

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
            if (evtbEvent.Transition >= 2 || (range is { } window && (evtbEvent.Ts < window.StartTs || evtbEvent.Ts > window.EndTs)))
            {
               continue;
            }

            int taskId = evtbEvent.TaskId;
            if (evtbEvent.Transition == 0)
            {
               if (open.ContainsKey(taskId))
               {
                  Bump(missingStop, taskId);
               }

               open[taskId] = evtbEvent.Ts;
               GetList(starts, taskId).Add(evtbEvent.Ts);
            }
            else if (open.Remove(taskId, out var value))
            {
               GetList(runtimes, taskId).Add(evtbEvent.Ts - value);
               GetList(ends, taskId).Add(evtbEvent.Ts);
            }
            else
            {
               Bump(missingStart, taskId);
            }
         }

         foreach (int key in open.Keys)
         {
            Bump(missingStop, key);
         }

         foreach (int item in starts.Keys.OrderBy((int t) => t))
         {
            List<long> list2 = starts[item];
            if (list2.Count < 3)
            {
               continue;
            }

            double[] array = new double[list2.Count - 1];
            for (int i = 0; i < array.Length; i++)
            {
               array[i] = list2[i + 1] - list2[i];
            }

            double num = Enumerable.Average(array);
            double sampleStd = SampleStd(array, num);
            List<long> value2;
            List<long> collection = (!runtimes.TryGetValue(item, out value2)) ? null : value2;
            double num2 = ((collection != null && collection.Count > 0) ? Enumerable.Average(collection) : 0.0);
            double num3 = ((collection == null || collection.Count <= 1) ? 0.0 : SampleStd(Enumerable.Select(collection, (long v) => (double)v), num2));
            double num4 = 0.0;
            if (ends.TryGetValue(item, out var value3) && value3.Count >= 3)
            {
               double[] array2 = new double[value3.Count - 1];
               for (int j = 0; j < array2.Length; j++)
               {
                  array2[j] = value3[j + 1] - value3[j];
               }

               num4 = SampleStd(array2, Enumerable.Average(array2));
            }

            double num5 = 0.0;
            for (int k = 0; k < list2.Count; k++)
            {
               num5 = Math.Max(num5, Math.Abs((double)list2[k] - ((double)list2[0] + (double)k * num)));
            }

            taskInfo.TryGetValue(item, out var value4);
            string text = value4?.Name ?? "";
            double? periodMs = value4?.PeriodMs;
            bool flag = false;
            if (Hcp4Naming.IsFgPeriodic(text) && periodMs.HasValue)
            {
               double valueOrDefault = periodMs.GetValueOrDefault();
               flag = Math.Abs(num / 100000.0 - valueOrDefault) / valueOrDefault <= 0.02;
            }

            list.Add(new EvtbTaskStatistic
            {
               CoreId = core.CoreId,
               TaskId = item,
               Name = text,
               ActivationCount = list2.Count,
               MeanPeriodTicks = num,
               PeriodJitterTicks = sampleStd,
               EndJitterTicks = num4,
               ExpectedPeriodMs = periodMs,
               MaxSkewTicks = num5,
               MeanRuntimeTicks = num2,
               RuntimeStdTicks = num3,
               IsPeriodic = flag,
               MissingStop = missingStop.GetValueOrDefault(item),
               MissingStart = missingStart.GetValueOrDefault(item)
            });
         }
      }

      return list;
   }

   private static List<long> GetList(Dictionary<int, List<long>> map, int tid)
   {
      if (!map.TryGetValue(tid, out var value))
      {
         value = (map[tid] = new List<long>());
      }

      return value;
   }

   private static void Bump(Dictionary<int, int> map, int tid)
   {
      map[tid] = map.GetValueOrDefault(tid) + 1;
   }

   private static double SampleStd(IEnumerable<double> values, double mean)
   {
      double num = 0.0;
      int num2 = 0;
      foreach (double value in values)
      {
         num += (value - mean) * (value - mean);
         num2++;
      }

      if (num2 <= 1)
      {
         return 0.0;
      }

      return Math.Sqrt(num / (double)(num2 - 1));
   }
}
