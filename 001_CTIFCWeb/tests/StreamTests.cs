/*
 * Unit tests for ChunkStream and BlockingFIFOQueue, checked only through their public calls: how
 * written bytes come back through Read, what an empty write or Close does to readers and writers,
 * and how the queue blocks and behaves after Abort. The blocking tests run the waiting call on a
 * Task, and a 200 ms wait that times out shows that the call is still blocked.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CT.IFC.Web.Tests
{
    public class StreamTests
    {
        [Fact]
        public void ChunkStreamRegroupsDataAcrossChunks()
        {
            ChunkStream stream = new ChunkStream(4, Int32.MaxValue);
            byte[] data = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            stream.Write(data, 0, 3);
            stream.Write(data, 3, 7);
            stream.FinishWriting();

            byte[] buffer = new byte[16];
            // Seven bytes come back from one Read although they were written as 3 and 7, so reads
            // do not follow write boundaries; the next Read, offered 9, gets the 3 that are left.
            Assert.Equal(7, stream.Read(buffer, 0, 7));
            Assert.Equal(3, stream.Read(buffer, 7, 9));
            Assert.Equal(data, new ArraySegment<byte>(buffer, 0, 10));
            // Once FinishWriting has been called and the data is drained, Read returns 0 as the
            // end of the stream.
            Assert.Equal(0, stream.Read(buffer, 0, 16));
        }

        [Fact]
        public void AnEmptyWriteIsTheEndMarker()
        {
            ChunkStream stream = new ChunkStream(4, Int32.MaxValue);
            stream.Flush();
            // A zero-length Write ends the stream: no chunk is available after it, Read returns 0,
            // and a later Write throws ObjectDisposedException.
            stream.Write(new byte[0], 0, 0);
            Assert.False(stream.IsReadChunkAvailable());
            Assert.Equal(0, stream.Read(new byte[4], 0, 4));
            Assert.Throws<ObjectDisposedException>(() => stream.Write(new byte[] { 1 }, 0, 1));
        }

        [Fact]
        public void ReaderBlocksUntilAChunkComesOrTheStreamIsClosed()
        {
            ChunkStream stream = new ChunkStream(4, 1);
            Task<int> read = Task.Run(() => stream.Read(new byte[8], 0, 8));
            Assert.False(read.Wait(200));
            stream.Write(new byte[] { 1, 2, 3, 4, 5, 6 }, 0, 6);
            stream.FinishWriting();
            // The reader, offered 8 bytes, gets all 6 written bytes once writing is finished.
            Assert.Equal(6, read.Result);

            ChunkStream closed = new ChunkStream(4, 1);
            Task<bool> waiting = Task.Run(() => closed.IsReadChunkAvailable());
            Assert.False(waiting.Wait(200));
            // Close wakes a reader that is waiting in IsReadChunkAvailable, which then returns
            // false; FinishWriting after Close does not throw.
            closed.Close();
            Assert.True(waiting.Wait(5000));
            Assert.False(waiting.Result);
            closed.FinishWriting();
        }

        [Fact]
        public void QueueBlocksWhileFullAndAbortReleasesWaiters()
        {
            BlockingFIFOQueue<string> queue = new BlockingFIFOQueue<string>(1);
            queue.Enqueue("a");
            Task enqueue = Task.Run(() => queue.Enqueue("b"));
            // The queue was built with 1 and already holds one item, so the second Enqueue blocks
            // until Dequeue frees the place.
            Assert.False(enqueue.Wait(200));
            Assert.Equal("a", queue.Dequeue());
            enqueue.Wait();
            Assert.Equal(1, queue.Length());

            // After Abort, Dequeue returns null at once although an item is queued, and Enqueue
            // returns without blocking; the length stays 1 through both calls.
            queue.Abort();
            Assert.Null(queue.Dequeue());
            queue.Enqueue("c");
            Assert.Equal(1, queue.Length());

            BlockingFIFOQueue<string> empty = new BlockingFIFOQueue<string>(1);
            Task<string> waiting = Task.Run(() => empty.Dequeue());
            Assert.False(waiting.Wait(200));
            // Abort also releases a Dequeue that is already waiting on an empty queue, and that
            // call returns null.
            empty.Abort();
            Assert.Null(waiting.Result);
        }
    }
}
