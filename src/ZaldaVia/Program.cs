/*
 * Starts the agent from the command line, with settings from App.config and commands read from
 * standard input. Run accepts exactly two forms. No arguments runs the agent until input ends or
 * Ctrl+C; the six-argument task form runs one trigger of the login's profile and then exits. The
 * exit codes are 0 for done, 2 for bad arguments, and 3 for a trigger of another profile.
 */
using System;
using System.Threading;
using Utils;

namespace ZaldaVia
{
    public static class Program
    {
        private const string Usage = "usage: IBard.Core.exe [-task Run_IBard_DB_Backup -id <profile hash> -t <trigger id>]";

        public static int Main(string[] args)
        {
            return Run(args, AgentSettings.FromAppConfig(), Console.In);
        }

        /// <summary>
        /// No arguments: the agent runs until the end of input or Ctrl+C. The command line that each
        /// Windows task carries: runs that trigger of this profile's schedules, then exits.
        /// </summary>
        public static int Run(string[] args, AgentSettings settings, System.IO.TextReader input)
        {
            long triggerId = 0;
            bool runAgent = args.Length == 0;
            // All six positions are checked, and the trigger id must parse as a long, so "-t abc"
            // falls through to the usage message.
            bool runTrigger = args.Length == 6 && args[0] == "-task" && args[1] == "Run_IBard_DB_Backup" && args[2] == "-id"
                && args[4] == "-t" && long.TryParse(args[5], out triggerId);
            if (!runAgent && !runTrigger)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // The hash is compared with that of the configured login, so a task made for another
            // profile is refused before the agent is built.
            if (runTrigger && args[3] != AgentFacade.GetProfileHash(settings.Login))
            {
                Console.Error.WriteLine("The trigger belongs to another profile: " + args[3]);
                return 3;
            }
            using (var agent = new AgentFacade(settings))
            {
                if (runTrigger)
                {
                    Console.WriteLine("Running trigger " + triggerId);
                    agent.Schedules.RunTrigger(triggerId, agent.SynchronizationManager, agent.SqlServerBackupFeature);
                    // The result of WaitForIdle is not checked, and the exit code is 0 either way.
                    agent.WaitForIdle(TimeSpan.FromHours(1));
                    Console.WriteLine("Trigger " + triggerId + " done");
                    return 0;
                }
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancelling keeps the process alive, so the using block can still dispose the
                    // agent.
                    e.Cancel = true;
                    stop.Set();
                };
                // The thread is a background thread, so a ReadLine still blocked after Ctrl+C does
                // not keep the process running.
                new Thread(() =>
                {
                    while (input.ReadLine() != null)
                    {
                    }
                    stop.Set();
                }) { IsBackground = true }.Start();
                agent.Start();
                Console.WriteLine("IBard agent running for " + settings.Login + " (profile " + agent.ProfileHash + "); end of input or Ctrl+C stops it");
                // Blocks until either end of input or Ctrl+C sets the event, and then leaving the
                // using block disposes the agent.
                stop.WaitOne();
                Console.WriteLine("IBard agent stopping");
                return 0;
            }
        }
    }
}
