/*
 * Holds the agent's account, machine id and state folders. FromAppConfig fills them from the
 * appSettings keys that share the property names. A missing or empty key falls back to a default:
 * Login to a placeholder address, MachineSid to the machine name, and each folder to a named
 * subfolder of .ibard in the user's profile. The setters stay public, so a caller can also build
 * settings by hand.
 */
using System;
using System.Configuration;
using System.IO;

namespace ZaldaVia
{
    /// <summary>
    /// The agent's settings: the account, this machine's id and the folders it keeps its state in.
    /// Read from App.config; an empty folder setting means the default under ~/.ibard/.
    /// </summary>
    public class AgentSettings
    {
        public string Login { get; set; }
        public string MachineSid { get; set; }
        public string ProfilesDirectory { get; set; }
        public string ServerDirectory { get; set; }
        public string ScheduledTasksDirectory { get; set; }
        public string SqlServerDirectory { get; set; }

        public static AgentSettings FromAppConfig()
        {
            return new AgentSettings
            {
                Login = Read("Login", "user@example.com"),
                MachineSid = Read("MachineSid", Environment.MachineName),
                ProfilesDirectory = Read("ProfilesDirectory", DefaultFolder("Profiles")),
                ServerDirectory = Read("ServerDirectory", DefaultFolder("Server")),
                ScheduledTasksDirectory = Read("ScheduledTasksDirectory", DefaultFolder("ScheduledTasks")),
                SqlServerDirectory = Read("SqlServerDirectory", DefaultFolder("SqlServer"))
            };
        }

        private static string Read(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            // An empty value counts as missing and gets the default.
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        private static string DefaultFolder(string name)
        {
            // For example, "Profiles" becomes .ibard/Profiles under the current user's profile
            // folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ibard", name);
        }
    }
}
