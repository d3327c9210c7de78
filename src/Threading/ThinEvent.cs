using System.Threading;

namespace drarinex.shared.Threading
{
    /// <summary>
    /// Defines a synchronization event.
    /// </summary>
    public struct ThinEvent
    {
        const int s_spinCount = 4000;

        private int m_state; // Stores the desired signal state of the event
        /// <summary>
        /// Created only when a waiter has spun past s_spinCount.
        /// </summary>
        private EventWaitHandle m_eventObj; // Lazily initialized WaitHandle that is used for blocking

        /// <summary>
        /// Set the event making it signaled.
        /// </summary>
        public void Set()
        {
            // there is no conflict for the state
            m_state = 1;
            Thread.MemoryBarrier(); // add a full memory barrier to make sure that threads notice the change.

            // set the event if we created one
            if (m_eventObj != null)
                m_eventObj.Set();
        }

        /// <summary>
        /// Reset the event making it unsignaled.
        /// </summary>
        public void Reset()
        {
            // there is no conflict for the state
            m_state = 0;

            // reset the event if we created one
            if (m_eventObj != null)
                m_eventObj.Reset();
        }

        /// <summary>
        /// Wait until the event is signaled.
        /// </summary>
        public void Wait()
        {
            SpinWait spin = new SpinWait();

            while (m_state == 0)
            {
                // Spins until Spin() reaches s_spinCount before falling back to a kernel event.
                if (spin.Spin() < s_spinCount) 
                    continue;

                if (m_eventObj == null)
                {
                    // The initial state comes from m_state, so a Set that happened before creation
                    // is not lost.
                    ManualResetEvent newMRE = new ManualResetEvent(m_state == 1);
                    // Only one event is ever installed. A thread that loses the race closes its
                    // own event.
                    if (Interlocked.CompareExchange(ref m_eventObj, newMRE, null) != null)
                        newMRE.Close();
                    else if (m_state == 1)
                        m_eventObj.Set();
                }
                m_eventObj.WaitOne();
            }
        }
    }
}
