/*
 * Bytes written on one thread are read on another as fixed-size chunks. Write fills a buffer of
 * chunkSize bytes and hands each full buffer, as a fresh copy, to a bounded BlockingFIFOQueue.
 * Flush and FinishWriting hand over a partly filled buffer, and FinishWriting then adds an empty
 * array as an end marker. Read takes chunks off the queue, blocking until one arrives, and treats
 * the empty chunk, or a null from the aborted queue, as the end of the stream, closing itself.
 */
using System;
using System.IO;

namespace CT.IFC.Web
{
    public class ChunkStream : Stream
    {
        private Int32 m_chunkSize = 0;
        private MemoryStream m_writingChunk = null;
        private MemoryStream m_readingChunk = null;
        private BlockingFIFOQueue<byte[]> m_chunks = null;
        private volatile Boolean m_closed = false;

        public ChunkStream(Int32 chunkSize, Int32 maxQueuedChunks)
        {
            m_chunkSize = chunkSize;
            m_writingChunk = new MemoryStream(new Byte[m_chunkSize]);
            m_chunks = new BlockingFIFOQueue<byte[]>(maxQueuedChunks);
        }

        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            CheckEmptyReadChunk();
            if (m_closed) return 0;
            Int32 totalRead = 0;
            Int32 maxOffset = offset + count;
            Int32 currOffset = offset;
            // Keeps reading across chunks until count bytes are copied or the end marker arrives,
            // so it blocks instead of returning a short read while more data is coming. Example:
            // with count 10 and 4 bytes left in the current chunk, it copies 4 and then dequeues;
            // if that is the end marker, the stream closes and 4 is returned.
            while (currOffset < maxOffset && !m_closed)
            {
                Int32 readCount = Math.Min(maxOffset - currOffset, (Int32)(m_readingChunk.Length - m_readingChunk.Position));
                m_readingChunk.Read(buffer, currOffset, readCount);
                currOffset += readCount;
                totalRead += readCount;
                CheckEmptyReadChunk();
            }
            return totalRead;
        }

        private void CheckEmptyReadChunk()
        {
            if (!m_closed && (m_readingChunk == null || m_readingChunk.Position >= m_readingChunk.Length))
            {
                // Dequeue returns null once Close has aborted the queue, which ends the stream too.
                m_readingChunk = new MemoryStream(m_chunks.Dequeue() ?? new Byte[0]);
                // A zero-length chunk is the end marker from FinishWriting; closing here makes
                // later Read calls return 0.
                if (m_readingChunk.Length == 0) Close();
            }
        }

        public Boolean IsReadChunkAvailable()
        {
            CheckEmptyReadChunk();
            if (m_closed) return false;
            return true;
        }

        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            if (m_closed) throw new ObjectDisposedException("Stream closed!");
            // A zero-byte write, or any write from an empty buffer, ends the stream the way
            // FinishWriting does instead of being ignored.
            if (count == 0 || buffer.Length == 0)
            {
                this.FinishWriting();
                return;
            }
            Int32 maxOffset = offset + count;
            Int32 currOffset = offset;
            while (currOffset < maxOffset)
            {
                // Example: with chunk size 1024, a 2500-byte write enqueues two 1024-byte chunks;
                // the last 452 bytes stay buffered until a later write fills the chunk or Flush or
                // FinishWriting sends them.
                Int32 writeCount = Math.Min(maxOffset - currOffset, m_chunkSize - (Int32)m_writingChunk.Position);
                m_writingChunk.Write(buffer, currOffset, writeCount);
                currOffset += writeCount;
                CheckWritingBufferFull();
            }
        }

        private void CheckWritingBufferFull()
        {
            if (m_writingChunk.Position >= m_chunkSize)
            {
                AddCurrentWritingChunk();
            }
        }

        private void AddCurrentWritingChunk()
        {
            Int32 len = (Int32)m_writingChunk.Position;
            // With nothing buffered no chunk is sent, since an empty one would be read as the end
            // of the stream.
            if (len == 0) return;
            Byte[] data = new Byte[len];
            m_writingChunk.Position = 0;
            m_writingChunk.Read(data, 0, len);
            m_writingChunk.Position = 0;
            m_chunks.Enqueue(data);
        }

        public void FinishWriting()
        {
            // Unlike Flush this does not throw after Close: the reader is gone then, and the
            // aborted queue drops what is added.
            AddCurrentWritingChunk();
            m_chunks.Enqueue(new Byte[0]);
        }

        public override void Close()
        {
            base.Close();
            m_closed = true;
            // Wakes a reader that is still waiting for a chunk.
            m_chunks.Abort();
        }

        #region stream impl
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Flush()
        {
            if (m_closed) throw new ObjectDisposedException("Stream closed!");
            AddCurrentWritingChunk();
        }

        public override long Length
        {
            get { throw new NotSupportedException("seeking not supported!"); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException("seeking not supported!");
            }
            set
            {
                throw new NotSupportedException("seeking not supported!");
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("seeking not supported!");
        }

        public override void SetLength(long value)
        {
        }

        #endregion
    }
}
