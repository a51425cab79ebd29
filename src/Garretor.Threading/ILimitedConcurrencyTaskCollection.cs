using System;
using System.Threading.Tasks;

namespace System.Threading.Tasks
{
    /// <summary>
    /// Queues tasks and starts at most MaximumConcurrentCount of them at once, in the order they
    /// were added. A slot is freed only after a task finishes and its cooldown has passed.
    /// </summary>
    public interface ILimitedConcurrencyTaskCollection
    {
        /// <summary>
        /// 最大并发数
        /// </summary>
        int MaximumConcurrentCount { get; }
        /// <summary>
        /// 正在并发的数量
        /// </summary>
        int ConcurrentCount { get; }
        /// <summary>
        /// 等待的数量
        /// </summary>
        int WaitingCount { get; }
        /// <summary>
        /// Task之间CD
        /// </summary>
        int? TimeSpanCD { get; set; }
        /// <summary>
        /// 设置最大并发数
        /// </summary>
        /// <param name="maximumConcurrentCount">并发数</param>
        void SetMaximumConcurrentCount(int maximumConcurrentCount);
        /// <summary>
        /// 添加无返回值的 Task
        /// </summary>
        /// <param name="action"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeSpanCD">Task之间CD 单位ms</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        Task AddTask(Action action, CancellationToken cancellationToken = default, int? timeSpanCD = null);
        /// <summary>
        /// 添加带返回值的 Task
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="func"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeSpanCD">Task之间CD 单位ms</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        Task<TResult> AddTask<TResult>(Func<TResult> func, CancellationToken cancellationToken = default, int? timeSpanCD = null);
        /// <summary>
        /// 添加带执行的 Task
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cancellationToken"></param>
        Task AddTask(Task task, CancellationToken cancellationToken = default, int? timeSpanCD = null);
    }
}
