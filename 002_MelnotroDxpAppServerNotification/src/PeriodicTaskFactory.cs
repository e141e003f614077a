/*
 * Runs an action repeatedly from one long-running task. After an optional delay, each round starts
 * the action as an attached child task, optionally waits for it, then sleeps for the interval on
 * an event that only cancellation interrupts. The loop ends after a single run when the interval
 * is infinite, after maxIterations runs, once the shared stopwatch passes duration, or when the
 * token is cancelled.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Melnotro.DxpAppServer.NotificationsCommon
{
    public static class PeriodicTaskFactory
    {
        /// <summary>
        /// The returned task is the outer loop. Because the action tasks attach to it, it completes
        /// only after they do and collects their exceptions.
        /// </summary>
        public static System.Threading.Tasks.Task Start(
            Action action,
            int intervalInMilliseconds = Timeout.Infinite,
            int delayInMilliseconds = 0,
            int duration = Timeout.Infinite,
            int maxIterations = -1,
            bool synchronous = false,
            CancellationToken cancelToken = new CancellationToken(),
            TaskCreationOptions periodicTaskCreationOptions = TaskCreationOptions.None)
        {

            Stopwatch stopWatch = new Stopwatch();

            // need to capture actions as delegate in order to call it multiple times
            Action wrapperAction = () =>
            {
                // A run that starts after cancellation throws here, and its task ends Canceled.
                CheckIfCancelled(cancelToken);
                action();
            };

            Action mainPeriodicTaskAction = () =>
            {
                MainPeriodicTaskAction(intervalInMilliseconds, delayInMilliseconds, duration, maxIterations, cancelToken, stopWatch, synchronous, wrapperAction, periodicTaskCreationOptions);
            };

            return System.Threading.Tasks.Task.Factory.StartNew(mainPeriodicTaskAction, cancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        private static void MainPeriodicTaskAction(int intervalInMilliseconds, int delayInMilliseconds, int duration, int maxIterations, CancellationToken cancelToken, Stopwatch stopWatch, bool synchronous, Action wrapperAction, TaskCreationOptions periodicTaskCreationOptions)
        {
            TaskCreationOptions tco = TaskCreationOptions.AttachedToParent | periodicTaskCreationOptions;

            CheckIfCancelled(cancelToken);

            if (delayInMilliseconds > 0)
                Thread.Sleep(delayInMilliseconds);

            // Zero runs nothing and returns after the delay, while a negative value means no
            // limit.
            if (maxIterations == 0)
                return;

            int count = 0;
            // Using a ManualResetEventSlim as it is more efficient in small intervals comparing to ManualResetEvent.
            using (var periodResetEvent = new ManualResetEventSlim(false))
            {
                while (true)
                {
                    CheckIfCancelled(cancelToken);

                    // create task and schedule it on another thread
                    Task t = Task.Factory.StartNew(wrapperAction, cancelToken, tco, TaskScheduler.Current);

                    // The action is awaited only here, and its exceptions are swallowed. Without
                    // synchronous, the next round can start while earlier runs are still
                    // executing.
                    if (synchronous)
                    {
                        stopWatch.Start();
                        try
                        {
                            t.Wait(cancelToken);
                        }
                        catch { }
                        stopWatch.Stop();
                    }

                    // With the default interval the action runs exactly once.
                    if (intervalInMilliseconds == Timeout.Infinite)
                        break;

                    count++;

                    // should we bail after a set number of iterations?
                    if (maxIterations > 0 && count >= maxIterations)
                        break;

                    // wait for either the cancellation token, or the timeout to occur
                    try
                    {
                        stopWatch.Start();
                        // Nothing sets the event, so the wait ends either by timeout or by an
                        // OperationCanceledException on cancellation.
                        periodResetEvent.Wait(intervalInMilliseconds, cancelToken);
                        stopWatch.Stop();
                    }
                    finally
                    {
                        periodResetEvent.Reset();
                    }

                    CheckIfCancelled(cancelToken);

                    // Have we reached our duration?
                    if (duration > 0 && stopWatch.ElapsedMilliseconds >= duration)
                        break;
                }
            }
        }

        private static void CheckIfCancelled(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
