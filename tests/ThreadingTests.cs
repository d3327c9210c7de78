/*
 * Tests the library's blocking primitives by running work on background threads and timing joins.
 * A short join that times out shows that a thread is blocked, and a long join that succeeds shows
 * that it was released. WaitsUntilGiven packages this pattern for a take that must wait until a
 * matching give. Other tests add concurrent producers to check ordering and that no item is lost.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using drarinex.shared.Threading;
using Barrier = drarinex.shared.Threading.Barrier;
using Xunit;

namespace drarinex.shared.Tests
{
    public class ThreadingTests
    {
        private ThinEvent _event;

        private static Thread Start(ThreadStart work)
        {
            // Background threads can't keep the test process alive if a wait never ends.
            Thread thread = new Thread(work) { IsBackground = true };
            thread.Start();
            return thread;
        }

        /// <summary>Starts take on a thread, sees that it waits, then gives; what was taken.</summary>
        private static T WaitsUntilGiven<T>(System.Func<T> take, ThreadStart give)
        {
            T taken = default(T);
            Thread taker = Start(() => taken = take());
            // A 200 ms join that times out shows that take is blocked and not merely slow to
            // start.
            Assert.False(taker.Join(200));
            give();
            Assert.True(taker.Join(5000));
            return taken;
        }

        [Fact]
        public void BarrierHoldsEveryThreadUntilAllHaveArrivedInEachPhase()
        {
            Barrier barrier = new Barrier(3);
            int[] arrived = new int[2];
            List<int> seen = new List<int>();
            // Thread i sleeps 50 × i ms before each arrival, so the threads reach the barrier at
            // different times.
            Thread[] threads = Enumerable.Range(0, 3).Select(i => Start(() =>
            {
                for (int phase = 0; phase < 2; phase++)
                {
                    Thread.Sleep(50 * i);
                    Interlocked.Increment(ref arrived[phase]);
                    barrier.Await();
                    // Each thread records the arrival count after passing, so any value below 3
                    // would mean a thread passed early. Six entries come from 3 threads × 2
                    // phases.
                    lock (seen)
                        seen.Add(arrived[phase]);
                }
            })).ToArray();

            Assert.All(threads, t => Assert.True(t.Join(5000)));
            Assert.Equal(Enumerable.Repeat(3, 6), seen);
        }

        [Fact]
        public void BlockingQueueDequeueWaitsForAnItemAndEnqueueForItsTaking()
        {
            BlockingQueue<int> queue = new BlockingQueue<int>();
            Assert.Equal(7, WaitsUntilGiven(queue.Dequeue, () => queue.Enqueue(7)));

            int taken = 0;
            Thread consumer = Start(() => { Thread.Sleep(300); taken = queue.Dequeue(); });
            Stopwatch watch = Stopwatch.StartNew();
            queue.Enqueue(8);
            // Enqueue must block until its item is taken, which here is about 300 ms. The 250 ms
            // bound allows for timer slack.
            Assert.True(watch.ElapsedMilliseconds >= 250);
            Assert.True(consumer.Join(5000));
            Assert.Equal(8, taken);

            // the taking of its item lets the producer go, though another taker waits too
            int[] takenByEach = new int[2];
            Thread[] takers = Enumerable.Range(0, 2).Select(i => Start(() => takenByEach[i] = queue.Dequeue())).ToArray();
            Thread.Sleep(200);
            // This Enqueue must return once either taker takes its item, even though the other
            // taker is still waiting.
            Assert.True(Start(() => queue.Enqueue(1)).Join(5000));
            // This item releases the remaining taker, so both values must end up taken.
            queue.Enqueue(2);
            Assert.All(takers, t => Assert.True(t.Join(5000)));
            Assert.Equal(new[] { 1, 2 }, takenByEach.OrderBy(i => i));
        }

        [Fact]
        public void BoundedBufferWaitsWhileFullOrEmptyAndKeepsTheOrder()
        {
            BoundedBuffer<int> buffer = new BoundedBuffer<int>();
            Thread producer = Start(() => { for (int i = 0; i < 300; i++) buffer.Enqueue(i); });
            // The producer must block before all 300 items are in, so the 300 ms join fails.
            Assert.False(producer.Join(300));

            // Items come out in the order they went in.
            Assert.Equal(Enumerable.Range(0, 300), Enumerable.Range(0, 300).Select(i => buffer.Dequeue()).ToList());
            Assert.True(producer.Join(5000));

            Assert.Equal(9, WaitsUntilGiven(buffer.Dequeue, () => buffer.Enqueue(9)));
        }

        [Fact]
        public void LockFreeStackPopsLastFirstAndWaitsForAPush()
        {
            LockFreeStack<int> stack = new LockFreeStack<int>();
            // Pop on an empty stack waits for a push instead of returning.
            Assert.Equal(5, WaitsUntilGiven(stack.Pop, () => stack.Push(5)));

            Thread[] pushers = Enumerable.Range(0, 4).Select(p => Start(() => { for (int i = 0; i < 1000; i++) stack.Push(p * 1000 + i); })).ToArray();
            Assert.All(pushers, t => Assert.True(t.Join(5000)));
            stack.Push(-1);
            stack.Push(-2);
            // After the concurrent pushes, the last two pushes pop first, in last-in first-out
            // order.
            Assert.Equal(-2, stack.Pop());
            Assert.Equal(-1, stack.Pop());
            // Sorting the remaining pops checks that none of the 4000 concurrent pushes was lost
            // or duplicated.
            Assert.Equal(Enumerable.Range(0, 4000), Enumerable.Range(0, 4000).Select(i => stack.Pop()).OrderBy(i => i));
        }

        [Fact]
        public void ThinEventBlocksAWaiterUntilSetAndResets()
        {
            bool passed = false;
            Thread waiter = Start(() => { _event.Wait(); passed = true; });

            // long enough for the waiter to spin out and block on its event
            Thread.Sleep(500);
            Assert.False(passed);
            _event.Set();
            Assert.True(waiter.Join(5000));
            Assert.True(passed);

            // Reset makes the event unsignalled again, so the next Wait blocks until Set.
            _event.Reset();
            waiter = Start(() => _event.Wait());
            Assert.False(waiter.Join(300));
            _event.Set();
            Assert.True(waiter.Join(5000));
        }
    }
}
