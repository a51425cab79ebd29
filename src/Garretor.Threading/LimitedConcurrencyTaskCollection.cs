/*
 * Runs queued tasks so that no more than MaximumConcurrentCount are running at once, with an
 * optional pause after each one. The public AddTask overloads wrap work in unstarted tasks,
 * enqueue them through the private AddTask and await them. Run reserves a slot under runSync, then
 * dequeues and starts the next task. A continuation chain then waits for that task, and for its
 * inner task when the result is itself a task, sleeps the cooldown, frees the slot and calls Run
 * again. ConcurrentCount is the shared slot count, changed only under runSync.
 */
using System.Collections.Concurrent;

namespace System.Threading.Tasks
{
    public class LimitedConcurrencyTaskCollection : ILimitedConcurrencyTaskCollection
    {
        /// <summary>
        /// Each entry holds the unstarted task, whether its result is itself a task to wait on, and
        /// a per-task cooldown in ms that takes precedence over TimeSpanCD.
        /// </summary>
        private readonly ConcurrentQueue<(Task task, bool isReturnTask, int? timeSpanCD)> _tasks = new ConcurrentQueue<(Task task, bool isReturnTask, int? timeSpanCD)>();

        private readonly object runSync = new object();

        public LimitedConcurrencyTaskCollection(int maximumConcurrentCount, int? timeSpanCD = null)
        {
            MaximumConcurrentCount = maximumConcurrentCount;
            TimeSpanCD = timeSpanCD;
        }

        public int MaximumConcurrentCount { get; private set; }
        public int ConcurrentCount { get; private set; }
        public int WaitingCount => this._tasks.Count;
        public int? TimeSpanCD { get; set; }

        public void SetMaximumConcurrentCount(int maximumConcurrentCount)
        {
            Check.RangeMin(nameof(maximumConcurrentCount), maximumConcurrentCount, 0);
            this.MaximumConcurrentCount = maximumConcurrentCount;
            // Raising the limit starts one Run per free slot. For example, going from 1 to 3 with
            // 1 running and 5 waiting calls Run twice. Lowering the limit starts nothing, and
            // later Run calls find no free slot until enough running tasks finish.
            while (this.ConcurrentCount < this.MaximumConcurrentCount && this.WaitingCount > 0)
            {
                Run();
            }
        }
        /// <summary>
        /// 添加无返回值的 Task
        /// </summary>
        /// <param name="action"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeSpanCD">完成后 线程CD 单位ms</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task AddTask(Action action, CancellationToken cancellationToken = default, int? timeSpanCD = null)
        {
            var task = new Task(action, cancellationToken);
            this.AddTask(task, false, cancellationToken, timeSpanCD);
            await task.ConfigureAwait(false);
        }
        /// <summary>
        /// 添加带返回值的 Task
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="func"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeSpanCD">完成后 线程CD 单位ms</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<TResult> AddTask<TResult>(Func<TResult> func, CancellationToken cancellationToken = default, int? timeSpanCD = null)
        {
            var task = new Task<TResult>(func, cancellationToken);
            // When TResult is a Task type, for example Func<Task>, the slot stays taken until that
            // inner task completes, not just until func returns.
            if (typeof(TResult).IsAssignableTo(typeof(Task)))
            {
                this.AddTask(task, true, cancellationToken, timeSpanCD);
            }
            else
            {
                this.AddTask(task, false, cancellationToken, timeSpanCD);
            }
            return await task.ConfigureAwait(false);
        }
        /// <summary>
        /// 添加带执行的 Task
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cancellationToken"></param>
        public async Task AddTask(Task task, CancellationToken cancellationToken = default, int? timeSpanCD = null)
        {
            this.AddTask(task, false, cancellationToken, timeSpanCD);
            await task.ConfigureAwait(false);
        }
        private void AddTask(Task task, bool isReturnTask, CancellationToken cancellationToken, int? timeSpanCD = null)
        {
            Check.NotNull(task, nameof(task));
            // Run must be the one to start the task, so it is rejected here if it is already
            // started.
            if (task.Status != TaskStatus.Created) throw new Exception("Task的状态必须为TaskStatus.Created");
            this._tasks.Enqueue((task, isReturnTask, timeSpanCD));
            Run();
        }
        private void Run()
        {
            lock (this.runSync)
            {
                // The slot is reserved before dequeuing so that concurrent Run calls cannot exceed
                // the limit.
                if (this.ConcurrentCount < this.MaximumConcurrentCount)
                {
                    this.ConcurrentCount++;
                }
                else
                {
                    return;
                }
            }

            (Task task, bool isReturnTask, int? timeSpanCD) t;
            // Cancelled tasks are dropped without running. The loop leaves t as the first task
            // that is not cancelled, or as default with a null task once the queue is empty.
            while (this._tasks.TryDequeue(out t) && t.task.IsCanceled) { } // 跳过已取消的 Task
            if (t.task != null)
            {
                try { t.task.Start(); } catch (InvalidOperationException) { } // 出队后才取消的 Task 不能启动, 由后续的 ContinueWith 释放
                // For a return task, Result is read dynamically as the inner Task and Unwrap waits
                // for it. Otherwise the finished task is passed on as is.
                t.task.ContinueWith(t2 =>
                {
                    if (t.isReturnTask)
                    {
                        dynamic task = t.task;
                        Task todo = task.Result;
                        return todo;
                    }
                    return t2;
                }, TaskContinuationOptions.ExecuteSynchronously).Unwrap().ContinueWith(t4 =>
                {
                    // The sleep blocks a thread while the slot is still taken, so the cooldown
                    // counts against concurrency.
                    if (t.timeSpanCD.HasValue)
                    {
                        Thread.Sleep(t.timeSpanCD.Value);
                    }
                    else if (this.TimeSpanCD.HasValue)
                    {
                        Thread.Sleep(this.TimeSpanCD.Value);
                    }
                }, TaskContinuationOptions.ExecuteSynchronously).ContinueWith(t3 =>
                {
                    // The slot is freed whether the task ran to completion, faulted or was
                    // cancelled, and then the next waiting task is tried.
                    lock (this.runSync)
                    {
                        this.ConcurrentCount--;
                    }
                    this.Run();
                }).ConfigureAwait(false);
            }
            else
            {
                // Nothing was dequeued, so the reserved slot is given back.
                lock (this.runSync)
                {
                    this.ConcurrentCount--;
                }
                if (this.WaitingCount > 0) this.Run(); // 占位期间新加入的 Task 未能执行, 再次执行
            }
        }
    }
}
