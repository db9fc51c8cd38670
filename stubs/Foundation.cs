// Stand-in for the Windows Runtime's Windows.Foundation and
// Windows.Storage.Streams, only as far as cytevel-ble calls them, so that it
// builds and runs off Windows. On Windows the Windows SDK has the real ones.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus { Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        T GetResults();
        Exception ErrorCode { get; }
    }

    // An operation is a task: its handler is called when the task ends, or at
    // once when the task had ended before the handler was set.
    internal sealed class AsyncOperation<T> : IAsyncOperation<T>
    {
        private readonly Task<T> task;
        private AsyncOperationCompletedHandler<T> completed;
        internal AsyncOperation(Task<T> task) { this.task = task; }
        public AsyncOperationCompletedHandler<T> Completed
        {
            get { return completed; }
            // Setting Completed again adds a second call rather than replacing the first, while
            // Windows lets Completed be set only once.
            set {
                completed = value;
                task.ContinueWith(t => value(this, t.IsFaulted ? AsyncStatus.Error : t.IsCanceled ? AsyncStatus.Canceled : AsyncStatus.Completed));
            }
        }
        public T GetResults() { return task.Result; }
        public Exception ErrorCode { get { return task.Exception == null ? null : task.Exception.InnerException; } }
    }

    internal static class AsyncOperation
    {
        // Like the real ones, operations finish on a thread-pool thread.
        internal static IAsyncOperation<T> Run<T>(Func<T> work) { return new AsyncOperation<T>(Task.Run(work)); }
    }

    public sealed class Deferral
    {
        private readonly Action done;
        internal Deferral(Action done) { this.done = done; }
        public void Complete() { done(); }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal Buffer(byte[] bytes) { Bytes = bytes; }
        public uint Length { get { return (uint)Bytes.Length; } }
    }

    public sealed class DataWriter
    {
        private readonly MemoryStream bytes = new MemoryStream();
        public void WriteBytes(byte[] value) { bytes.Write(value, 0, value.Length); }
        public IBuffer DetachBuffer()
        {
            var b = new Buffer(bytes.ToArray());
            bytes.SetLength(0);
            return b;
        }
    }

    public sealed class DataReader
    {
        private readonly byte[] bytes;
        private int at;
        private DataReader(byte[] bytes) { this.bytes = bytes; }
        public static DataReader FromBuffer(IBuffer buffer) { return new DataReader(((Buffer)buffer).Bytes); }
        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, at, value, 0, value.Length);
            at += value.Length;
        }
    }
}
