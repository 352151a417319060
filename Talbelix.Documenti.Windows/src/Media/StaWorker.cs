/*
 * Executes a delegate on a new background STA thread that runs its own dispatcher loop. The
 * returned task completes with the delegate's result, its cancellation or its exception. Because
 * the delegate is started from the dispatcher under the installed synchronization context, any
 * awaits inside it resume on the same STA thread.
 */
using System.Threading;
using System.Windows.Threading;

namespace Talbelix.Documenti.Windows.Media;

/// <summary>
/// Runs work on a one-shot STA thread.
/// The worker thread owns its dispatcher and is always shut down, including on
/// cancellation and after an exception.
/// </summary>
internal static class StaWorker
{
    public static Task<T> RunAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken = default)
    {
        // Asynchronous continuations keep callers awaiting this task from running inline on the
        // STA thread while it is completing and shutting down.
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(() =>
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherSynchronizationContext(dispatcher));

            dispatcher.BeginInvoke(async () =>
            {
                try
                {
                    // The token is checked only once, before the action starts; cancellation after
                    // that surfaces only if the action itself throws OperationCanceledException.
                    cancellationToken.ThrowIfCancellationRequested();
                    completion.TrySetResult(await action());
                }
                catch (OperationCanceledException)
                {
                    completion.TrySetCanceled(cancellationToken);
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
                finally
                {
                    // Background priority lets work already queued on the dispatcher run before
                    // the loop stops and the thread exits.
                    dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                }
            });

            Dispatcher.Run();
        })
        {
            IsBackground = true,
            Name = "Talbelix local media STA",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// The action runs inside the try block on the STA thread, so its exceptions fault the returned
    /// task.
    /// </summary>
    public static Task<T> Run<T>(Func<T> action, CancellationToken cancellationToken = default) =>
        RunAsync(() => Task.FromResult(action()), cancellationToken);
}
