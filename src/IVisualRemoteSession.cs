/*
 * Declares a disposable contract for a remote session that reports its path, revision and
 * timestamp, and decides which nodes, subtrees, folders and snapshots it accepts.
 */
using System;

using IBardCommon;
using IBardCommon.Paths;

internal interface IVisualRemoteSession : IDisposable {
    IBardVisualRemotePath GetRemotePath();
    int Revision();
    DateTime GetTimestamp();
    /// <summary>
    /// Compares against another session through this method rather than through Equals.
    /// </summary>
    bool IsEquivalentTo(IVisualRemoteSession other);
    bool Accepts(SynchronizedNode node);
    bool AcceptsSubtree(SubtreeLock subtreeLock);
    bool AcceptsFolder(FolderNode folder);
    bool AcceptsSnapshot(RootNode root);
}
