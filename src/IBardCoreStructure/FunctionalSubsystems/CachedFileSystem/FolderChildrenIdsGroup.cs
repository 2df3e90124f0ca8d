/*
 * Groups child ids under their parent folder's internal path; SingleFile is a plain settable flag.
 */
using System;
using System.Collections.Generic;

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public class FolderChildrenIdsGroup
    {
        public InternalPath ParentFolderIdPath { get; set; }
        public IList<ulong> ChildrenIds { get; set; }
        public bool SingleFile { get; set; }
    }
}
