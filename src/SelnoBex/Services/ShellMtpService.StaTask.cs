/*
 * Runs a delegate on a new dedicated thread set to the single-threaded apartment model, and
 * returns a Task that completes with the delegate's return value or faults with the exception it
 * threw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SelnoBex.Services
{
    public sealed partial class ShellMtpService
    {
    }

    public static class StaTask
    {
        public static Task<T> Run<T>(Func<T> function)
        {
            TaskCompletionSource<T> source = new TaskCompletionSource<T>();
            Thread thread = new Thread(delegate ()
            {
                try
                {
                    source.SetResult(function());
                }
                catch (Exception ex)
                {
                    source.SetException(ex);
                }
            });
            thread.IsBackground = true;
            // This must come before Start, because a thread's apartment state cannot be changed
            // once it is running.
            thread.TrySetApartmentState(ApartmentState.STA);
            thread.Start();
            return source.Task;
        }

        public static Task Run(Action action)
        {
            // Wraps the action in a function that returns a placeholder true, so the generic
            // overload does the work.
            return Run(delegate {
                action();
                return true;
            });
        }
    }
}
