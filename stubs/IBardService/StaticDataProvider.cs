// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// its static data: the web addresses for the user's language.
using IBardCoreStructure.RemoteCommunication;
using System;
using System.Globalization;

namespace IBardService
{
    public class StaticDataProvider : IStaticDataProvider
    {
        private readonly IBardServer server;

        public StaticDataProvider(IBardServer server)
        {
            this.server = server;
        }

        public IURLs GetUrlsByLang()
        {
            string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            if (lang == "iv")
            {
                lang = "en";
            }
            string urlsBase = server.Store.Read(s => s.UrlsBase);
            return new Urls
            {
                AutoLoginURL = urlsBase + "/" + lang + "/autologin?hash=",
                DBScheduleNotEfficientURL = urlsBase + "/" + lang + "/help/database-schedule",
            };
        }
    }
}
