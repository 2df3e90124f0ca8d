/*
 * A subtree lock is identified by the full path of its remote path.
 */
using IBardCommon.Paths;

internal sealed partial class SubtreeLock
{
    private SubtreeLock( IBardVisualRemotePath remotePath )
        : base( remotePath )
    {
    }

    public object GetIdentifier()
    {
        return GetRemotePath().FullPath;
    }
}
