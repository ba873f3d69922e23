// Stand-in for the Windows Runtime async and buffer types (Windows.Foundation, Windows.Storage.Streams and
// System.WindowsRuntimeSystemExtensions): plain .NET tasks and byte arrays; not the Windows Runtime.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>
    /// Empty in this stub; the Windows Runtime interface also has Completed, Status and GetResults,
    /// which nothing here offers.
    /// </summary>
    public interface IAsyncOperation<TResult> { }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>An operation that is a running task.</summary>
    internal sealed class AsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        internal Task<TResult> Task => task;
    }

    internal static class AsyncOperation
    {
        internal static IAsyncOperation<TResult> Run<TResult>(Func<TResult> work) =>
            new AsyncOperation<TResult>(System.Threading.Tasks.Task.Run(work));
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Only operations made by AsyncOperation.Run work, since any other IAsyncOperation fails
        /// the cast; cancelling only stops the wait, unlike the Windows Runtime AsTask, which also
        /// cancels the operation.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken) =>
            ((AsyncOperation<TResult>)source).Task.WaitAsync(cancellationToken);
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        internal byte[] Bytes => bytes;
        public uint Length => (uint)bytes.Length;
    }

    public sealed class DataReader : IDisposable
    {
        readonly MemoryStream stream;

        DataReader(byte[] bytes) => stream = new MemoryStream(bytes, false);

        public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

        /// <summary>
        /// A buffer shorter than value leaves the rest of value untouched and raises no error,
        /// unlike the Windows Runtime reader, which throws when too few bytes remain.
        /// </summary>
        public void ReadBytes(byte[] value) => stream.Read(value, 0, value.Length);

        public void Dispose() => stream.Dispose();
    }

    public sealed class DataWriter : IDisposable
    {
        readonly MemoryStream stream = new();

        public void WriteBytes(byte[] value) => stream.Write(value, 0, value.Length);

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(stream.ToArray());
            stream.SetLength(0);
            return buffer;
        }

        public void Dispose() => stream.Dispose();
    }
}
