using System;

namespace IBardCommon.TranslatableMessages
{
    public class Translator
    {
        public static Translator Instance { get; set; }
        public string UI_ShellBrowsingPathRefreshingThreadName { get; set; }
        public string UI_ShellBrowsingDebugPathsWindowOutputDone { get; set; }
        public string UI_ShellBrowsingCountdownBufferMarker { get; set; }
        public string UI_ShellBrowsingIgnoredBufferMarker { get; set; }
        public string UI_ShellBrowsingDebugPathsListingReferencesOut { get; set; }
    }
}
