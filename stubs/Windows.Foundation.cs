// Stand-in for the Windows Runtime API (Windows.Foundation, Windows.Storage.Streams, Windows.Security.Cryptography): a Windows-only system component that cannot run here.
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace System
{
    /// <summary>Awaiting and wrapping of Windows Runtime operations, as in the real API.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => source.Task;

        // The stand-in's operations are already running: the token ends the wait, as a cancelled operation would.
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken) => source.Task.WaitAsync(cancellationToken);

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.Task.GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source) => source.Task.GetAwaiter();
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        internal Task<TResult> Task { get; }
    }

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        internal Task<TResult> Task { get; }
    }

    /// <summary>An operation of the stand-in: started when made, like the real ones.</summary>
    internal sealed class AsyncOperation<T>(Task<T> task) : IAsyncOperation<T>
    {
        Task<T> IAsyncOperation<T>.Task => task;
    }

    internal static class AsyncOperation
    {
        public static IAsyncOperation<T> Run<T>(Func<T> work) => new AsyncOperation<T>(Task.Run(work));
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        internal byte[] Bytes { get; }
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        byte[] IBuffer.Bytes => bytes;
    }

    public sealed class DataWriter
    {
        private readonly List<byte> bytes = [];

        public void WriteByte(byte value) => this.bytes.Add(value);

        public void WriteBytes(byte[] value) => this.bytes.AddRange(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer([.. this.bytes]);
            this.bytes.Clear();
            return buffer;
        }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes) => this.bytes = bytes;

        public static DataReader FromBuffer(IBuffer buffer) => new(buffer.Bytes);

        public uint UnconsumedBufferLength => (uint)(this.bytes.Length - this.position);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(this.bytes, this.position, value, 0, value.Length);
            this.position += value.Length;
        }

        public void Dispose()
        {
        }

        // Stream reading: only the obsolete UsbDeviceCommon names it, and nothing runs that class.
        public DataReader(IInputStream inputStream) => throw new NotSupportedException();

        public InputStreamOptions InputStreamOptions { get; set; }

        public DataReaderLoadOperation LoadAsync(uint count) => throw new NotSupportedException();
    }

    public sealed class DataReaderLoadOperation : IAsyncOperation<uint>
    {
        Task<uint> IAsyncOperation<uint>.Task => throw new NotSupportedException();
    }

    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1,
    }

    public interface IInputStream
    {
    }

    public interface IOutputStream
    {
        IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer);
    }
}

namespace Windows.Security.Cryptography
{
    // BluetoothDeviceCommon imports this namespace and calls none of its members.
    public static class CryptographicBuffer
    {
    }
}
