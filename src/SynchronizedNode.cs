/*
 * A synchronized remote node that IsEquivalentTo checks through the other session's Accepts. It
 * notifies subscribers through a thread-safe Changed event. Dispose runs base disposal and then
 * raises Changed, but only when the dispose controller's CheckFirstTime returns true.
 */
using System;
using IBardCommon.Paths;
using Utils;

internal sealed partial class SynchronizedNode : RemoteNodeBase
{
    private ThreadSafeDisposeController disposeController = new ThreadSafeDisposeController();
    private ThreadSafeEventWrapper<ChangedEventArgs> changed = new ThreadSafeEventWrapper<ChangedEventArgs>();

    public SynchronizedNode( IBardVisualRemotePath path )
        : base( path )
    {
    }

    public void SubscribeChanged( EventHandler<ChangedEventArgs> handler )
    {
        changed.AddHandler( handler );
    }

    public void UnsubscribeChanged( EventHandler<ChangedEventArgs> handler )
    {
        changed.RemoveHandler( handler );
    }

    protected void RaiseChanged( ChangedEventArgs args )
    {
        changed.Raise( this, args );
    }

    public override bool IsEquivalentTo( IVisualRemoteSession other )
    {
        return other.Accepts( this );
    }

    public override bool Accepts( SynchronizedNode node )
    {
        // Nodes that share this node's revision are never equivalent; otherwise only a node below
        // this node's path is.
        if( Revision() == node.Revision() )
        {
            return false;
        }
        return IsRelatedTo( node, Ancestry.Descendant );
    }

    public override bool AcceptsSubtree( SubtreeLock subtreeLock )
    {
        // A lock counts when either path contains the other, while a folder or a root must lie
        // below this node.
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
        if( disposeController.CheckFirstTime() )
        {
            // Base disposal runs before Changed is raised, so handlers see a node that is already
            // disposed.
            base.Dispose();
            RaiseChanged( new ChangedEventArgs() );
        }
    }
}
