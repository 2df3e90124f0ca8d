/*
 * Lookup table of synchronized elements keyed by local path, filled once from the given sequence
 * and not changed afterwards; SynchronizationDatabase.GetAllElementBelowCached builds one for a
 * subtree.
 */
using IBardCommon.Paths;
using System;
using System.Collections.Generic;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    /// <summary>
    /// A snapshot of database elements, looked up by local path.
    /// </summary>
    public class ElementsCache : IElementsCache
    {
        private readonly Dictionary<IBardLocalPath, ISynchronizedElement> elements = new Dictionary<IBardLocalPath, ISynchronizedElement>();

        public ElementsCache(IEnumerable<ISynchronizedElement> elements)
        {
            foreach (ISynchronizedElement element in elements)
            {
                // Indexer assignment rather than Add: two elements with the same local path do not
                // throw, and the later one wins.
                this.elements[element.LocalPath] = element;
            }
        }

        public bool TryGetElementData(IBardLocalPath localPath, out ISynchronizedElement element)
        {
            // An unknown path gives false and a null element; a null path throws
            // ArgumentNullException, as Dictionary does.
            return elements.TryGetValue(localPath, out element);
        }
    }
}
