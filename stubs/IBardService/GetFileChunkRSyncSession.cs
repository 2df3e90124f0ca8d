// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// a session that reads an element's stored content by chunks (the bytes as stored: encrypted elements stay encrypted).
using IBardCoreStructure.RemoteCommunication.RSync;
using System;
using System.IO;

namespace IBardService
{
    public class GetFileChunkRSyncSession : IGetFileChunkRSyncSession, IDisposable
    {
        private readonly IBardServer server;
        private readonly long fileId;
        private byte[] content;

        public GetFileChunkRSyncSession(IBardServer server, long fileId, uint transferId)
        {
            this.server = server;
            this.fileId = fileId;
            TransferId = transferId;
        }

        public uint TransferId { get; private set; }

        public long FileSize
        {
            get
            {
                EnsureStarted();
                return content.LongLength;
            }
        }

        public void StartTransfer()
        {
            using (Stream stream = server.ReadContent(fileId, null))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                content = memory.ToArray();
            }
        }

        /// <summary>The bytes from offset, at most chunkSize of them; null at the end.</summary>
        public byte[] GetFileChunk(long offset, uint chunkSize)
        {
            EnsureStarted();
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (offset >= content.LongLength || chunkSize == 0)
            {
                return null;
            }
            long length = Math.Min(chunkSize, content.LongLength - offset);
            var chunk = new byte[length];
            Array.Copy(content, offset, chunk, 0, length);
            return chunk;
        }

        public void EndTransfer()
        {
            content = null;
        }

        public void Dispose()
        {
            content = null;
        }

        private void EnsureStarted()
        {
            if (content == null)
            {
                throw new InvalidOperationException("StartTransfer first.");
            }
        }
    }
}
