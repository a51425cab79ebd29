/*
 * Queues four squaring functions and one action on a collection created with a limit of 2, prints
 * its concurrency and waiting counts, then awaits the squares and the action.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Threading.Example
{
    internal class Program
    {
        private static async Task Main()
        {
            // 最多同时执行 2 个
            var collection = new LimitedConcurrencyTaskCollection(2);
            var functions = new Task<int>[4];
            for (var i = 0; i < functions.Length; i++)
            {
                // Copies i so each lambda captures its own value; capturing i would give every
                // task the final 4.
                var n = i + 1;
                functions[i] = collection.AddTask(() => { Thread.Sleep(100); return n * n; });
            }
            var action = collection.AddTask(() => Console.WriteLine("Action 完成"));
            Console.WriteLine($"并发数: {collection.ConcurrentCount}, 等待数: {collection.WaitingCount}");
            // WhenAll keeps array order, so this prints 1, 4, 9, 16.
            Console.WriteLine($"结果: {string.Join(", ", await Task.WhenAll(functions))}");
            await action;
        }
    }
}
