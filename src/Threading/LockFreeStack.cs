/*
 * An unbounded last-in-first-out stack shared between threads without locks. Push and Pop each
 * read the volatile head and retry a compare-and-swap until no other thread has changed the head
 * in between. A node's next link is fixed before the node is published as the head.
 */
using System.Threading;

namespace drarinex.shared.Threading
{
    public class LockFreeStack<T>
    {
        // The head of the stack
        private volatile StackNode<T> m_head;

        public void Push(T item)
        {
            StackNode<T> node = new StackNode<T>(item);
            StackNode<T> headSnapshot;
            do
            {
                // The new node points at the head it saw. The swap below succeeds only if that
                // head is still current.
                headSnapshot = m_head;
                node.m_next = headSnapshot;
            } while (m_head != headSnapshot || Interlocked.CompareExchange(ref m_head, node, headSnapshot) != headSnapshot);
        }

        public T Pop()
        {
            StackNode<T> headSnapshot;
            SpinWait spin = new SpinWait();
            while (true)
            {
                headSnapshot = m_head;
                // On an empty stack Pop does not return. It spins until another thread pushes an
                // item.
                if (headSnapshot == null)
                {
                    spin.Spin();
                    continue;
                }
                StackNode<T> nextNode = headSnapshot.m_next;
                // If the head changed after the snapshot, nextNode may be stale, so the loop
                // starts over.
                if (m_head != headSnapshot) continue;
                if (Interlocked.CompareExchange(ref m_head, nextNode,
                headSnapshot) != headSnapshot) continue;
                break;
            }
            return headSnapshot.m_value;
        }
    }

#pragma warning disable 169, 420
    internal class StackNode<T>
    {
        internal T m_value; // This node's value
        internal StackNode<T> m_next; // Pointer to next node in the stack

        internal StackNode(T val) { m_value = val; }
    }

}
