using System;
using System.Collections.Generic;
using System.Text;

namespace JalvaTo
{
    /// <summary>
    /// Keeps timings in a static list that is never cleared, so it grows for the life of the
    /// process; the workers add to it one at a time.
    /// </summary>
    public class Statistics
    {
        private static List<StatisticItem> items = new List<StatisticItem>();

        public static Guid StartItem(string name)
        {
            // Uses local time, so a clock change between start and end can skew a duration.
            StatisticItem item = new StatisticItem(name, DateTime.Now);

            lock (items)
                items.Add(item);
            return item.Id;
        }

        public static void EndItem(Guid guid)
        {
            // Linear search on every end call, so each call costs more as the list grows.
            StatisticItem item;
            lock (items)
                item = items.Find(item1 => item1.Id.Equals(guid));

            if (item == null)
                return;

            item.EndTime = DateTime.Now;
        }

        public static StatisticResult Results
        {
            get
            {
                var results = new StatisticResult();

                // Built fresh on each read, so Print calculates everything twice.
                lock (items)
                    results.CountStatistic(items);

                return results;
            }
        }

        public static int ItemsCount
        {
            get
            {
                return items.Count;
            }
        }

        public static string Print()
        {
            StringBuilder result = new StringBuilder();

            result.AppendLine(String.Empty);
            result.AppendLine(String.Empty);
            result.AppendLine("Statistics:");

            foreach (KeyValuePair<string, double> times in Results.AverageTimePerItem)
                result.AppendLine(String.Format("Average time for item '{0}' is '{1}'.", times.Key, times.Value));


            result.AppendLine(String.Empty);
            result.AppendLine(String.Empty);


            foreach (KeyValuePair<string, int> times in Results.CountPerItem)
                result.AppendLine(String.Format("Item '{0}' was executed '{1}' times.", times.Key, times.Value));
            

            // Overwrites the same fixed file on every call; an account that may not write it
            // still gets the console output and the result.
            try
            {
                System.IO.StreamWriter file = new System.IO.StreamWriter(@"C:\out.txt");

                file.WriteLine(result.ToString());
                file.Close();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Statistics >> Print >> " + ex.Message);
            }

            Console.WriteLine(result.ToString());

            return result.ToString();
        }
    }
}
