using System;
using System.Runtime.InteropServices.WindowsRuntime;
using SAP.Net.Http.Logging;
using SAP.Supportability;
using Windows.Foundation;
using Windows.Web.Http;
using Windows.Web.Http.Filters;

namespace SAP.Net.Http.Tracing
{
    internal class TracingHandler : IHttpFilter, IDisposable
    {
        private static readonly Logger Logger = new Logger("SAP.Net.Http");
        private TracingControl tracingControl;
        private LoggingControl loggingControl;
        private IHttpFilter innerFilter;
        private bool disposed = false;

        /// <param name="tracingControl"></param>
        /// <param name="loggingControl"></param>
        /// <param name="innerFilter"></param>
        public TracingHandler(TracingControl tracingControl, LoggingControl loggingControl, IHttpFilter innerFilter)
        {
            if (innerFilter == null)
            {
                throw new ArgumentNullException("innerFilter", "innerFilter cannot be null");
            }
            this.tracingControl = tracingControl;
            this.loggingControl = loggingControl;
            this.innerFilter = innerFilter;
        }

        /// <param name="request"></param>
        /// <returns></returns>
        public virtual IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request)
        {
            CheckIfDisposed();
            return AsyncInfo.Run<HttpResponseMessage, HttpProgress>(async (cancellationToken, progress) =>
            {
                // Both switches are read at send time, so they can be turned on at any moment.
                if (loggingControl.IsEnabled)
                {
                    Logger.Info("Request: " + request.Method + " " + request.RequestUri);
                }

                HttpResponseMessage response;
                try
                {
                    response = await innerFilter.SendRequestAsync(request).AsTask(cancellationToken, progress);
                }
                catch (Exception ex)
                {
                    if (loggingControl.IsEnabled)
                    {
                        Logger.Error("Failed: " + request.Method + " " + request.RequestUri + ": " + ex.Message);
                    }
                    throw;
                }

                if (loggingControl.IsEnabled)
                {
                    Logger.Info("Response: " + (int)response.StatusCode + " " + response.ReasonPhrase + " for " + request.Method + " " + request.RequestUri);
                }
                if (tracingControl.IsEnabled)
                {
                    EndToEndTrace.Add(new TraceRecord(request.Method.Method, request.RequestUri, (int)response.StatusCode));
                }
                return response;
            });
        }

        private void CheckIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("TracingHandler");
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
