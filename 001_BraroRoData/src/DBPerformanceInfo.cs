using System;

namespace BraroRo.Data
{
	/// <summary>
	/// Performance data for a specific Command
	/// </summary>
	[Serializable]
	public class DBPerformanceInfo
	{
		private string _name;
		private long _executions;
		private long _totalRunTime;
		private double _averageRunTime;

		private DateTime _lastStartTime;
		private DateTime _lastRunTime;

		private long _errors;

		///<summary>
		///Name of the counter.
		///</summary>
		public string Name
		{
		  get { return _name; }
		}

		/// <summary>
		/// Number of times the Command has been executed.
		/// </summary>
		public long Executions
		{
			get { return _executions; }
		}

		/// <summary>
		/// Cummulative runtime in miliseconds since this counter was created. 
		/// </summary>
		public long TotalRunTime
		{
			get { return _totalRunTime; }
		}

		/// <summary>
		/// Average runtime in miliseconds since this counter was created. 
		/// </summary>
		public double AverageRunTime
		{
			get { return _averageRunTime; }
		}

		/// <summary>
		/// Date & time when the command was executed the last time, regardless of wether it had succeded or produced an error. 
		/// </summary>
		public DateTime LastStartTime
		{
			get { return _lastStartTime; }
		}

		/// <summary>
		/// Date & time when the command was executed the last time succesfully. 
		/// </summary>
		public DateTime LastRunTime
		{
			get { return _lastRunTime; }
		}

		/// <summary>
		/// Number of times the Command has produced an error while executing. 
		/// </summary>
		public long Errors
		{
			get { return _errors; }
		}

		/// <summary>
		/// Constructor to be used only by Container
		/// </summary>
		internal DBPerformanceInfo()
		{
			_name = "";
			_errors = 0;
		}

		/// <summary>
		/// Constructor to be used only by Container
		/// </summary>
		internal DBPerformanceInfo(string name)
		{
			_name = name;
			_errors = 0;
		}

		internal DateTime CommandStarted()
		{
			// Counts starts, not successes, so failed runs inflate the divisor of the average run
			// time.
			_executions++;
			_lastStartTime = DateTime.Now;
			// Reads the clock a second time, so the returned start can be slightly later than
			// LastStartTime.
			return DateTime.Now;
		}

		internal void CommandCompleted(DateTime start)
		{
			TimeSpan span = DateTime.Now.Subtract(start);

			_lastRunTime = DateTime.Now;

			// Truncates to whole milliseconds, e.g. 2.9 ms adds 2 to the total.
			long ms = (long)span.TotalMilliseconds;

			_totalRunTime += ms;
			// Total over all started runs, e.g. total 300 ms after 4 starts with one failure gives
			// 75, not 100.
			_averageRunTime = (double)_totalRunTime / _executions;

		}

		internal void CommandError()
		{
			// Errors are counted separately and do not change the run time or execution totals.
			_errors ++;
		}
	}
}
