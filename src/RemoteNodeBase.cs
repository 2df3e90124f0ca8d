/*
 * Holds a remote node's path, revision and last-modified time behind private setters, leaves to
 * subclasses which sessions, nodes, locks, folders and snapshots a node accepts, and relates two
 * nodes through their paths.
 */
using System;

internal abstract partial class RemoteNodeBase : IVisualRemoteSession, IDisposable
{
    private IBardCommon.Paths.IBardVisualRemotePath m_remotePath;
    private int m_revision;
    private DateTime m_lastModifiedTimeUtc;

    public abstract bool IsEquivalentTo(IVisualRemoteSession other);
    public abstract bool Accepts(SynchronizedNode node);
    public abstract bool AcceptsSubtree(SubtreeLock subtreeLock);
    public abstract bool AcceptsFolder(FolderNode folder);
    public abstract bool AcceptsSnapshot(RootNode root);

    public IBardCommon.Paths.IBardVisualRemotePath GetRemotePath()
    {
      return m_remotePath;
    }

    private void SetRemotePath(IBardCommon.Paths.IBardVisualRemotePath value)
    {
      m_remotePath = value;
    }

    public int Revision()
    {
      return m_revision;
    }

    private void SetRevision(int value)
    {
      m_revision = value;
    }

    public DateTime GetLastModifiedTimeUtc()
    {
      return m_lastModifiedTimeUtc;
    }

    private void SetLastModifiedTimeUtc(DateTime value)
    {
      m_lastModifiedTimeUtc = value;
    }

    /// <summary>
    /// Decided from the two remote paths alone; revisions and times play no part.
    /// </summary>
    protected bool IsRelatedTo(RemoteNodeBase other, IBardCommon.Paths.Ancestry ancestry)
    {
      var path = GetRemotePath();
      var otherPath = other.GetRemotePath();
      return path.IsInRelationTo(otherPath, ancestry);
    }

    /// <summary>
    /// Does nothing here; ReferenceCountedNode overrides it and calls this base first.
    /// </summary>
    public virtual void Dispose()
    {
    }
}
