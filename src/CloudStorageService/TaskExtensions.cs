using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// Runs each task on a thread of its own in a single-threaded apartment, as the shell's COM objects
    /// need. A thread a task means that STA work waiting on other STA work never waits on itself.
    /// </summary>
    sealed class STATaskScheduler : TaskScheduler
    {
        internal static readonly STATaskScheduler Instance = new STATaskScheduler();

        protected override void QueueTask(Task task)
        {
            var thread = new Thread(() => TryExecuteTask(task)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return new Task[0];
        }
    }

    public static class TaskFactoryExtension
    {
        public static Task StartNewTaskInSTA(this TaskFactory factory, Action action)
        {
            return factory.StartNew(action, factory.CancellationToken, TaskCreationOptions.None, STATaskScheduler.Instance);
        }

        public static Task<T> StartNewTaskInSTA<T>(this TaskFactory factory, Func<T> function)
        {
            return factory.StartNew(function, factory.CancellationToken, TaskCreationOptions.None, STATaskScheduler.Instance);
        }

        public static Task<T> StartNewTaskInSTA<T>(this TaskFactory<T> factory, Func<T> function)
        {
            return factory.StartNew(function, factory.CancellationToken, TaskCreationOptions.None, STATaskScheduler.Instance);
        }

        /// <summary>STA work that needs the Windows 7 shell; every supported system has it.</summary>
        public static Task StartNewTaskInWin7STA(this TaskFactory factory, Action action)
        {
            return factory.StartNewTaskInSTA(action);
        }

        /// <summary>Starts the action with a TaskCompletionSource that it (or what it starts) completes; an
        /// exception thrown by the action fails it.</summary>
        public static Task<T> StartNewTCS<T>(this TaskFactory<T> factory, Action<TaskCompletionSource<T>> action)
        {
            var tcs = new TaskCompletionSource<T>();
            Task.Factory.StartNew(() => tcs.Execute(() => action(tcs)), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            return tcs.Task;
        }

        /// <summary>Once all tasks have ended, runs the action on them, which completes tcs; an exception
        /// from the action fails it.</summary>
        public static void ContinueWhenAllTCSTask<TResult>(this TaskFactory factory, Task[] tasks, TaskCompletionSource<TResult> tcs, Action<Task[]> action)
        {
            factory.ContinueWhenAll(tasks, ts => tcs.Execute(() => action(ts)), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    public static class TaskExtension
    {
        /// <summary>Runs the action; an exception from it fails tcs, a cancellation cancels it.</summary>
        public static void Execute<T>(this TaskCompletionSource<T> tcs, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                tcs.Fail(e);
            }
        }

        static void Fail<T>(this TaskCompletionSource<T> tcs, Exception e)
        {
            var aggregate = e as AggregateException;
            if (aggregate != null && aggregate.InnerExceptions.Count == 1)
                e = aggregate.InnerException;
            if (e is OperationCanceledException)
                tcs.TrySetCanceled();
            else if (e is AggregateException)
                tcs.TrySetException(((AggregateException)e).InnerExceptions);
            else
                tcs.TrySetException(e);
        }

        /// <summary>Passes the task's fault or cancellation on to tcs; after success runs the action.</summary>
        public static void ContinueWithTCS<TResult>(this Task task, TaskCompletionSource<TResult> tcs, Action action)
        {
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                    tcs.Fail(t.Exception);
                else if (t.IsCanceled)
                    tcs.TrySetCanceled();
                else
                    tcs.Execute(action);
            }, TaskScheduler.Default);
        }

        /// <summary>Passes the task's fault or cancellation on to tcs; after success runs the action with the
        /// task's result.</summary>
        public static void ContinueWithTCS<T, TResult>(this Task<T> task, TaskCompletionSource<TResult> tcs, Action<T> action)
        {
            ((Task)task).ContinueWithTCS(tcs, () => action(task.Result));
        }

        /// <summary>Runs the action with the ended task, whatever its state; an exception from the action
        /// fails tcs.</summary>
        public static void ContinueWithTCSTask<T, TResult>(this Task<T> task, TaskCompletionSource<TResult> tcs, Action<Task<T>> action)
        {
            task.ContinueWith(t => tcs.Execute(() => action(t)), TaskScheduler.Default);
        }
    }
}

namespace CloudStorageService.Extension
{
    public static class CompletedTaskExtension
    {
        public static Task CompletedTask(this TaskFactory factory)
        {
            return Task.FromResult(true);
        }

        public static Task<T> CompletedTask<T>(this TaskFactory<T> factory, T result)
        {
            return Task.FromResult(result);
        }
    }
}
