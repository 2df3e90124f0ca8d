/*
 * Read-only lookup of synchronized element data by local path, in try-pattern form.
 */
using IBardCommon.Paths;
using System;

namespace IBardCoreStructure.FunctionalSubsystems.LocalDBManagement
{
    public interface IElementsCache
    {
        bool TryGetElementData(IBardLocalPath localPath, out ISynchronizedElement element);
    }
}
