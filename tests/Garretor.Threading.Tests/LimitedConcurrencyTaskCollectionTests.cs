using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Garretor.Threading.Tests
{
    public class LimitedConcurrencyTaskCollectionTests
    {
        [Fact]
        public async Task Action_RunsWithinLimit()
        {
            var collection = new LimitedConcurrencyTaskCollection(2);
            using var gate = new ManualResetEventSlim();
            var done = 0;
            // With a limit of 2, the first two items block on gate and the other three queue. That
            // gives counts of 2 and 3 before Set.
            var tasks = Enumerable.Range(0, 5).Select(_ => collection.AddTask(() => { gate.Wait(); Interlocked.Increment(ref done); })).ToArray();
            Assert.Equal(2, collection.ConcurrentCount);
            Assert.Equal(3, collection.WaitingCount);
            gate.Set();
            await Task.WhenAll(tasks);
            Assert.Equal(5, done);
        }

        [Fact]
        public async Task Function_ReturnsResultOrException()
        {
            var collection = new LimitedConcurrencyTaskCollection(2);
            // Results come back in submission order even though at most two items run at once.
            Assert.Equal(new[] { 0, 2, 4, 6 }, await Task.WhenAll(Enumerable.Range(0, 4).Select(i => collection.AddTask(() => i * 2))));
            await Assert.ThrowsAsync<InvalidOperationException>(() => collection.AddTask<int>(() => throw new InvalidOperationException()));
        }

        [Fact]
        public async Task AsyncFunction_HoldsSlotUntilItsTaskEnds()
        {
            var collection = new LimitedConcurrencyTaskCollection(2);
            var gate = new TaskCompletionSource();
            var started = 0;
            // The outer task yields the inner task. The inner task keeps its slot until it ends,
            // so only two bodies can start while gate is unset.
            var tasks = Enumerable.Range(0, 4).Select(i => collection.AddTask<Task<int>>(async () =>
            {
                Interlocked.Increment(ref started);
                await gate.Task;
                return i < 3 ? i : throw new InvalidOperationException();
            })).ToArray();
            Assert.True(SpinWait.SpinUntil(() => started >= 2, 5000));
            // No third start within 200 ms shows that awaiting does not free a slot.
            Assert.False(SpinWait.SpinUntil(() => started > 2, 200));
            Assert.Equal(2, collection.ConcurrentCount);
            Assert.Equal(2, collection.WaitingCount);
            gate.SetResult();
            Assert.Equal(new[] { 0, 1, 2 }, await Task.WhenAll(tasks.Take(3).Select(async t => await await t)));
            await Assert.ThrowsAsync<InvalidOperationException>(async () => await await tasks[3]);
        }

        [Fact]
        public async Task UnstartedTask_RunsAndStartedOrNullIsRefused()
        {
            var collection = new LimitedConcurrencyTaskCollection(1);
            var ran = false;
            // An unstarted task is started by the collection. A task that has already started is
            // refused.
            await collection.AddTask(new Task(() => ran = true));
            Assert.True(ran);
            // ThrowsAsync needs exactly Exception, not a subtype.
            await Assert.ThrowsAsync<Exception>(() => collection.AddTask(Task.CompletedTask));
            await Assert.ThrowsAsync<ArgumentNullException>(() => collection.AddTask((Task)null));
        }

        [Fact]
        public async Task Cancellation_EndsWaitingItemsAndTheRestStillRun()
        {
            var collection = new LimitedConcurrencyTaskCollection(1);
            using var gate = new ManualResetEventSlim();
            using var source = new CancellationTokenSource();
            var ran = false;
            // This takes the only slot, so the next two items are still waiting when the token is
            // cancelled.
            _ = collection.AddTask(() => gate.Wait());
            // The expression body returns bool, so this is a function item. The braced body below
            // is an action item.
            var function = collection.AddTask(() => ran = true, source.Token);
            var action = collection.AddTask(() => { ran = true; }, source.Token);
            var last = collection.AddTask(() => 3);
            source.Cancel();
            gate.Set();
            await Assert.ThrowsAsync<TaskCanceledException>(() => function);
            await Assert.ThrowsAsync<TaskCanceledException>(() => action.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(3, await last.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.False(ran);
            Assert.True(SpinWait.SpinUntil(() => collection.ConcurrentCount == 0, 10000));
        }

        [Fact]
        public async Task Limit_RaisingStartsWaitingItemsAndNegativeIsRefused()
        {
            var collection = new LimitedConcurrencyTaskCollection(1);
            Assert.Throws<ArgumentOutOfRangeException>(() => collection.SetMaximumConcurrentCount(-1));
            using var gate = new ManualResetEventSlim();
            // At a limit of 1, one item runs and five wait. Raising the limit to 4 starts three
            // more, leaving 2.
            var tasks = Enumerable.Range(0, 6).Select(_ => collection.AddTask(() => gate.Wait())).ToArray();
            collection.SetMaximumConcurrentCount(4);
            Assert.Equal(4, collection.ConcurrentCount);
            Assert.Equal(2, collection.WaitingCount);
            gate.Set();
            await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task Pause_KeepsSlotBusyAfterEachItem()
        {
            // A pause set on the collection or per item keeps the slot busy for 200 ms before the
            // second item starts. The 190 bound allows for timer slack.
            Assert.True(await Gap(new LimitedConcurrencyTaskCollection(1, 200), null) >= 190);
            Assert.True(await Gap(new LimitedConcurrencyTaskCollection(1), 200) >= 190);
        }

        /// <summary>
        /// 上一个结束到下一个开始的毫秒数
        /// </summary>
        private static async Task<long> Gap(LimitedConcurrencyTaskCollection collection, int? timeSpanCD)
        {
            var stopwatch = Stopwatch.StartNew();
            long end = 0, start = 0;
            var first = collection.AddTask(() => { end = stopwatch.ElapsedMilliseconds; }, default, timeSpanCD);
            var second = collection.AddTask(() => { start = stopwatch.ElapsedMilliseconds; });
            await Task.WhenAll(first, second);
            return start - end;
        }
    }
}
