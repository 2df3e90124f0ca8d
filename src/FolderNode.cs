/*
 * Stands for a remote folder when sessions are compared: IsEquivalentTo passes itself to the other
 * session's AcceptsFolder, and each Accepts override reports whether a session offered to this
 * folder counts as equivalent.
 */
using IBardCommon.Paths;

internal sealed class FolderNode : RemoteNodeBase
{
    public FolderNode( IBardVisualRemotePath remotePath )
        : base( remotePath )
    {
    }

    public override bool IsEquivalentTo( IVisualRemoteSession other )
    {
        return other.AcceptsFolder( this );
    }

    public override bool Accepts( SynchronizedNode node )
    {
        return false;
    }

    public override bool AcceptsSubtree( SubtreeLock subtreeLock )
    {
        // A lock counts when its path is a descendant or an ancestor of this folder, since both
        // Ancestry flags are combined.
        return IsRelatedTo( subtreeLock, Ancestry.Descendant | Ancestry.Ancestor );
    }

    public override bool AcceptsFolder( FolderNode folder )
    {
        return false;
    }

    public override bool AcceptsSnapshot( RootNode root )
    {
        return IsRelatedTo( root, Ancestry.Descendant );
    }

    public override void Dispose()
    {
        base.Dispose();
    }
}
