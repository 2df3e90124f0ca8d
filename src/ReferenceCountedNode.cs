/*
 * Counts the synchronized nodes a remote node still waits on: Attach adds one and subscribes to
 * the node's change event, the first change unsubscribes and takes one off, and WaitUntilIdle
 * blocks until the count reaches zero.
 */
using System;
using System.Threading;

internal abstract class ReferenceCountedNode : RemoteNodeBase
{
    private int m_pendingCount;
    private readonly object m_countLock = new object();
    private readonly Utils.ThreadSafeDisposeController m_disposeController = new Utils.ThreadSafeDisposeController();

    public ReferenceCountedNode(IBardCommon.Paths.IBardVisualRemotePath remotePath) : base(remotePath)
    {
    }

    internal void WaitUntilIdle()
    {
      lock (m_countLock)
      {
        // Rechecks the count after each wake-up, as the monitor pattern requires; Dispose also
        // ends this wait by setting the count to zero and pulsing.
        while (m_pendingCount > 0)
          Monitor.Wait(m_countLock);
      }
    }

    protected void Attach(SynchronizedNode node)
    {
      lock (m_countLock)
      {
        m_pendingCount++;
      }
      node.SubscribeChanged(new EventHandler<SynchronizedNode.ChangedEventArgs>(OnNodeChanged));
    }

    private void OnNodeChanged(object sender, SynchronizedNode.ChangedEventArgs e)
    {
      lock (m_countLock)
      {
        (sender as SynchronizedNode).UnsubscribeChanged(new EventHandler<SynchronizedNode.ChangedEventArgs>(OnNodeChanged));
        m_pendingCount--;
        if (m_pendingCount == 0)
          Monitor.PulseAll(m_countLock);
      }
    }

    public override void Dispose()
    {
      if (m_disposeController.CheckFirstTime())
      {
        base.Dispose();
        lock (m_countLock)
        {
          m_pendingCount = 0;
          Monitor.PulseAll(m_countLock);
        }
      }
    }
}
