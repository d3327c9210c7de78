using System.Threading;

namespace drarinex.shared.Threading
{
    /// <summary>
    /// A reusable barrier for a fixed number of threads. Phases alternate between two manual-reset
    /// events, so a thread entering the next phase cannot slip through the event still set from the
    /// previous one.
    /// </summary>
    public class Barrier
    {
        volatile int m_count; // number of processes required to meet the barrier so far
        int m_originalCount; // number of processes required to meet the barrier
        ManualResetEvent m_oddEvent; // event signaled at odd phase of the barrier
        ManualResetEvent m_evenEvent; // event signaled at even phase of the barrier
        volatile bool m_sense; // `false` for even, `true` for odd

        public Barrier(int count)
        {
            m_count = count;
            m_originalCount = count;
            m_oddEvent = new ManualResetEvent(false);
            m_evenEvent = new ManualResetEvent(false);
        }

        public void Await()
        {
            // The phase is read before decrementing. A waiter then blocks on this phase's event
            // even if the last thread flips m_sense first.
            bool currentPhase = m_sense;
            // With a count of 1 the only participant never blocks.
            if (m_count == 1 || Interlocked.Decrement(ref m_count) == 0)
            {
                // we are the last thread for this phase.
                m_count = m_originalCount;
                m_sense = !currentPhase;

                if (currentPhase)
                {
                    m_evenEvent.Reset();
                    m_oddEvent.Set();
                }
                else
                {
                    m_oddEvent.Reset();
                    m_evenEvent.Set();
                }
            }
            else
            {
                // not the last thread, wait until the thread that satisfies the barrier signals.
                if (currentPhase)
                    m_oddEvent.WaitOne();
                else
                    m_evenEvent.WaitOne();
            }
        }
    }
}
