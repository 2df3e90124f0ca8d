namespace IBardCommon.TranslatableMessages
{
    /// <summary>
    /// The shell-browsing texts (English)
    /// </summary>
    public class Translator
    {
        private static readonly Translator instance = new Translator();

        public static Translator Instance
        {
            get { return instance; }
        }

        public string UI_ShellBrowsingPathRefreshingThreadName { get { return "Shell browsing path refresher"; } }
        public string UI_ShellBrowsingDebugPathsWindowOutputDone { get { return "Refreshed shell window "; } }
        /// <summary>Name of the event marking a counted listing; {0}: the window</summary>
        public string UI_ShellBrowsingCountdownBufferMarker { get { return "IBard_ShellListingCounted_{0}"; } }
        /// <summary>Name of the event marking an ignored listing; {0}: the window</summary>
        public string UI_ShellBrowsingIgnoredBufferMarker { get { return "IBard_ShellListingIgnored_{0}"; } }
        public string UI_ShellBrowsingDebugPathsListingReferencesOut { get { return "The listing reference is not registered."; } }
    }
}
