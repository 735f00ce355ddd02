using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace NordeLix
{
	internal static class WindowsUtils
	{
		public static IBuffer AsBuffer(this byte[] bytes)
		{
			var writer = new DataWriter();
			writer.WriteBytes(bytes);
			return writer.DetachBuffer();
		}
		public static byte[] AsByteArray(this IBuffer buffer)
		{
			var reader = DataReader.FromBuffer(buffer);
			var bytes = new byte[reader.UnconsumedBufferLength];
			reader.ReadBytes(bytes);
			return bytes;
		}

		/// <summary>
		/// Returns fallback when the operation does not finish within timeout, is cancelled or
		/// fails; the token cancels the operation itself only when isCancellable is true.
		/// </summary>
		internal static async Task<T> AsyncOperationWithTimeout<T>(
			IAsyncOperation<T> operation,
			TimeSpan timeout,
			T fallback = default(T),
			bool isCancellable = true)
		{
			Task<T> task;
			if (isCancellable)
			{
				var cts = new CancellationTokenSource();
				cts.CancelAfter(timeout);
				task = operation.AsTask(cts.Token);
			}
			else
			{
				task = operation.AsTask();
			}

			Task<T> winner;
			try
			{
				winner = await Task.WhenAny(task, TaskUtils.DelayedDummyResultTask<T>(timeout));
			}
			catch
			{
				winner = null;
			}
			// The dummy delay task winning, an exception, or the real task ending cancelled or
			// faulted all yield fallback; Result is read only once the real task has succeeded.
			if ((winner is null) || (winner != task) || !task.IsCompletedSuccessfully)
			{
				return fallback;
			}

			return task.Result;
		}

		/// <summary>
		/// One shared token and one deadline cover all operations, so any late or failed operation
		/// makes the whole call return fallback, discarding results that did finish.
		/// </summary>
		internal static async Task<T[]> AsyncOperationsWithTimeout<T>(
			List<IAsyncOperation<T>> operations,
			TimeSpan timeout,
			T[] fallback = null)
		{
			var cts = new CancellationTokenSource();
			cts.CancelAfter(timeout);

			var taskList = new List<Task<T>>();
			foreach (var op in operations)
			{
				taskList.Add(op.AsTask(cts.Token));
			}
			var aggregate = Task.WhenAll(taskList);

			Task<T[]> winner;
			try
			{
				winner = await Task.WhenAny(aggregate, TaskUtils.DelayedDummyResultTask<T[]>(timeout));
			}
			catch
			{
				winner = null;
			}
			if ((winner is null) || (winner != aggregate) || !aggregate.IsCompletedSuccessfully)
			{
				return fallback;
			}

			return aggregate.Result;
		}
	}
}
