using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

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
