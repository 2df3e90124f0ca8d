namespace Utils
{
    /// <summary>
    /// The signed-in user's profile: the folder that holds the agent's local state and log.
    /// </summary>
    public class LoggedUserContext : ILoggedUserContext
    {
        public LoggedUserContext(string profileDirPath)
        {
            ProfileDirPath = profileDirPath;
        }

        public string ProfileDirPath { get; private set; }
    }
}
