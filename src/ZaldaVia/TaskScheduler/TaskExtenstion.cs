/*
 * Reads back the trigger id from a task's parameters, the trailing "-t <number>" that
 * TriggersConverter writes, returning null otherwise.
 */
using System;
using System.Text.RegularExpressions;
using TaskScheduler;

namespace ZaldaVia.TaskScheduler
{
	public static class TaskExtenstion
	{
		/// <summary>
		/// Gets the trigger id.
		/// </summary>
		/// <returns></returns>
		public static Nullable<long> GetTriggerId(this global::TaskScheduler.Task task)
		{
			if (task.Parameters == null)
			{
				return null;
			}
			Match match = Regex.Match(task.Parameters, @" -t (\d+)$");
			// The pattern fixes the group count at two, so a failed match also gets here and its
			// empty capture fails TryParse.
			if (match.Groups.Count == 2)
			{
				long value;
				if (long.TryParse(match.Groups[1].Value, out value))
				{
					return value;
				}
				return null;
			}
			return null;
		}
	}
}
