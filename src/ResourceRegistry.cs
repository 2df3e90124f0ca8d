/*
 * Registers remote sessions by equivalence: a duplicate of a held session is disposed and null
 * returned, otherwise the returned keeper's release removes and disposes it under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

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
        lock (m_managementLock)
        {
          if (m_nodes.Any(item => item.IsEquivalentTo(node))) 
          {
              node.Dispose();
              return null;
          }
          return new IBardCore.Utils.ResourceKeeper(() => m_nodes.Add(node), () =>
          {
            lock (m_managementLock)
            {
              m_nodes.Remove(node);
              node.Dispose();
            }
          });
        }
      }
      catch
      {
        // On any failure the node is disposed before rethrowing, so the caller never has to
        // dispose it.
        node.Dispose();
        throw;
      }
    }
}
