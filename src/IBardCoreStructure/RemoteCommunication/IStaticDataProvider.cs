/*
 * Returns the set of URLs chosen by language through GetUrlsByLang.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface IStaticDataProvider
    {
        IURLs GetUrlsByLang();
    }
}
