/*
 * Passes each request through a wrapped filter and returns its response. One kind of successful
 * reply is turned into an HttpRequestException instead: an HTTP/1.0 response with no response
 * headers and content that has no content headers and no content length. Disposing this filter
 * also disposes the wrapped one, and later sends throw ObjectDisposedException.
 */
using System;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Windows.Foundation;
using System.Runtime.InteropServices.WindowsRuntime;

namespace SAP.Net.Http.Handlers
{
    internal class ErrorMapperFilter : IHttpFilter, IDisposable
    {
        /// <summary>
        /// Owned by this filter: it is disposed and set to null in Dispose.
        /// </summary>
        private IHttpFilter innerFilter;
        private bool disposed = false;

        /// <param name="innerFilter"></param>
        public ErrorMapperFilter(IHttpFilter innerFilter)
        {
            if (innerFilter == null)
            {
                throw new ArgumentNullException("innerFilter", "innerFilter cannot be null");
            }
            this.innerFilter = innerFilter;
        }

        /// <param name="request"></param>
        /// <returns></returns>
        public virtual IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request)
        {
            CheckIfDisposed();
            return AsyncInfo.Run<HttpResponseMessage, HttpProgress>(async (cancellationToken, progress) =>
            {
                // AsTask hands the caller's cancellation token and progress reporter on to the
                // inner filter.
                var response = await innerFilter.SendRequestAsync(request).AsTask(cancellationToken, progress);
                // Cancellation that arrives after the inner call finishes still stops the response
                // from being returned.
                cancellationToken.ThrowIfCancellationRequested();

                if (response.IsSuccessStatusCode &&
                    response.Version == HttpVersion.Http10 &&
                    response.Headers.Count == 0 &&
                    response.Content != null &&
                    response.Content.Headers.Count == 0)
                {
                    // For example, 200 OK over HTTP/1.0 with empty header collections and no
                    // length throws, while the same reply with a length is returned.
                    if (!response.Content.Headers.ContentLength.HasValue)
                    {
                        throw new HttpRequestException("Protocol violation.", null, -2146233079);
                    }
                }
                return response;
            });
        }

        /// <summary>
        /// Runs before any send, so a disposed filter fails here rather than calling the nulled
        /// inner filter.
        /// </summary>
        private void CheckIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("ErrorMapperHelper");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <param name="isDisposing"></param>
        protected virtual void Dispose(bool isDisposing)
        {
            // Repeated calls return here, so the inner filter is disposed only once.
            if (this.disposed)
            {
                return;
            }
            if (this.innerFilter != null)
            {
                this.innerFilter.Dispose();
                this.innerFilter = null;
            }
            this.disposed = true;
        }
    }
}
