using System;
using System.IO;
using Xunit;
using ZaldaVia;

// The agent's stand-in folders (task scheduler, SQL Server) are process-wide settings: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IBard.Core.Tests
{
    /// <summary>
    /// An agent over fresh temporary folders, built as the program builds it.
    /// </summary>
    public sealed class TestAgent : IDisposable
    {
        /// <summary>
        /// Shared upper bound for waits on agent work; a wait that times out fails its assertion
        /// rather than hanging the test.
        /// </summary>
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        public TestAgent(string login = "user@example.com", string machineSid = "S-1-5-21-1")
        {
            // A fresh GUID per instance (the "N" format is 32 hex digits without hyphens) keeps
            // each agent's folders apart from every other test's.
            Root = Path.Combine(Path.GetTempPath(), "ibard-" + Guid.NewGuid().ToString("N"));
            Settings = new AgentSettings
            {
                Login = login,
                MachineSid = machineSid,
                ProfilesDirectory = Path.Combine(Root, "Profiles"),
                ServerDirectory = Path.Combine(Root, "Server"),
                ScheduledTasksDirectory = Path.Combine(Root, "ScheduledTasks"),
                SqlServerDirectory = Path.Combine(Root, "SqlServer")
            };
            // Only the local folder is made here; the other folders in Settings are left to
            // whatever uses them.
            Directory.CreateDirectory(Local);
        }

        public string Root { get; private set; }
        /// <summary>
        /// Open reads Settings when it builds the agent, so changes made before Open, such as
        /// pointing two agents at one server folder, take effect.
        /// </summary>
        public AgentSettings Settings { get; private set; }
        public AgentFacade Agent { get; private set; }

        /// <summary>A folder for the test's local files.</summary>
        public string Local
        {
            get { return Path.Combine(Root, "Local"); }
        }

        /// <summary>Sets the paid plan (the test's own call) before the agent signs in.</summary>
        public TestAgent Paid()
        {
            new IBardService.IBardServer(Settings.ServerDirectory).SetPaidPlanForTests(Settings.Login);
            return this;
        }

        /// <summary>Starts (or restarts) the agent over the same folders.</summary>
        public AgentFacade Open()
        {
            // The old agent is disposed before the new one starts over the same folders.
            if (Agent != null)
            {
                Agent.Dispose();
            }
            Agent = new AgentFacade(Settings);
            return Agent;
        }

        public string WriteFile(string relativePath, string text)
        {
            string path = Path.Combine(Local, relativePath);
            // Creates any folders in the relative path, so "Docs/a.txt" also makes Local/Docs.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            if (Agent != null)
            {
                Agent.Dispose();
            }
            // An IOException while deleting leaves the folder behind instead of failing the test.
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
