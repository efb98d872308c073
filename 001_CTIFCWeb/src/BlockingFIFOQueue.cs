/*
 * Bounded first-in first-out queue shared between threads: Enqueue blocks while the queue is full
 * and Dequeue blocks while it is empty, both waiting on one lock that every change pulses. Abort
 * wakes all waiters for good, after which Enqueue drops its item and Dequeue returns null.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CT.IFC.Web
{
    public class BlockingFIFOQueue<T> : IDisposable where T : class
    {
        /// <summary>
        /// Enqueue waits while Count is at or above this; with zero or less it waits until Abort.
        /// </summary>
        private Int32 m_maxLength;
        private volatile Boolean m_abort = false;
        private Queue<T> m_queue = new Queue<T>();
        private Object m_locker = new Object();

        public BlockingFIFOQueue(Int32 maxLength)
        {
            m_maxLength = maxLength;
        }

        public void Abort()
        {
            lock (m_locker)
            {
                m_abort = true;
                Monitor.PulseAll(m_locker);
            }
        }

        public void Enqueue(T o)
        {
            lock (m_locker)
            {
                while (m_queue.Count >= m_maxLength)
                {
                    if (m_abort) return;
                    Monitor.Wait(m_locker);
                }
                if (m_abort) return;
                m_queue.Enqueue(o);
                Monitor.PulseAll(m_locker);
            }
        }

        public T Dequeue()
        {
            lock (m_locker)
            {
                while (m_queue.Count == 0)
                {
                    if (m_abort) return null;
                    Monitor.Wait(m_locker);
                }
                // Checked again after the wait, so once aborted, items still queued are no longer
                // handed out.
                if (m_abort) return null;
                T o = m_queue.Dequeue();
                Monitor.PulseAll(m_locker);
                return o;
            }
        }

        public Int64 Length()
        {
            lock (m_locker)
            {
                return m_queue.Count;
            }
        }

        public void Dispose()
        {
            lock (m_locker)
            {
                m_queue.Clear();
                Abort();
            }
        }
    }
}
