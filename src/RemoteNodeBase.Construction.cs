/*
 * Each new node takes the next process-wide revision atomically, 1 for the first, and its creation
 * time in UTC as timestamp.
 */
using System;
using System.Threading;
using IBardCommon.Paths;

internal abstract partial class RemoteNodeBase
{
    private static int s_lastRevision;

    protected RemoteNodeBase(IBardVisualRemotePath remotePath)
    {
      SetRemotePath(remotePath);
      SetRevision(Interlocked.Increment(ref s_lastRevision));
      SetLastModifiedTimeUtc(DateTime.UtcNow);
    }

    public DateTime GetTimestamp()
    {
      return GetLastModifiedTimeUtc();
    }
}
