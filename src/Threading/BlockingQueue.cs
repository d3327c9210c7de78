using System.Collections.Generic;
using System.Threading;

namespace drarinex.shared.Threading
{
    internal class Cell<T>
    {
        internal T m_obj;
        internal Cell(T obj) { m_obj = obj; }
    }

    /// <summary>
    /// Unbounded queue where Enqueue is a rendezvous: it returns only after a consumer has taken
    /// that very item.
    /// </summary>
    public class BlockingQueue<T>
    {
        public void Enqueue(T obj)
        {
            // Each item gets its own Cell so Contains matches by reference, even when equal values
            // are queued twice.
            Cell<T> cell = new Cell<T>(obj);
            Monitor.Enter(m_queue);
            try
            {
                // Since the queue is unbounded, no need to ever
                // wait to enqueue an item but we must wake up any
                // other thread to tell it there is data to dequeue
                m_queue.Enqueue(cell);
                Monitor.PulseAll(m_queue);

                // Wait until this item is removed by a dequeuer
                while (m_queue.Contains(cell)) Monitor.Wait(m_queue);
            }
            finally { Monitor.Exit(m_queue); }
        }

        public T Dequeue()
        {
            Cell<T> cell;
            Monitor.Enter(m_queue);
            try
            {
                // If there isn't an item to dequeue, wait
                while (m_queue.Count == 0) Monitor.Wait(m_queue);

                // Dequeue the item and wake any enqueuing thread
                cell = m_queue.Dequeue();
                // PulseAll because several producers may be waiting, each on its own cell.
                Monitor.PulseAll(m_queue);
            }
            finally { Monitor.Exit(m_queue); }
            return cell.m_obj;
        }

        private Queue<Cell<T>> m_queue = new Queue<Cell<T>>();

    }
}
