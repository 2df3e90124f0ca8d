using System;
using iBardWpfClient.Helpers;

namespace ZaldaVia.TaskScheduler
{
		public class TriggerNamingService : ITriggerNamingService
		{
			private readonly string stemNamePattern;
			private readonly string hash;
			public TriggerNamingService(string profileHash)
			{
				stemNamePattern = string.Format("[{0}].TriggerId_{{0}}_from_{{1}}", AssemblyHelper.ApplicationName, profileHash);
				hash = profileHash;
			}

			#region ITriggerNamingService Members

			public string GetTaskName(long triggerId)
			{
				return string.Format("[{0}].TriggerId_{1}_from_{{1}}", stemNamePattern, triggerId);
			}

			#endregion

			#region ITriggerNamingService Members

			public bool IsMyIBardTask(string taskName)
			{
				return taskName.StartsWith(stemNamePattern);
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
