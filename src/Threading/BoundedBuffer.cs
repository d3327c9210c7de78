using System.Collections.Generic;
using System.Threading;


namespace drarinex.shared.Threading
{
    /// <summary>
    /// Producer/consumer queue holding at most 128 items; Enqueue blocks while full, Dequeue blocks
    /// while empty.
    /// </summary>
    public class BoundedBuffer<T>
    {
        const int s_maxBufferSize = 128;
        private int m_consumersWaiting;
        private int m_producersWaiting;

        // This method is called by producer threads to enqueue an item:
        public void Enqueue(T obj)
        {
            Monitor.Enter(m_queue);
            try
            {
                // Wait while the buffer is full
                while (m_queue.Count == s_maxBufferSize)
                {
                    // Waiter counts let the other side skip PulseAll when nobody waits; they
                    // change only while the lock is held.
                    m_producersWaiting++;
                    Monitor.Wait(m_queue);
                    m_producersWaiting--;
                }
                m_queue.Enqueue(obj);
                // If any consumers are waiting, notify them of new object
                if (m_consumersWaiting > 0) Monitor.PulseAll(m_queue);
            }
            finally { Monitor.Exit(m_queue); }
        }

        // This function is called by consumer threads to Dequeue an item:
        public T Dequeue()
        {
            T item;
            Monitor.Enter(m_queue);
            try
            {
                // Wait while the buffer is empty
                while (m_queue.Count == 0)
                {
                    // The loop re-checks the count after waking, since another consumer may have
                    // taken the item first.
                    m_consumersWaiting++;
                    Monitor.Wait(m_queue);
                    m_consumersWaiting--;
                }
                item = m_queue.Dequeue();
                // If any Producers are waiting, notify them that item is gone
                if (m_producersWaiting > 0) Monitor.PulseAll(m_queue);
            }
            finally { Monitor.Exit(m_queue); }
            return item;
        }

        private Queue<T> m_queue = new Queue<T>();
    }

}
