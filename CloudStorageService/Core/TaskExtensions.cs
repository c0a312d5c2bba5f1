/*
 * Builds and chains TaskCompletionSource-based tasks without async/await. A source is created or
 * passed in, and a continuation is attached to an earlier task. That continuation either forwards
 * a fault or cancellation straight into the source, or runs a callback that must complete the
 * source itself. Execute is the shared guard: whatever a callback throws becomes the source's
 * fault or cancellation, so a failing callback does not leave the returned task pending.
 * Continuations run synchronously on the default scheduler, except in ContinueWithTCSTaskInContext
 * and SynchronizationContextDispatcher, which go through the caller's synchronization context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    // The result type of a TaskCompletionSource whose task carries no value.
    public struct VoidTaskResult { }

    public static class TaskFactoryExtension
    {
        // Runs the action at once on the calling thread; what it throws goes to the task.
        public static Task StartNewTCS(this TaskFactory factory, Action<TaskCompletionSource<VoidTaskResult>> action)
        {
            // The TaskFactory argument selects the generic overload below, and the
            // Task<VoidTaskResult> it returns is handed back as a plain Task.
            return StartNewTCS<VoidTaskResult>(factory, action);
        }

        public static Task<T> StartNewTCS<T>(this TaskFactory<T> factory, Action<TaskCompletionSource<T>> action)
        {
            var tcs = new TaskCompletionSource<T>();
            // The factory serves only to pick the overload; its scheduler and options are not
            // used. The action runs inline before the task is returned, so the task may already be
            // complete, or still pending until the action's own callbacks finish it.
            tcs.Execute(() => action(tcs));
            return tcs.Task;
        }

        public static Task<T> StartNewTCS<T>(this TaskFactory factory, Action<TaskCompletionSource<T>> action)
        {
            var tcs = new TaskCompletionSource<T>();
            tcs.Execute(() => action(tcs));
            return tcs.Task;
        }

        public static Task CompletedTask(this TaskFactory factory)
        {
            // Task<VoidTaskResult>.Factory is a TaskFactory<VoidTaskResult>, which is what the
            // generic overload needs.
            return CompletedTask(Task<VoidTaskResult>.Factory, default(VoidTaskResult));
        }

        public static Task<T> CompletedTask<T>(this TaskFactory<T> factory, T result)
        {
            var tcs = new TaskCompletionSource<T>();
            // The task returned is already RanToCompletion when the caller gets it.
            tcs.SetResult(result);
            return tcs.Task;
        }

        public static Task FaultedTask(this TaskFactory factory, Exception exception)
        {
            return FaultedTask(Task<VoidTaskResult>.Factory, exception);
        }

        public static Task<T> FaultedTask<T>(this TaskFactory<T> factory, Exception exception)
        {
            var tcs = new TaskCompletionSource<T>();
            tcs.SetException(exception);
            return tcs.Task;
        }

        // When all tasks have ended, whatever their state, runs the action; the action completes tcs.
        public static void ContinueWhenAllTCSTask<TResult>(this TaskFactory factory, Task[] tasks, TaskCompletionSource<TResult> tcs, Action<Task[]> action)
        {
            // ContinueWhenAll fires for faulted and canceled tasks too, so the action must inspect
            // each element of the array itself. ExecuteSynchronously lets it run on the thread
            // that finished the last task.
            factory.ContinueWhenAll(tasks, all => tcs.Execute(() => action(all)),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    public static class TaskCompletionSourceExtension
    {
        public static void SetResult(this TaskCompletionSource<VoidTaskResult> tcs)
        {
            tcs.SetResult(default(VoidTaskResult));
        }

        public static bool TrySetResult(this TaskCompletionSource<VoidTaskResult> tcs)
        {
            return tcs.TrySetResult(default(VoidTaskResult));
        }

        // Runs the action; an exception it throws ends tcs (a cancellation as canceled).
        public static void Execute<T>(this TaskCompletionSource<T> tcs, Action action)
        {
            // The Try* calls below matter when the action had already completed tcs before it
            // threw. In that case they return false, and the task keeps its first outcome instead
            // of raising InvalidOperationException.
            try
            {
                action();
            }
            catch (OperationCanceledException)
            {
                // This clause comes first, so TaskCanceledException (a subclass) also ends as
                // canceled rather than faulted.
                tcs.TrySetCanceled();
            }
            catch (AggregateException e)
            {
                // The AggregateException is unwrapped, so tcs.Task.Exception holds its inner
                // exceptions directly and not a nested aggregate.
                tcs.TrySetException(e.InnerExceptions);
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }
        }
    }

    public static class TaskExtension
    {
        static Task Then(this Task task, Action<Task> continuation)
        {
            // CancellationToken.None and no Only* options mean the continuation runs whatever
            // state the task ends in. TaskScheduler.Default keeps it off any UI context.
            return task.ContinueWith(continuation, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        static bool PassOnFailure<TResult>(Task task, TaskCompletionSource<TResult> tcs)
        {
            // The function returns true only when it has completed tcs. It uses InnerExceptions to
            // avoid wrapping the aggregate again; a false result means the task ran to completion.
            if (task.IsFaulted)
                tcs.TrySetException(task.Exception.InnerExceptions);
            else if (task.IsCanceled)
                tcs.TrySetCanceled();
            else
                return false;
            return true;
        }

        // On success runs the action, which completes tcs; a fault or cancellation goes straight to tcs.
        public static void ContinueWithTCS<TResult>(this Task task, TaskCompletionSource<TResult> tcs, Action action)
        {
            task.Then(t =>
            {
                // Reaching Execute means the task succeeded, so the action may read results
                // without rethrowing.
                if (!PassOnFailure(t, tcs))
                    tcs.Execute(action);
            });
        }

        public static void ContinueWithTCS<T, TResult>(this Task<T> task, TaskCompletionSource<TResult> tcs, Action<T> action)
        {
            task.Then(t =>
            {
                // task.Result is read only on the success path, so it cannot throw here.
                if (!PassOnFailure(t, tcs))
                    tcs.Execute(() => action(task.Result));
            });
        }

        // Runs the action whatever the state of the task.
        public static void ContinueWithTCSTask<TResult>(this Task task, TaskCompletionSource<TResult> tcs, Action<Task> action)
        {
            task.Then(t => tcs.Execute(() => action(t)));
        }

        public static void ContinueWithTCSTask<T, TResult>(this Task<T> task, TaskCompletionSource<TResult> tcs, Action<Task<T>> action)
        {
            task.Then(t => tcs.Execute(() => action(task)));
        }

        // As ContinueWithTCSTask, on the synchronization context of the caller.
        public static void ContinueWithTCSTaskInContext<T, TResult>(this Task<T> task, TaskCompletionSource<TResult> tcs, Action<Task<T>> action)
        {
            // The context is captured when the continuation is registered, not when the task ends.
            // The null check is needed because FromCurrentSynchronizationContext throws without a
            // context.
            var scheduler = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
            // Without ExecuteSynchronously the continuation is queued to the scheduler, and on a
            // UI context it runs later through that context.
            task.ContinueWith(t => tcs.Execute(() => action(task)), CancellationToken.None, TaskContinuationOptions.None, scheduler);
        }

        // As ContinueWithTCS; on a fault or cancellation it also releases the shared data.
        public static void ContinueWithShareDataTCS<T, TResult>(this Task<T> task, IShareData shareData, TaskCompletionSource<TResult> tcs, Action<T> action)
        {
            task.Then(t =>
            {
                // On a fault or cancellation, tcs is completed first and then shareData is
                // disposed; SafeDispose allows a null shareData. On success, shareData is left for
                // the action.
                if (PassOnFailure(t, tcs))
                    shareData.SafeDispose();
                else
                    tcs.Execute(() => action(task.Result));
            });
        }

        public static void CompleteWithTCS(this Task task, TaskCompletionSource<VoidTaskResult> tcs)
        {
            task.Then(t => t.TransferToTCS(tcs));
        }

        public static void CompleteWithTCS<T>(this Task<T> task, TaskCompletionSource<T> tcs)
        {
            // The continuation's own argument is ignored; the original typed task is used so that
            // TransferToTCS<T> can copy its Result.
            task.Then(t => task.TransferToTCS(tcs));
        }

        // Copies the state of an ended task into tcs.
        public static void TransferToTCS(this Task task, TaskCompletionSource<VoidTaskResult> tcs)
        {
            if (!PassOnFailure(task, tcs))
            {
                // Reached only when the task has not ended, for example when this is called
                // directly on a running task. The throw then goes to the caller, and tcs is left
                // untouched.
                if (task.Status != TaskStatus.RanToCompletion)
                    throw new InvalidOperationException("Task not completed");
                tcs.TrySetResult();
            }
        }

        public static void TransferToTCS<T>(this Task<T> task, TaskCompletionSource<T> tcs)
        {
            if (!PassOnFailure(task, tcs))
            {
                if (task.Status != TaskStatus.RanToCompletion)
                    throw new InvalidOperationException("Task not completed");
                tcs.TrySetResult(task.Result);
            }
        }

        // On success runs the action; a fault goes to the handler, which maps it onto the provider's exceptions.
        public static void ContinueWithExceptionHandlerTCS<TResult>(this Task task, TaskCompletionSource<TResult> tcs, Action action,
            Action<TaskCompletionSource<TResult>, AggregateException> handler)
        {
            task.Then(t =>
            {
                // The handler receives the whole AggregateException and must complete tcs itself.
                // If the handler throws, Execute records that exception in tcs instead.
                if (t.IsFaulted)
                    tcs.Execute(() => handler(tcs, t.Exception));
                else if (t.IsCanceled)
                    tcs.TrySetCanceled();
                else
                    tcs.Execute(action);
            });
        }

        public static void ContinueWithExceptionHandlerTCS<TResult, T>(this Task<T> task, TaskCompletionSource<TResult> tcs, Action<T> action,
            Action<TaskCompletionSource<TResult>, AggregateException> handler)
        {
            ((Task)task).ContinueWithExceptionHandlerTCS(tcs, () => action(task.Result), handler);
        }

        public static void ContinueWithExceptionHandlerTCS<TResult, T, TState>(this Task<T> task, TaskCompletionSource<TResult> tcs, Action<T> action,
            Action<TaskCompletionSource<TResult>, AggregateException, TState> handler, TState state)
        {
            // The state is captured in the closure, so the three-argument handler is adapted to
            // the two-argument form.
            task.ContinueWithExceptionHandlerTCS(tcs, action, (t, e) => handler(t, e, state));
        }

        public static void CompleteWithExceptionHandlerTCS(this Task task, TaskCompletionSource<VoidTaskResult> tcs,
            Action<TaskCompletionSource<VoidTaskResult>, AggregateException> handler)
        {
            // On success tcs is completed with no value; faults still go through the handler.
            task.ContinueWithExceptionHandlerTCS(tcs, () => tcs.TrySetResult(), handler);
        }

        public static void CompleteWithExceptionHandlerTCS<T>(this Task<T> task, TaskCompletionSource<T> tcs,
            Action<TaskCompletionSource<T>, AggregateException> handler)
        {
            task.ContinueWithExceptionHandlerTCS(tcs, result => tcs.TrySetResult(result), handler);
        }

        // Observes a fault so that it is not left unobserved; returns the same task.
        public static Task<T> IgnoreExceptions<T>(this Task<T> task)
        {
            // OnlyOnFaulted makes this continuation cancel itself for other outcomes. Reading
            // Exception marks the fault as observed, so it is not reported through
            // TaskScheduler.UnobservedTaskException.
            task.ContinueWith(t => { var ignored = t.Exception; }, CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // The same task comes back, so callers can keep chaining on it or awaiting it.
            return task;
        }

        public static void SafeDispose(this IDisposable disposable)
        {
            if (disposable != null)
                disposable.Dispose();
        }
    }

    public static class SynchronizationContextDispatcher
    {
        // Captures the synchronization context of the caller; the returned action runs there (or at once without one).
        public static Action<T> CreateAction<T>(Action<T> action)
        {
            // The context is taken when the action is created, not when it is invoked.
            var context = SynchronizationContext.Current;
            if (context == null)
                return action;
            // Post is asynchronous, so the wrapper returns before the action runs, and anything
            // the action throws surfaces on the context, not to the invoker.
            return arg => context.Post(_ => action(arg), null);
        }
    }
}
