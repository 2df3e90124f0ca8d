/*
 * Builds and recognizes task names of the form "[App].TriggerId_<id>_from_<hash>", so each profile
 * hash has its own set of tasks.
 */
using System;
using System.Text.RegularExpressions;
using iBardWpfClient.Helpers;

namespace ZaldaVia.TaskScheduler
{
		public class TriggerNamingService : ITriggerNamingService
		{
			private readonly string stemNamePattern;
			private readonly string hash;
			public TriggerNamingService(string profileHash)
			{
				stemNamePattern = string.Format("[{0}].TriggerId_", AssemblyHelper.ApplicationName);
				hash = profileHash;
			}

			#region ITriggerNamingService Members

			public string GetTaskName(long triggerId)
			{
				return stemNamePattern + triggerId + "_from_" + hash;
			}

			#endregion

			#region ITriggerNamingService Members

			public bool IsMyIBardTask(string taskName)
			{
				// Both fixed parts are regex-escaped because the brackets and dot would otherwise
				// be pattern syntax; a ".job" suffix is also accepted, as in
				// "[App].TriggerId_7_from_abc.job".
				return Regex.IsMatch(taskName, "^" + Regex.Escape(stemNamePattern) + @"\d+_from_" + Regex.Escape(hash) + @"(\.job)?$");
			}

			#endregion

			#region ITriggerNamingService Members


			public string ProfileHash
			{
				get { return hash; }
			}

			#endregion
		}
	}
