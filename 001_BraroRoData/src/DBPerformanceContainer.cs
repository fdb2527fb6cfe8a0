using System;
using System.Collections.Generic;

using System.Diagnostics;

namespace BraroRo.Data
{
	/// <summary>
	/// Class with static members that contains performance tracking for all DBCommands objects.
	/// </summary>
	public sealed class DBPerformanceContainer
	{
		/// <summary>
		/// Guards every access to the dictionary, because Dictionary is not safe for concurrent
		/// readers and writers.
		/// </summary>
		static object _lock = new object();
		static Dictionary<string, DBPerformanceInfo> _data = new Dictionary<string,DBPerformanceInfo>();

		public static void RegisterCommand(string name)
		{
			lock (_lock)
			{
				// Registering a name twice is a no-op, so callers may register on every use
				// without resetting existing statistics.
				if (!_data.ContainsKey(name))
				{
					DBPerformanceInfo info = new DBPerformanceInfo(name);
					_data.Add(name, info);

					Trace.WriteLine("DataAccess >> RegisterCommand >> Command registered: " + name);
				}//if
			}//lock
		}

		public static DateTime CommandStarted(string name)
		{
			lock (_lock)
			{
				if (_data.ContainsKey(name))
				{
					// The returned start time must be passed back to CommandCompleted for the same
					// name to time this run.
					return _data[name].CommandStarted();
				}
				else
				{
					// Started, completed and error calls all require a prior RegisterCommand for
					// the name.
					throw new Exception("Command is not registered: " + name);
				}//if
			}//lock
		}


		public static void CommandCompleted(string name, DateTime start)
		{
			lock (_lock)
			{
				if(_data.ContainsKey(name))
				{
					_data[name].CommandCompleted(start);
				}
				else
				{
					throw new Exception("Command is not registered: " + name);
				}//if
			}//lock
		}

		public static void CommandError(string name)
		{
			lock (_lock)
			{
				if (_data.ContainsKey(name))
				{
					_data[name].CommandError();
				}
				else
				{
					throw new Exception("Command is not registered: " + name);
				}//if
			}//lock
		}

		/// <summary>
		/// Returns all registered commands names.
		/// </summary>
		public static string[] RegisteredCommands
		{
			get
			{
				lock (_lock)
				{
					// Copies the keys while the lock is held, so callers get a snapshot that later
					// registrations cannot change.
					string[] strs = new string[_data.Keys.Count];
					int i = 0;
					foreach (string key in _data.Keys)
					{
						strs[i++] = key;
					}
					return strs;
				}//lock
			}
		}


		/// <summary>
		/// Returns performance data for a specific registered command.
		/// </summary>
		/// <param name="key">Command name</param>
		/// <returns>DBPerformanceInfo for given command name</returns>
		public static DBPerformanceInfo Info(string key)
		{
			lock (_lock)
			{
				if (_data.ContainsKey(key))
				{
					// Returns the live instance, so reading its properties outside the lock can
					// see values mid-update.
					return _data[key];
				}
				else
				{
					throw new Exception("The given key does not exist.");
				}//if
			}//lock
		}

	}
}
