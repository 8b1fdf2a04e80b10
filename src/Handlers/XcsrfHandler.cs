using System;
using System.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Web.Http;
using Windows.Web.Http.Filters;

namespace SAP.Net.Http.Handlers
{
    internal class XcsrfHandler : IHttpFilter, IDisposable
    {
        private const string XcsrfTokenHeader = "X-CSRF-Token";
        private const string FetchValue = "Fetch";
        private const string RequiredValue = "Required";
        private HttpClient client;
        private IHttpFilter innerFilter;
        /// <summary>
        /// The token last returned by the server; one handler serves one client, so it is kept per client.
        /// </summary>
        private string token;
        private bool disposed = false;

        /// <param name="client"></param>
        /// <param name="innerFilter"></param>
        public XcsrfHandler(HttpClient client, IHttpFilter innerFilter)
        {
            if (innerFilter == null)
            {
                throw new ArgumentNullException("innerFilter", "innerFilter cannot be null");
            }
            this.client = client;
            this.innerFilter = innerFilter;
        }

        /// <param name="request"></param>
        /// <returns></returns>
        public virtual IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request)
        {
            CheckIfDisposed();
            if (!client.ShouldHandleXcsrfToken)
            {
                return innerFilter.SendRequestAsync(request);
            }
            return AsyncInfo.Run<HttpResponseMessage, HttpProgress>(async (cancellationToken, progress) =>
            {
                // A request that may modify data is sent with a token, so one is fetched first when none is kept.
                if (token == null && !IsSafe(request.Method))
                {
                    await FetchTokenAsync(request.RequestUri, cancellationToken);
                }
                var response = await SendWithTokenAsync(request, cancellationToken, progress);
                if (response.StatusCode == HttpStatusCode.Forbidden &&
                    response.Headers.TryGetValue(XcsrfTokenHeader, out var value) &&
                    string.Equals(value, RequiredValue, StringComparison.OrdinalIgnoreCase))
                {
                    // The kept token is no longer valid: fetch a new one with a GET of the same address and send
                    // the request once more. A second refusal is returned as it is.
                    token = null;
                    await FetchTokenAsync(request.RequestUri, cancellationToken);
                    response = await SendWithTokenAsync(CopyWithoutToken(request), cancellationToken, progress);
                }
                return response;
            });
        }

        private async System.Threading.Tasks.Task<HttpResponseMessage> SendWithTokenAsync(HttpRequestMessage request, CancellationToken cancellationToken, IProgress<HttpProgress> progress)
        {
            // Without a token the request asks for one; with one, every request that may modify data carries it.
            var currentToken = token;
            if (currentToken == null)
            {
                request.Headers.TryAppendWithoutValidation(XcsrfTokenHeader, FetchValue);
            }
            else if (!IsSafe(request.Method))
            {
                request.Headers.TryAppendWithoutValidation(XcsrfTokenHeader, currentToken);
            }

            var response = await innerFilter.SendRequestAsync(request).AsTask(cancellationToken, progress);
            string returnedToken;
            if (response.Headers.TryGetValue(XcsrfTokenHeader, out returnedToken) &&
                !string.Equals(returnedToken, RequiredValue, StringComparison.OrdinalIgnoreCase))
            {
                token = returnedToken;
            }
            return response;
        }

        private static bool IsSafe(HttpMethod method)
        {
            return method.Method == HttpMethod.Get.Method || method.Method == HttpMethod.Head.Method || method.Method == HttpMethod.Options.Method;
        }

        /// <summary>
        /// Fetches a token with a GET of the address. It goes through the client, so the whole chain, tracing
        /// included, sees it, and this handler marks it with Fetch and keeps the token that comes back.
        /// </summary>
        private async System.Threading.Tasks.Task FetchTokenAsync(Uri uri, CancellationToken cancellationToken)
        {
            await client.GetAsync(uri, cancellationToken);
        }

        private static HttpRequestMessage CopyWithoutToken(HttpRequestMessage request)
        {
            // A sent request message is not sent again; the copy carries everything but the old token header.
            var copy = new HttpRequestMessage(request.Method, request.RequestUri) { Content = request.Content };
            foreach (var header in request.Headers)
            {
                if (!string.Equals(header.Key, XcsrfTokenHeader, StringComparison.OrdinalIgnoreCase))
                {
                    copy.Headers.TryAppendWithoutValidation(header.Key, header.Value);
                }
            }
            foreach (var property in request.Properties)
            {
                copy.Properties[property.Key] = property.Value;
            }
            return copy;
        }

        private void CheckIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("XcsrfHandler");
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
