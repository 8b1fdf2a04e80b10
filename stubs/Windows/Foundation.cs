// Stand-in for the Windows Runtime's async interop (Windows.Foundation, AsyncInfo, AsTask, GetAwaiter), buffers and
// streams: the members the library calls, done with System.Threading.Tasks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationProgressHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, TProgress progressInfo);

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncOperationProgressHandler<TResult, TProgress> Progress { get; set; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>An operation started at once; it reports progress to its Progress handler and to each AsTask listener.</summary>
    internal sealed class AsyncOperationWithProgress<TResult, TProgress> : IAsyncOperationWithProgress<TResult, TProgress>, IProgress<TProgress>
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly List<IProgress<TProgress>> listeners = new List<IProgress<TProgress>>();

        public AsyncOperationWithProgress(Func<CancellationToken, IProgress<TProgress>, Task<TResult>> taskProvider)
        {
            Task = taskProvider(cancellation.Token, this);
        }

        public Task<TResult> Task { get; }

        public AsyncOperationProgressHandler<TResult, TProgress> Progress { get; set; }

        public void Cancel() => cancellation.Cancel();

        public void AddListener(IProgress<TProgress> listener)
        {
            lock (listeners) listeners.Add(listener);
        }

        void IProgress<TProgress>.Report(TProgress value)
        {
            Progress?.Invoke(this, value);
            IProgress<TProgress>[] current;
            lock (listeners) current = listeners.ToArray();
            foreach (var listener in current) listener.Report(value);
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        public static IAsyncOperationWithProgress<TResult, TProgress> Run<TResult, TProgress>(Func<CancellationToken, IProgress<TProgress>, Task<TResult>> taskProvider)
        {
            return new AsyncOperationWithProgress<TResult, TProgress>(taskProvider);
        }
    }

    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source) => (byte[])((global::Windows.Storage.Streams.Buffer)source).Bytes.Clone();
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
        {
            return AsTask(source, CancellationToken.None, null);
        }

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source, CancellationToken cancellationToken)
        {
            return AsTask(source, cancellationToken, null);
        }

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source, CancellationToken cancellationToken, IProgress<TProgress> progress)
        {
            var operation = (AsyncOperationWithProgress<TResult, TProgress>)source;
            if (progress != null) operation.AddListener(progress);
            return cancellationToken.CanBeCanceled ? AwaitCancelable(operation, cancellationToken) : operation.Task;
        }

        private static async Task<TResult> AwaitCancelable<TResult, TProgress>(AsyncOperationWithProgress<TResult, TProgress> operation, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(operation.Cancel))
            {
                try
                {
                    return await operation.Task;
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) => ((InputStream)windowsRuntimeStream).Stream;
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    public interface IInputStream
    {
    }

    public interface IRandomAccessStream : IInputStream, IDisposable
    {
    }

    internal sealed class Buffer : IBuffer
    {
        public Buffer(byte[] bytes) => Bytes = bytes;

        public byte[] Bytes { get; }
    }

    internal sealed class InputStream : IInputStream
    {
        public InputStream(Stream stream) => Stream = stream;

        public Stream Stream { get; }
    }
}

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read,
        ReadWrite
    }

    public interface IStorageFile
    {
        Task<Streams.IRandomAccessStream> OpenAsync(FileAccessMode accessMode);
    }
}
