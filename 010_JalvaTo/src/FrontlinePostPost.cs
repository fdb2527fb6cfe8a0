/*
 * Collects timing samples as named items, summarises them into per-name counts and average
 * durations, and appends timestamped lines to a statistics file through one shared writer. A
 * StatisticItem stamps its start when created; its end is set later, and TotalTime is the gap
 * between the two in milliseconds. StatisticResult.CountStatistic folds a list of items into its
 * dictionaries. StatisticWriter is a lazily created singleton whose timer writes the
 * ProcessedItems counter every ten minutes, and it uses the same lock for timer writes and direct
 * Write calls.
 */
using System.Collections.Generic;
using System.Timers;

namespace JalvaTo
{
    public class StatisticResult
    {
        public int ItemsCount { get; set; }
        public Dictionary<string, int> CountPerItem { get; set; }
        public Dictionary<string, double> AverageTimePerItem { get; set; }

        /// <summary>
        /// Running sum of TotalTime in milliseconds per name, used only to derive
        /// AverageTimePerItem.
        /// </summary>
        private Dictionary<string, double> totalTimePerItem { get; set; }

        public StatisticResult()
        {
            CountPerItem = new Dictionary<string, int>();
            AverageTimePerItem = new Dictionary<string, double>();
            totalTimePerItem = new Dictionary<string, double>();
        }

        /// <summary>
        /// Null or empty input returns without touching any field. The dictionaries are never
        /// cleared, so a second call adds its counts and totals to those of earlier calls, while
        /// ItemsCount holds only the latest list's size.
        /// </summary>
        public void CountStatistic(List<StatisticItem> items)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            ItemsCount = items.Count;

            foreach (StatisticItem item in items)
            {
                // count
                int value = 0;
                if (CountPerItem.TryGetValue(item.Name, out value))
                {
                    // key exists
                    CountPerItem[item.Name] = CountPerItem[item.Name] + 1;
                }
                else
                {
                    // key missing
                    CountPerItem.Add(item.Name, 1);
                }

                // average
                double totalTime = 0;

                if (totalTimePerItem.TryGetValue(item.Name, out totalTime))
                {
                    // key exists
                    totalTimePerItem[item.Name] = totalTimePerItem[item.Name] + item.TotalTime;
                }
                else
                {
                    // key missing
                    totalTimePerItem.Add(item.Name, item.TotalTime);
                }
            }

            // Averages are recomputed for every name seen so far, and the divisor is never zero
            // because each name in the totals was also counted. Example: two "A" items of 100 ms
            // and 300 ms give count 2, total 400 and average 200.
            foreach (KeyValuePair<string, double> item in totalTimePerItem)
            {
                int count = CountPerItem[item.Key];
                AverageTimePerItem[item.Key] = item.Value / count;
            }
            
        }
    }


    public class StatisticItem
    {
        public string Name { get; set; }
        public System.Guid Id { get; set; }

        public System.DateTime StartTime { get; set; }
        public System.DateTime EndTime { get; set; }

        /// <summary>
        /// Until EndTime is assigned it holds the default DateTime, which is earlier than any real
        /// StartTime, so the result is negative.
        /// </summary>
        public double TotalTime
        {
            get
            {
                return (EndTime - StartTime).TotalMilliseconds;
            }
        }

        public StatisticItem(string name, System.DateTime startTime)
        {
            Name = name;
            StartTime = startTime;

            // A fresh GUID per item keeps two items with the same name and start time apart.
            Id = System.Guid.NewGuid();
        }
    }



    public class StatisticWriter
    {
        private System.IO.TextWriter tw;

        /// <summary>
        /// Read without the lock first; volatile plus the second null check under syncLock lets
        /// only one instance be created. The same lock object also serialises Write.
        /// </summary>
        private static volatile StatisticWriter _current = null;
        private static readonly object syncLock = new object();

        private Timer timer;


        private StatisticWriter()
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so Write can be called
            // at the same time as a caller's Write.
            timer = new Timer();
            timer.Elapsed += new ElapsedEventHandler(OnTimerEvent);

            timer.Enabled = true;
            // Ten minutes between timer writes.
            timer.Interval = 10 * 60 * 1000;  // 10 minutes
        }



        /// <summary>
        /// Read by the timer each time it fires; callers are expected to update it.
        /// </summary>
        public long ProcessedItems { get; set; }
        
        public static StatisticWriter Current
        {
            get
            {
                if (_current == null)
                {
                    lock (syncLock)
                    {
                        if (_current == null)
                        {
                            _current = new StatisticWriter();

                        }
                    }
                }

                return _current;
            }
        }



        /// <summary>
        /// Opens the file in append mode and closes it on each call, so no handle stays open
        /// between writes; one call at a time, as the timer's and a caller's may meet. If the
        /// write throws, Close is not reached.
        /// </summary>
        public void Write(string message)
        {
            lock (syncLock)
            {
                tw = new System.IO.StreamWriter(@"C:\statistics.txt", true);
                // Each line is the local time, formatted with the current culture, then " : " and
                // the message.
                tw.WriteLine(string.Format("{0} : {1}", System.DateTime.Now, message));
                tw.Close();
            }
        }

        private void OnTimerEvent(object sender, System.EventArgs e)
        {
            Write("Processed items: " + ProcessedItems);
        }
    }
}
