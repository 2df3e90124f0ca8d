/*
 * Locks a remote subtree by registering a SubtreeLock with a ResourceRegistry, and throws when the
 * registry returns no handle. Conflict checks run through the Accepts overrides, which, unlike the
 * other node kinds, also count a path equal to this one. The first conflicting node found is kept
 * as the owner, and its path is named in the exception.
 */
using System;
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.Exceptions;
using Utils;

internal sealed partial class SubtreeLock : ReferenceCountedNode
{
    /// <summary>
    /// The first node that CheckConflict matched; later matches never replace it.
    /// </summary>
    private RemoteNodeBase owner;

    public static IDisposable LockSubtree( ResourceRegistry registry, IBardVisualRemotePath path )
    {
        var subtreeLock = new SubtreeLock( path );
        IDisposable handle = registry.Register( subtreeLock );
        // A null handle means registration was refused, and the owner set by CheckConflict
        // supplies the path of the conflicting session.
        if( handle == null )
        {
            Logger.WriteText( StringResources.GetString( 1875342719 ),
                new object[] { subtreeLock.GetType(), subtreeLock.Revision(), subtreeLock.GetIdentifier() } );
            throw new SynchronizationSubtreeIsLockedException( path, subtreeLock.GetOwner().GetRemotePath() );
        }
        // The handle is returned only after the lock reports idle.
        subtreeLock.WaitUntilIdle();
        return handle;
    }

    public RemoteNodeBase GetOwner()
    {
        return owner;
    }

    private void SetOwner( RemoteNodeBase node )
    {
        owner = node;
    }

    /// <summary>
    /// Returns whether the node is related in any of the given ways, and records the node as owner
    /// on the first match only.
    /// </summary>
    private bool CheckConflict( RemoteNodeBase node, Ancestry ancestry )
    {
        bool related = IsRelatedTo( node, ancestry );
        if( related )
        {
            if( GetOwner() == null )
            {
                SetOwner( node );
            }
        }
        return related;
    }

    public override bool IsEquivalentTo( IVisualRemoteSession other )
    {
        return other.AcceptsSubtree( this );
    }

    public override bool Accepts( SynchronizedNode node )
    {
        // A node with the same revision as this lock is ignored before any path check.
        if( Revision() == node.Revision() )
        {
            return false;
        }
        // A node at or below the locked path is attached, yet false is returned, so it is not
        // treated as equivalent.
        if( CheckConflict( node, Ancestry.Equal | Ancestry.Descendant ) )
        {
            Attach( node );
        }
        return false;
    }

    public override bool AcceptsSubtree( SubtreeLock subtreeLock )
    {
        // Two locks conflict when their paths are equal or when either one lies inside the other.
        return CheckConflict( subtreeLock, Ancestry.Equal | Ancestry.Descendant | Ancestry.Ancestor );
    }

    public override bool AcceptsFolder( FolderNode folder )
    {
        return CheckConflict( folder, Ancestry.Equal | Ancestry.Descendant );
    }

    public override bool AcceptsSnapshot( RootNode root )
    {
        return CheckConflict( root, Ancestry.Equal | Ancestry.Descendant );
    }

    public override void Dispose()
    {
        base.Dispose();
    }
}
