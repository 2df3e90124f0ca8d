using System.Collections.Generic;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    /// <summary>
    /// Delivers a whole batch of cache changes in a single call.
    /// </summary>
    public delegate void CacheChangedCallback(ICollection<ICacheChangeDescription> changes);
}
