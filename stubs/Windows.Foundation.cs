// Stand-in for WinRT's asynchronous operations (Windows.Foundation) over Task, with the System extensions that
// turn one into the other (System.WindowsRuntimeSystemExtensions).
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>An asynchronous action without a result.</summary>
    public interface IAsyncAction
    {
        Task AsTask();

        TaskAwaiter GetAwaiter();
    }

    /// <summary>An asynchronous operation with a result.</summary>
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();

        /// <summary>The operation's task, which ends early when the token is cancelled.</summary>
        Task<TResult> AsTask(CancellationToken cancellationToken);

        TaskAwaiter<TResult> GetAwaiter();
    }

    /// <summary>An asynchronous action that reports progress.</summary>
    public interface IAsyncActionWithProgress<TProgress>
    {
        Task AsTask(CancellationToken cancellationToken, IProgress<TProgress> progress);

        TaskAwaiter GetAwaiter();
    }

    /// <summary>The types of property values.</summary>
    public enum PropertyType
    {
        Empty = 0,
        UInt8 = 1,
        Int16 = 2,
        UInt16 = 3,
        Int32 = 4,
        UInt32 = 5,
        String = 12,
    }

    internal sealed class TaskAction : IAsyncAction
    {
        private readonly Task task;

        public TaskAction(Task task)
        {
            this.task = task;
        }

        public Task AsTask()
        {
            return task;
        }

        public TaskAwaiter GetAwaiter()
        {
            return task.GetAwaiter();
        }
    }

    internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> task;

        public TaskOperation(Task<TResult> task)
        {
            this.task = task;
        }

        public Task<TResult> AsTask()
        {
            return task;
        }

        public Task<TResult> AsTask(CancellationToken cancellationToken)
        {
            return task.WaitAsync(cancellationToken);
        }

        public TaskAwaiter<TResult> GetAwaiter()
        {
            return task.GetAwaiter();
        }
    }
}

namespace System
{
    /// <summary>Conversions between Task and the WinRT asynchronous types.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static IAsyncAction AsAsyncAction(this Task task)
        {
            return new TaskAction(task);
        }

        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> task)
        {
            return new TaskOperation<TResult>(task);
        }
    }
}
