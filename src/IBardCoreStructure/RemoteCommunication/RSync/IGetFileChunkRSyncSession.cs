/*
 * Chunked download session in which GetFileChunk reads by offset and uint size within FileSize,
 * between StartTransfer and EndTransfer.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.RSync
{
    public interface IGetFileChunkRSyncSession
    {
        long FileSize { get; }
        void StartTransfer();
        byte[] GetFileChunk(long offset, uint chunkSize);
        void EndTransfer();
    }
}
