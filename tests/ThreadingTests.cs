using System.Threading;
using drarinex.shared.Threading;
using Xunit;

namespace drarinex.shared.Tests
{
    public class ThreadingTests
    {
        private ThinEvent _event;

        [Fact]
        public void ThinEventBlocksAWaiterUntilSetAndResets()
        {
            bool passed = false;
            Thread waiter = new Thread(() => { _event.Wait(); passed = true; });
            waiter.Start();

            // long enough for the waiter to spin out and block on its event
            Thread.Sleep(500);
            Assert.False(passed);
            _event.Set();
            Assert.True(waiter.Join(5000));
            Assert.True(passed);

            _event.Reset();
            passed = false;
            waiter = new Thread(() => { _event.Wait(); passed = true; });
            waiter.Start();
            Assert.False(waiter.Join(300));
            _event.Set();
            Assert.True(waiter.Join(5000));
        }
    }
}
