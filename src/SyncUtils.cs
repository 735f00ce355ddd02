/*
 * Lets code await a SynchronizationContext to resume on it: awaiting finishes at once when already
 * on that context, otherwise the continuation is posted to it.
 */
namespace NordeLix;

using System.Runtime.CompilerServices;
using System.Threading;

/// <summary>
/// An helper class that allows {Synchronization,}Context to be awaited.
/// </summary>
internal static class SyncUtils
{
    public static SynchronizationContextAwaiter GetAwaiter(this SynchronizationContext context)
    {
        return new SynchronizationContextAwaiter(context);
    }

    internal readonly struct SynchronizationContextAwaiter : INotifyCompletion
    {
        /// <summary>
        /// One shared delegate unpacks the continuation passed as Post's state, avoiding a closure
        /// per await.
        /// </summary>
        private static readonly SendOrPostCallback
            _postCallback = state => ((Action)state).Invoke();

        private readonly SynchronizationContext _context;

        public SynchronizationContextAwaiter(SynchronizationContext context)
        {
            _context = context;
        }

        public bool IsCompleted => _context == SynchronizationContext.Current;

        public void OnCompleted(Action continuation)
        {
            _context.Post(_postCallback, continuation);
        }

        /// <summary>
        /// Empty because awaiting a context yields no value and cannot fail.
        /// </summary>
        public void GetResult()
        { }
    }
}
