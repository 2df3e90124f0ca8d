/*
 * Stands for a snapshot root when sessions are compared: IsEquivalentTo dispatches to the other
 * session's AcceptsSnapshot. Unlike the other overrides, Accepts attaches descendant synchronized
 * nodes to this root.
 */
using IBardCommon.Paths;

internal sealed class RootNode : ReferenceCountedNode
{
    public RootNode( IBardVisualRemotePath remotePath )
        : base( remotePath )
    {
    }

    public override bool IsEquivalentTo( IVisualRemoteSession other )
    {
        return other.AcceptsSnapshot( this );
    }

    public override bool Accepts( SynchronizedNode node )
    {
        // A descendant node is attached, but false is still returned, so the node is recorded here
        // without being treated as equivalent.
        if( IsRelatedTo( node, Ancestry.Descendant ) )
        {
            Attach( node );
        }
        return false;
    }

    public override bool AcceptsSubtree( SubtreeLock subtreeLock )
    {
        return IsRelatedTo( subtreeLock, Ancestry.Descendant | Ancestry.Ancestor );
    }

    public override bool AcceptsFolder( FolderNode folder )
    {
        return IsRelatedTo( folder, Ancestry.Descendant );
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
