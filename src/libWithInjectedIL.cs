using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IBardCommon.Paths;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.CrashRecovery;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.HighLevelLogic.SynchronizationDatabaseWrapper;


internal sealed class RemoveFileVersionAction : RemoteActionBase
{
    private IBardCoreStructure.RemoteCommunication.IRemoteFileVersionData m_fileVersionData;

    public RemoveFileVersionAction(IBardCoreStructure.RemoteCommunication.IRemoteFileVersionData fileVersionData, IBardCoreStructure.RemoteCommunication.RSync.IRSyncConnector connector, IBardCoreStructure.RemoteCommunication.Actions.IActionsAbstractFactory remoteActionFactory)
      : base(connector, remoteActionFactory)
    {
      m_fileVersionData = fileVersionData;
    }

    public override ICrashRecoveryInfo GetCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle localRootHandle, GuiProviderContext guiContext)
    {
      return new ZaldaVia.Actions.DummyVersionControlRecoveryInfo();
    }

    public override void SaveCrashRecoveryInfo(long currenTimeFileTimeUtc, ISynchronizationDatabaseSubtreeHandle localRootHandle, ICrashRecoveryInfoHandle crashCookie)
    {
      var action = GetActionsFactory().CreateRemoveFileVersionAction(currenTimeFileTimeUtc, m_fileVersionData.Id);
      using (var remoteActionSession = GetRSyncConnector().CreateSingleActionSession())
        remoteActionSession.PerformAction(action);
    }
}

internal sealed class Messages
{
    public static string[] Captions;
    static Messages()
    {
        Captions = new [] { "Time, UTC", "Tool" };
    }

    public static string FormatCountMessage(int code)
    {
      return String.Format("{0}: #{1}", "File version time conversion from local to UTC has failed", code);
    }

    public static string FormatTotalMessage(int code)
    {
      return String.Format("{0}: #{1}", "Application instance lock has failed", code);
    }
}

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

    protected bool IsRelatedTo(RemoteNodeBase other, IBardCommon.Paths.Ancestry ancestry)
    {
      var path = GetRemotePath();
      var otherPath = other.GetRemotePath();
      return path.IsInRelationTo(otherPath, ancestry);
    }

    public virtual void Dispose()
    {
    }
}

internal sealed class ResourceRegistry
{
    private readonly List<IVisualRemoteSession> m_nodes = new List<IVisualRemoteSession>();
    private readonly object m_managementLock = new object();
    public ResourceRegistry()
    {
    }

    public IDisposable Register(IVisualRemoteSession node)
    {
      try
      {
        bool lockTaken = false;
        try
        {
          Monitor.Enter(m_managementLock, ref lockTaken);
          if (m_nodes.Any(item => item.IsEquivalentTo(node))) 
          {
              node.Dispose();
              return null;
          }
          return new IBardCore.Utils.ResourceKeeper(() => m_nodes.Add(node), () =>
          {
            bool lockTaken2 = false;
            try
            {
              Monitor.Enter(m_managementLock, ref lockTaken2);
              m_nodes.Remove(node);
              node.Dispose();
            }
            finally
            {
              if (lockTaken2)
                Monitor.Exit(m_managementLock);
            }
          });
        }
        finally
        {
          if (lockTaken)
            Monitor.Exit(m_managementLock);
        }
      }
      catch
      {
        node.Dispose();
        throw;
      }
    }
}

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

internal sealed class DeleteWithRevisionCheckAction : RemoteActionBase
{
    long m_currentRevision;

    public DeleteWithRevisionCheckAction(IBardCoreStructure.RemoteCommunication.RSync.IRSyncConnector connector, IBardCoreStructure.RemoteCommunication.Actions.IActionsAbstractFactory remoteActionBackupFactory, long currentRevision)
      : base(connector, remoteActionBackupFactory)
    {
      m_currentRevision = currentRevision;
    }

    public override IBardCoreStructure.CrashRecovery.ICrashRecoveryInfo GetCrashRecoveryInfo(ISynchronizationDatabaseSubtreeHandle localRootHandle, IBardCoreStructure.HighLevelLogic.GUI.GuiProviderContext guiContext)
    {
      return new ZaldaVia.RecoveryInfo.DeleteFromIBardWithRevisionCheckRecoveryInfo(localRootHandle);
    }

    public override void SaveCrashRecoveryInfo(long currenTimeFileTimeUtc, ISynchronizationDatabaseSubtreeHandle localRootHandle, ICrashRecoveryInfoHandle crashCookie)
    {
      var action = GetActionsFactory().CreateDeleteWithRevisionCheckAction(currenTimeFileTimeUtc, m_currentRevision);
      try
      {
        using (var remoteActionSession = GetRSyncConnector().CreateNoTimeoutSingleActionSession())
            remoteActionSession.PerformAction(action);
      }
      catch (IBardCoreStructure.RemoteCommunication.Exceptions.ConnectionLostException)
      {
        throw;
      }
      catch (Exception)
      {
        crashCookie.Remove();
        throw;
      }
      localRootHandle.DeleteIfExists();
    }
}
