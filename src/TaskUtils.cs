/*
 * Races a task against a delay so callers can wait with a time limit.
 */
namespace NordeLix;

using System.Threading.Tasks;
using System;

internal static class TaskUtils
{
    internal static async Task<T?> DelayedDummyResultTask<T>(TimeSpan delay)
    {
        await Task.Delay(delay);
        return default;
    }

    internal static async Task<T?> TaskWithTimeout<T>(Task<T?> task, TimeSpan timeout, T? fallback = default)
    {
        // On timeout the task keeps running unobserved; if it wins but faulted, Result rethrows
        // wrapped in AggregateException.
        if (await Task.WhenAny(task, DelayedDummyResultTask<T>(timeout)) == task)
        {
            return task.Result;
        }
        return fallback;
    }
}
