/*
 * Wraps a System.Threading.Timer that first fires one period after Start and then every period.
 * Start and Stop lock on the instance, and Start stops any earlier timer first. Each tick runs the
 * callback only if no other callback is still running and the timer is still marked running.
 */
using System;
using System.Threading;

namespace drarinex.shared
{
    public delegate void TimerCallback(object state);

    /// <summary>
    /// Calls back every period milliseconds between Start and Stop; a callback never overlaps another.
    /// </summary>
    public class Timer
    {
        private TimerCallback _callback;
        private object _state;
        private int _period;
        private System.Threading.Timer _timer;
        private volatile bool _running = false;
        private int _inCallback = 0;

        /// <param name="resolution">Kept for the callers' sake; the period sets the pace.</param>
        public Timer(TimerCallback callback, object state, int period, int resolution)
        {
            _callback = callback;
            _state = state;
            _period = period;
        }

        public void Start()
        {
            lock (this)
            {
                Stop();
                try
                {
                    _running = true;
                    _timer = new System.Threading.Timer(Tick, null, _period, _period);
                }
                catch (Exception e)
                {
                    _running = false;
                    throw new TimerStartException(e.Message);
                }
            }
        }

        public void Stop()
        {
            lock (this)
            {
                _running = false;
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void Tick(object state)
        {
            // Atomically takes the flag from 0 to 1; a tick that finds it already taken returns at
            // once, so that tick is dropped rather than queued.
            if (Interlocked.CompareExchange(ref _inCallback, 1, 0) != 0)
                return;
            try
            {
                // A tick already under way when Stop disposes the timer sees false here and skips
                // the callback.
                if (_running)
                    _callback(_state);
            }
            finally
            {
                // Cleared in finally so that a callback that throws doesn't block every later
                // tick.
                _inCallback = 0;
            }
        }
    }
}
