using System;
using System.Threading;

namespace drarinex.shared.Threading
{
    /// <summary>
    /// Spins a little on each call, yielding the processor now and then, and counts the calls.
    /// </summary>
    public struct SpinWait
    {
        private int m_count;

        /// <summary>
        /// Spins once; the number of spins so far.
        /// </summary>
        public int Spin()
        {
            m_count++;
            if (Environment.ProcessorCount == 1 || m_count % 20 == 0)
                Thread.Yield();
            else
                Thread.SpinWait(20);
            return m_count;
        }
    }
}
