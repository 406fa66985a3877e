// Stand-in for WinRT's Windows.System: the thread pool over Task.
using System;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.System.Threading
{
    public delegate void WorkItemHandler(IAsyncAction operation);

    public static class ThreadPool
    {
        /// <summary>Runs the handler on the .NET thread pool.</summary>
        public static IAsyncAction RunAsync(WorkItemHandler handler)
        {
            var completion = new TaskCompletionSource<IAsyncAction>();
            IAsyncAction action = Task.Run(async () => handler(await completion.Task)).AsAsyncAction();
            completion.SetResult(action);
            return action;
        }
    }
}
