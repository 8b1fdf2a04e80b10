using SAP.Net.Http.Handlers;
using SAP.Net.Http.Logging;
using SAP.Net.Http.Tracing;
using SAP.Supportability;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Controls;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;
using WHttp = Windows.Web.Http;

namespace SAP.Net.Http
{
    public class HttpClient : IDisposable
    {
        protected SamlAuthenticationProperties samlAuthenticationProperties = new SamlAuthenticationProperties();
        protected RedirectBehavior redirectBehavior = new RedirectBehavior();
        private WHttp.HttpClient wrappedClient;
        private TracingControl tracingControl = new TracingControl();
        private LoggingControl loggingControl = new LoggingControl();
        private const string RedirectPropertyId = "{65EAA1F8-403F-47E2-9A7D-B1BDD7780E25}";
        private bool disposed;
        private const int Win32ErrorHttpRedirectFailed = 12156;

        //
        // Summary:
        //     Gets or sets whether to handle XCSRF tokens automatically.
        //
        // Returns:
        //     Returns true to handle XCSRF tokens automatically, otherwise false.
        public bool ShouldHandleXcsrfToken { get; set; }
        //
        // Summary:
        //     Gets or sets username and password for handling basic authentication challenges.
        //
        // Returns:
        //     Returns object containing username and password to deal with basic authentication challenges.
        public PasswordCredential PasswordCredential { get; set; }
        //
        // Summary:
        //     Gets or sets whether to enable UI for basic authentication in case of 401 (Unauthorized) response.
        //
        // Returns:
        //     Returns true to allow UI for basic authentication, otherwise false.
        public bool EnableBasicAuthUI { get; set; }
        //
        // Summary:
        //     Gets or sets whether to handle SAML auth challenges.
        //
        // Returns:
        //     Returns true to allow SAML auth challenges handling, otherwise false.
        public bool ShouldHandleSamlRequests { get; set; }
        //
        // Summary:
        //     Gets or sets SAML auth challenge specfic properties
        public SamlAuthenticationProperties SamlAuthenticationProperties
        {
            get
            {
                return samlAuthenticationProperties;
            }
            set
            {
                // A null value is replaced with default properties, so the SAML handling never
                // sees a null here.
                samlAuthenticationProperties = value ?? new SamlAuthenticationProperties();
            }
        }
        //
        // Summary:
        //     Gets properties related to automatic redirects
        public RedirectBehavior RedirectBehavior
        {
            get
            {
                return redirectBehavior;
            }
        }
        //
        // Summary:
        //     Gets default configuration for HTTP requests.
        //
        // Returns:
        //     Returns Windows.Web.Http.Headers.HttpRequestHeaderCollection.
        public HttpRequestHeaderCollection DefaultRequestHeaders { get { return wrappedClient.DefaultRequestHeaders; } }
        //
        // Summary:
        //     Gets the TracingControl instance for the client.
        //
        //
        // Returns:
        //     Returns TracingControl.
        public TracingControl TracingControl { get { return this.tracingControl; } }
        //
        // Summary:
        //     Gets the LoggingControl instance for the client.
        //
        //
        // Returns:
        //     Returns LoggingControl.
        public LoggingControl LoggingControl { get { return this.loggingControl; } }

        public HttpClient()
            : this(null)
        { }

        public HttpClient(IHttpFilter filter)
        {
            this.EnableBasicAuthUI = false;
            // SAML handling is on by default, and the basic-auth prompt is off by default.
            this.ShouldHandleSamlRequests = true;
            this.SamlAuthenticationProperties = new SamlAuthenticationProperties();
            wrappedClient = new WHttp.HttpClient(CreateHandlerChain(filter));
        }

        //
        // Summary:
        //     Send a DELETE request to the specified Uri as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> DeleteAsync(string requestUri)
        {
            return await DeleteAsync(new Uri(requestUri));
        }

        //
        // Summary:
        //     Send a DELETE request to the specified Uri as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> DeleteAsync(Uri requestUri)
        {
            return await SendAsync(() =>
            {
                return new WHttp.HttpRequestMessage(HttpMethod.Delete, requestUri);
            }
            );
        }

        //
        // Summary:
        //     Send a DELETE request to the specified Uri as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   cancellationToken:
        //     A cancellation token that can be used by other objects or threads to receive
        //     notice of cancellation.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken)
        {
            return await DeleteAsync(new Uri(requestUri), cancellationToken);
        }

        //
        // Summary:
        //     Send a DELETE request to the specified Uri as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   cancellationToken:
        //     A cancellation token that can be used by other objects or threads to receive
        //     notice of cancellation.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public async Task<WHttp.HttpResponseMessage> DeleteAsync(Uri requestUri, CancellationToken cancellationToken)
        {
            return await SendAsync(() =>
            {
                return new WHttp.HttpRequestMessage(HttpMethod.Delete, requestUri);
            },
            WHttp.HttpCompletionOption.ResponseContentRead, cancellationToken);
        }

        //
        // Summary:
        //     Send a GET request to the specified Uri as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> GetAsync(string requestUri)
        {
            return await GetAsync(new Uri(requestUri));
        }

        //
        // Summary:
        //     Send a GET request to the specified Uri as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> GetAsync(Uri requestUri)
        {
            return await SendAsync(() =>
            {
                return new WHttp.HttpRequestMessage(HttpMethod.Get, requestUri);
            }
            );
        }

        //
        // Summary:
        //     Send a GET request to the specified Uri.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   cancellationToken:
        //     A cancellation token that can be used by other objects or threads to receive
        //     notice of cancellation.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken)
        {
            return await GetAsync(new Uri(requestUri), cancellationToken);
        }

        //
        // Summary:
        //     Send a GET request to the specified Uri.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   cancellationToken:
        //     A cancellation token that can be used by other objects or threads to receive
        //     notice of cancellation.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> GetAsync(Uri requestUri, CancellationToken cancellationToken)
        {
            return await SendAsync(() =>
            {
                return new WHttp.HttpRequestMessage(HttpMethod.Get, requestUri);
            }, WHttp.HttpCompletionOption.ResponseContentRead, cancellationToken);
        }

        //
        // Summary:
        //     Send a GET request to the specified Uri with an HTTP completion option as an
        //     asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   completionOption:
        //     An HTTP completion option value that indicates when the operation should be
        //     considered completed.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> GetAsync(string requestUri, WHttp.HttpCompletionOption completionOption)
        {
            return await GetAsync(new Uri(requestUri), completionOption);
        }
        //
        // Summary:
        //     Send a GET request to the specified Uri with an HTTP completion option as an
        //     asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   completionOption:
        //     An HTTP completion option value that indicates when the operation should be
        //     considered completed.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> GetAsync(Uri requestUri, WHttp.HttpCompletionOption completionOption)
        {
            return await SendAsync(() =>
            {
                return new WHttp.HttpRequestMessage(HttpMethod.Get, requestUri);
            }, completionOption);
        }
        //
        // Summary:
        //     Send a GET request to the specified Uri with an HTTP completion option as an
        //     asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   completionOption:
        //     An HTTP completion option value that indicates when the operation should be
        //     considered completed.
        //
        //   cancellationToken:
        //     A cancellation token that can be used by other objects or threads to receive
        //     notice of cancellation.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> GetAsync(string requestUri, WHttp.HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            return await GetAsync(new Uri(requestUri), completionOption, cancellationToken);
        }
        //
        // Summary:
        //     Send a GET request to the specified Uri with an HTTP completion option as an
        //     asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   completionOption:
        //     An HTTP completion option value that indicates when the operation should be
        //     considered completed.
        //
        //   cancellationToken:
        //     A cancellation token that can be used by other objects or threads to receive
        //     notice of cancellation.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> GetAsync(Uri requestUri, WHttp.HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            return await SendAsync(() =>
            {
                return new WHttp.HttpRequestMessage(HttpMethod.Get, requestUri);
            }, completionOption, cancellationToken);
        }

        //
        // Summary:
        //     Send a GET request to the specified Uri and return the response body as a byte
        //     array in an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<byte[]> GetByteArrayAsync(string requestUri)
        {
            return await GetByteArrayAsync(new Uri(requestUri));
        }
        //
        // Summary:
        //     Send a GET request to the specified Uri and return the response body as a byte
        //     array in an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<byte[]> GetByteArrayAsync(Uri requestUri)
        {
            var response = await GetAsync(requestUri);
            EnsureSuccessStatusCode(response);
            var buffer = await response.Content.ReadAsBufferAsync();
            return buffer.ToArray();
        }

        //
        // Summary:
        //     Send a GET request to the specified Uri and return the response body as a stream
        //     in an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<Stream> GetStreamAsync(string requestUri)
        {
            return await GetStreamAsync(new Uri(requestUri));
        }
        //
        // Summary:
        //     Send a GET request to the specified Uri and return the response body as a stream
        //     in an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<Stream> GetStreamAsync(Uri requestUri)
        {
            var response = await GetAsync(requestUri);
            EnsureSuccessStatusCode(response);
            var inputStream = await response.Content.ReadAsInputStreamAsync();
            return inputStream.AsStreamForRead();
        }

        //
        // Summary:
        //     Send a GET request to the specified Uri and return the response body as a string
        //     in an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<string> GetStringAsync(string requestUri)
        {
            return await GetStringAsync(new Uri(requestUri));
        }
        //
        // Summary:
        //     Send a GET request to the specified Uri and return the response body as a string
        //     in an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<string> GetStringAsync(Uri requestUri)
        {
            var response = await GetAsync(requestUri);
            EnsureSuccessStatusCode(response);
            return await response.Content.ReadAsStringAsync();
        }

        //
        // Summary:
        //     Send a POST request as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   contentGenerator:
        //     The HTTP request content sent to the server.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> PostAsync(string requestUri, Func<IHttpContent> contentGenerator)
        {
            return await PostAsync(new Uri(requestUri), contentGenerator);
        }

        public virtual async Task<WHttp.HttpResponseMessage> PostAsync(string requestUri, Func<Task<IHttpContent>> contentGenerator)
        {
            return await PostAsync(new Uri(requestUri), contentGenerator);
        }

        public virtual async Task<WHttp.HttpResponseMessage> PostAsync(Uri requestUri, Func<IHttpContent> contentGenerator)
        {
            return await PostAsync(requestUri, () =>
            {
                return Task.FromResult<IHttpContent>(contentGenerator());
            });
        }

        public virtual async Task<WHttp.HttpResponseMessage> PostAsync(Uri requestUri, Func<Task<IHttpContent>> contentGenerator)
        {
            async Task<HttpRequestMessage> requestGenerator() => new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = await contentGenerator.Invoke() };
            return await SendAsync(requestGenerator);
        }

        //
        // Summary:
        //     Send a POST request with a cancellation token as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   contentGenerator:
        //     The HTTP request content sent to the server.
        //
        //   cancellationToken:
        //     A cancellation token that can be used by other objects or threads to receive
        //     notice of cancellation.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> PostAsync(string requestUri, Func<IHttpContent> contentGenerator, CancellationToken cancellationToken)
        {
            return await PostAsync(new Uri(requestUri), contentGenerator, cancellationToken);
        }

        public virtual async Task<WHttp.HttpResponseMessage> PostAsync(string requestUri, Func<Task<IHttpContent>> contentGenerator, CancellationToken cancellationToken)
        {
            return await PostAsync(new Uri(requestUri), contentGenerator, cancellationToken);
        }

        //
        // Summary:
        //     Send a POST request with a cancellation token as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   contentGenerator:
        //     The HTTP request content sent to the server.
        //
        //   cancellationToken:
        //     A cancellation token that can be used by other objects or threads to receive
        //     notice of cancellation.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> PostAsync(Uri requestUri, Func<IHttpContent> contentGenerator, CancellationToken cancellationToken)
        {
            return await PostAsync(requestUri, () =>
            {
                return Task.FromResult<IHttpContent>(contentGenerator());
            }, cancellationToken);
        }

        public virtual async Task<WHttp.HttpResponseMessage> PostAsync(Uri requestUri, Func<Task<IHttpContent>> contentGenerator, CancellationToken cancellationToken)
        {
            async Task<HttpRequestMessage> requestGenerator() => new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = await contentGenerator.Invoke() };
            return await SendAsync(requestGenerator, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }

        //
        // Summary:
        //     Send a PUT request as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   contentGenerator:
        //     The HTTP request content sent to the server.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> PutAsync(string requestUri, Func<IHttpContent> contentGenerator)
        {
            return await PutAsync(new Uri(requestUri), contentGenerator);
        }

        public virtual async Task<WHttp.HttpResponseMessage> PutAsync(string requestUri, Func<Task<IHttpContent>> contentGenerator)
        {
            return await PutAsync(new Uri(requestUri), contentGenerator);
        }

        //
        // Summary:
        //     Send a PUT request as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   contentGenerator:
        //     The HTTP request content sent to the server.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> PutAsync(Uri requestUri, Func<IHttpContent> contentGenerator)
        {
            return await PutAsync(requestUri, () =>
            {
                return Task.FromResult<IHttpContent>(contentGenerator());
            });
        }

        public virtual async Task<WHttp.HttpResponseMessage> PutAsync(Uri requestUri, Func<Task<IHttpContent>> contentGenerator)
        {
            async Task<HttpRequestMessage> requestGenerator() => new HttpRequestMessage(HttpMethod.Put, requestUri) { Content = await contentGenerator.Invoke() };
            return await SendAsync(requestGenerator);
        }

        //
        // Summary:
        //     Send a PUT request with a cancellation token as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   contentGenerator:
        //     The HTTP request content sent to the server.
        //
        //   cancellationToken:
        //     A cancellation token that can be used by other objects or threads to receive
        //     notice of cancellation.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> PutAsync(string requestUri, Func<IHttpContent> contentGenerator, CancellationToken cancellationToken)
        {
            return await PutAsync(new Uri(requestUri), contentGenerator, cancellationToken);
        }

        public virtual async Task<WHttp.HttpResponseMessage> PutAsync(string requestUri, Func<Task<IHttpContent>> contentGenerator, CancellationToken cancellationToken)
        {
            return await PutAsync(new Uri(requestUri), contentGenerator, cancellationToken);
        }

        //
        // Summary:
        //     Send a PUT request with a cancellation token as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestUri:
        //     The Uri the request is sent to.
        //
        //   contentGenerator:
        //     The HTTP request content sent to the server.
        //
        //   cancellationToken:
        //     A cancellation token that can be used by other objects or threads to receive
        //     notice of cancellation.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     operation.
        public virtual async Task<WHttp.HttpResponseMessage> PutAsync(Uri requestUri, Func<IHttpContent> contentGenerator, CancellationToken cancellationToken)
        {
            return await PutAsync(requestUri, () =>
            {
                return Task.FromResult<IHttpContent>(contentGenerator());
            }, cancellationToken);
        }

        public virtual async Task<WHttp.HttpResponseMessage> PutAsync(Uri requestUri, Func<Task<IHttpContent>> contentGenerator, CancellationToken cancellationToken)
        {
            async Task<HttpRequestMessage> requestGenerator() => new HttpRequestMessage(HttpMethod.Put, requestUri) { Content = await contentGenerator.Invoke() };
            return await SendAsync(requestGenerator, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }

        //
        // Summary:
        //     Send an HTTP request as an asynchronous operation.
        //
        //
        // Parameters:
        //   requestGenerator:
        //     The function to generates the HTTP request message to be sent.
        //
        // Returns:
        //     Returns System.Threading.Tasks.Task`1.The task object representing the asynchronous
        //     send operation.
        public virtual async Task<WHttp.HttpResponseMessage> SendAsync(Func<WHttp.HttpRequestMessage> requestGenerator)
        {
            return await SendAsync(() =>
            {
                return Task.FromResult<WHttp.HttpRequestMessage>(requestGenerator());
            }, WHttp.HttpCompletionOption.ResponseContentRead);
        }

        public virtual async Task<WHttp.HttpResponseMessage> SendAsync(Func<Task<WHttp.HttpRequestMessage>> requestGenerator)
        {
            return await SendAsync(requestGenerator, WHttp.HttpCompletionOption.ResponseContentRead);
        }

        public virtual async Task<WHttp.HttpResponseMessage> SendAsync(Func<WHttp.HttpRequestMessage> requestGenerator, WHttp.HttpCompletionOption completionOption)
        {
            return await SendAsync(() =>
            {
                return Task.FromResult<WHttp.HttpRequestMessage>(requestGenerator());
            }, completionOption);
        }

        public virtual async Task<WHttp.HttpResponseMessage> SendAsync(Func<Task<WHttp.HttpRequestMessage>> requestGenerator, WHttp.HttpCompletionOption completionOption)
        {
            CheckIfDisposed();
            // The request is produced inside the task rather than before it. This keeps generator
            // failures inside RequestHelper's exception wrapping.
            async Task<WHttp.HttpResponseMessage> requestTask() => await this.wrappedClient.SendRequestAsync(await requestGenerator.Invoke(), completionOption).AsTask();
            return await RequestHelper(requestTask, requestGenerator);
        }


        public virtual async Task<WHttp.HttpResponseMessage> SendAsync(Func<WHttp.HttpRequestMessage> requestGenerator, WHttp.HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            return await SendAsync(() => Task.FromResult<WHttp.HttpRequestMessage>(requestGenerator()), completionOption, cancellationToken);
        }

        public virtual async Task<WHttp.HttpResponseMessage> SendAsync(Func<Task<WHttp.HttpRequestMessage>> requestGenerator, WHttp.HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            CheckIfDisposed();
            async Task<WHttp.HttpResponseMessage> requestTask() => await this.wrappedClient.SendRequestAsync(await requestGenerator.Invoke(), completionOption).AsTask(cancellationToken);
            return await RequestHelper(requestTask, requestGenerator, completionOption, cancellationToken);
        }

        public virtual async Task<WHttp.HttpResponseMessage> SendAsync(Func<WHttp.HttpRequestMessage> requestGenerator, WHttp.HttpCompletionOption completionOption, CancellationToken cancellationToken, HttpProgressDelegate progressDelegate)
        {
            return await SendAsync(() => Task.FromResult<WHttp.HttpRequestMessage>(requestGenerator()), completionOption, cancellationToken, progressDelegate);
        }

        public virtual async Task<WHttp.HttpResponseMessage> SendAsync(Func<Task<WHttp.HttpRequestMessage>> requestGenerator, WHttp.HttpCompletionOption completionOption, CancellationToken cancellationToken, HttpProgressDelegate progressDelegate)
        {
            CheckIfDisposed();
            // The progress handler is attached before the operation is awaited, so that early
            // progress events are not missed. Delegate.Combine keeps any handler that is already
            // set.
            async Task<WHttp.HttpResponseMessage> requestTask()
            {
                var operation = this.wrappedClient.SendRequestAsync(await requestGenerator.Invoke(), completionOption);
                if (progressDelegate != null)
                {
                    operation.Progress = (Windows.Foundation.AsyncOperationProgressHandler<WHttp.HttpResponseMessage, HttpProgress>)Delegate.Combine(
                        operation.Progress,
                        new Windows.Foundation.AsyncOperationProgressHandler<WHttp.HttpResponseMessage, HttpProgress>((info, progress) =>
                            progressDelegate(info, new HttpProgressInfo { BytesTransferred = progress.BytesReceived, TotalBytesToTransfer = progress.TotalBytesToReceive })));
                }
                return await operation.AsTask(cancellationToken);
            }
            return await RequestHelper(requestTask, requestGenerator, completionOption, cancellationToken);
        }

        protected virtual async Task<WHttp.HttpResponseMessage> RequestHelper(Func<Task<WHttp.HttpResponseMessage>> requestTask,
                            Func<Task<WHttp.HttpRequestMessage>> requestGenerator,
                            WHttp.HttpCompletionOption completionOption = WHttp.HttpCompletionOption.ResponseContentRead,
                            CancellationToken? cancellationToken = null)
        {
            CheckIfDisposed();
            try
            {
                var response = await requestTask();
                // A response that finishes after the token was signalled is still treated as
                // cancelled.
                if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }
                // The redirect settings are read once, before the loop. Changes to
                // RedirectBehavior made during the call do not affect this loop.
                bool shouldRedirect = RedirectBehavior.AllowAutoRedirect;

                int maxRedirections = RedirectBehavior.MaxAutomaticRedirections;
                bool shouldRedo;
                // The three handlers always run in this order on every pass. SAML and basic-auth
                // challenges are answered before any redirect is followed. The loop repeats only
                // while the final response is still a followable 3xx; 304 is excluded because it
                // is a cache answer, not a redirect.
                do
                {
                    response = await HandleSamlAuthChallengeAsync(requestGenerator, cancellationToken, response);
                    response = await HandleBasicAuthenticationAsync(requestGenerator, cancellationToken, response);
                    response = await HandleRedirectAsync(requestGenerator, cancellationToken, response);
                    int code = (int)response.StatusCode;
                    shouldRedo = code >= 300 &&
                                 code <= 399 &&
                                 code != 304 &&
                                 shouldRedirect &&
                                 maxRedirections > 0;
                } while (shouldRedo);

                return response;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                // An exception with a nonzero HResult gets a message derived from that code.
                // Otherwise the original message is kept. The HResult and the inner exception are
                // preserved either way.
                throw new HttpRequestException((ex.HResult != 0) ? ErrorHelper.HResultToString(ex.HResult) : ex.Message, ex, ex.HResult);
            }
        }


        protected virtual async Task<WHttp.HttpResponseMessage> HandleBasicAuthenticationAsync(
                           Func<Task<WHttp.HttpRequestMessage>> requestGenerator,
                           CancellationToken? cancellationToken, WHttp.HttpResponseMessage response)
        {
            CheckIfDisposed();
            var isRedirect = false;
            // This repeats while the user keeps supplying new credentials. A wrong password leads
            // to another 401, which shows the prompt again. Cancelling the prompt throws
            // OperationCanceledException, and that ends the loop.
            do
            {
                isRedirect = false;
                response = await ResendRequestWithBasicAuthInfoAsync(requestGenerator, cancellationToken, response);

                // The prompt is shown only when a 401 carries a Basic challenge after any stored
                // credentials have already been tried.
                if (EnableBasicAuthUI && response.StatusCode == HttpStatusCode.Unauthorized && response.Headers.WwwAuthenticate != null)
                {
                    // This means that requested resource protected via HTTP basic authentication.
                    var headerWithBasic = response.Headers.WwwAuthenticate.FirstOrDefault(hv => hv.Scheme?.ToLower() == "basic");
                    if (headerWithBasic != null)
                    {
                        // If the challenge has no realm parameter, the prompt shows an empty
                        // realm.
                        var realmValue = "";
                        if (headerWithBasic.Parameters != null && headerWithBasic.Parameters.Count > 0)
                        {
                            var realmHeader = headerWithBasic.Parameters.FirstOrDefault(p => p.Name?.ToLower() == "realm");
                            if (realmHeader != null)
                            {
                                realmValue = realmHeader.Value;
                            }
                        }

                        BasicAuthControlViewModel controlViewModel = null;
                        await Utilities.UIHelper.ShowUIAsync(() =>
                        {
                            Control control;
                            if (Utilities.IsWindowsPhone())
                            {
                                control = new BasicAuthControlPhone();
                                controlViewModel = (control as BasicAuthControlPhone).ViewModel;
                            }
                            else
                            {
                                control = new BasicAuthControlTablet();
                                controlViewModel = (control as BasicAuthControlTablet).ViewModel;
                            }
                            controlViewModel.Host = response.RequestMessage.RequestUri.Host;
                            controlViewModel.Realm = realmValue;

                            return control;
                        }, null, false);

                        if (!controlViewModel.IsOkPressed)
                        {
                            throw new OperationCanceledException();
                        }

                        // The entered credentials replace PasswordCredential on the client. Later
                        // requests on this client then reuse them without prompting.
                        this.PasswordCredential = new PasswordCredential(controlViewModel.UserName, controlViewModel.Password);
                        isRedirect = true;
                    }
                }
            } while (isRedirect);

            return response;
        }

        private async Task<WHttp.HttpResponseMessage> ResendRequestWithBasicAuthInfoAsync(
                          Func<Task<WHttp.HttpRequestMessage>> requestGenerator,
                          CancellationToken? cancellationToken, WHttp.HttpResponseMessage response)
        {
            // Credentials are sent only in reply to a 401 that offers the Basic scheme. The
            // request is rebuilt from the generator rather than resent, because a sent request
            // message cannot be sent again.
            if ((response.StatusCode == HttpStatusCode.Unauthorized) && response.Headers.WwwAuthenticate != null &&
                response.Headers.WwwAuthenticate.FirstOrDefault(hv => hv.Scheme?.ToLower() == "basic") != null &&
                PasswordCredential != null)
            {
                // The Basic credential is base64 of the UTF-8 bytes of "user:password". For
                // example, "a:b" encodes as "YTpi".
                var base64Credentials = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(PasswordCredential.UserName + ":" + PasswordCredential.Password));
                var redirectedRequest = await requestGenerator();
                redirectedRequest.Headers.Authorization = new HttpCredentialsHeaderValue("Basic", base64Credentials);
                if (cancellationToken.HasValue)
                {
                    response = await this.wrappedClient.SendRequestAsync(redirectedRequest).AsTask(cancellationToken: cancellationToken.Value);
                }
                else
                {
                    response = await this.wrappedClient.SendRequestAsync(redirectedRequest);
                }

                if (cancellationToken.HasValue)
                {
                    if (cancellationToken.Value.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }
                }
            }

            return response;
        }


        protected virtual async Task<WHttp.HttpResponseMessage> HandleRedirectAsync(
                            Func<Task<WHttp.HttpRequestMessage>> requestGenerator,
                            CancellationToken? cancellationToken, WHttp.HttpResponseMessage response)
        {
            int statusCode = (int)response.StatusCode;
            // we just wanted to send back result set by the earlier proxy
            if (statusCode == 304)
            {
                return response;
            }
            if (statusCode < 300 ||
                statusCode > 399 ||
                RedirectBehavior.MaxAutomaticRedirections == 0 ||
                !(RedirectBehavior.AllowAutoRedirect))
            {
                return response;
            }
            // Each call to the generator builds a fresh request from the caller's generator and
            // points it at the Location header. The nested RequestHelper can therefore rebuild the
            // redirected request for SAML, basic-auth or further redirect retries. A request
            // message is built anew for every send and is never reused.
            Func<Task<WHttp.HttpRequestMessage>> generator = () => CreateRedirectedRequestMessage(requestGenerator, response);

            Object value = null;

            WHttp.HttpRequestMessage redirectedRequest = await generator.Invoke();

            if (redirectedRequest.Properties != null && redirectedRequest.Properties.TryGetValue(RedirectPropertyId, out value))
            {
                // The hop count is at least 1 before it is incremented, so the second redirect
                // gives 2. The request is stopped only once the count passes
                // MaxAutomaticRedirections, so exactly that many redirects are followed.
                int currentHopCount = Math.Max((int)value, 1) + 1;
                redirectedRequest.Properties[RedirectPropertyId] = currentHopCount;
                if (currentHopCount > RedirectBehavior.MaxAutomaticRedirections)
                {
                    // This builds an HRESULT from a Win32 error code: facility 7 (Win32) with the
                    // failure bit set, ORed with 12156. The unchecked cast is required because
                    // the result does not fit in a signed int.
                    var errorCode = unchecked((int)(NativeHelper.WIN32_ERROR_CODE_CATEGORY | Win32ErrorHttpRedirectFailed));
                    throw new HttpRequestException(ErrorHelper.HResultToString(errorCode), null, errorCode);
                }
            }
            else
            {
                // The first redirect marks its request with a hop count of 1.
                // CreateRedirectedRequestMessage copies this property onto the next request, and
                // that is how the count survives across nested RequestHelper calls.
                redirectedRequest.Properties[RedirectPropertyId] = 1;
            }

            // The redirected request goes through RequestHelper again, so each hop gets its own
            // SAML, basic-auth and redirect handling. The recursion ends when a response is not a
            // redirect or when the hop limit throws.
            response = await RequestHelper(
            async () =>
            {
                if (cancellationToken.HasValue)
                {
                    return await this.wrappedClient.SendRequestAsync(redirectedRequest).AsTask(cancellationToken: cancellationToken.Value);
                }
                else
                {
                    return await this.wrappedClient.SendRequestAsync(redirectedRequest);
                }
            }, generator, WHttp.HttpCompletionOption.ResponseContentRead, cancellationToken);

            if (cancellationToken.HasValue)
            {
                if (cancellationToken.Value.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }
            }
            return response;
        }

        private async Task<WHttp.HttpRequestMessage> CreateRedirectedRequestMessage(
                            Func<Task<WHttp.HttpRequestMessage>> requestGenerator, WHttp.HttpResponseMessage response)
        {
            var requestMessage = await requestGenerator();
            requestMessage.RequestUri = CreateRedirectUri(requestMessage, response.Headers.Location);

            object value;
            // The hop count is carried over from the request that produced this redirect response.
            // Without it every hop would restart at 1 and the limit check would never fire.
            if (response.RequestMessage.Properties != null &&
                response.RequestMessage.Properties.TryGetValue(RedirectPropertyId, out value) &&
                value != null)
            {
                requestMessage.Properties[RedirectPropertyId] = value;
            }

            return requestMessage;
        }


        private Uri CreateRedirectUri(WHttp.HttpRequestMessage request,
                                           Uri redirectLocation)
        {
            if (redirectLocation == null)
            {
                throw new ArgumentNullException(nameof(redirectLocation), "redirectLocation should not be null");
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request), "request should not be null");
            }

            if (redirectLocation.IsAbsoluteUri)
            {
                return redirectLocation;
            }
            var uri = request.RequestUri;
            return new Uri(uri, redirectLocation);
        }


        protected virtual async Task<WHttp.HttpResponseMessage> HandleSamlAuthChallengeAsync(
                           Func<Task<WHttp.HttpRequestMessage>> requestGenerator, CancellationToken? cancellationToken, WHttp.HttpResponseMessage response)
        {
            if (!ShouldHandleSamlRequests)
            {
                return response;
            }

            var samlIdentifyingHeader = this.SamlAuthenticationProperties.SamlIdentifyingHeader;
            // A query containing "SAMLRequest=" is taken to mean the request was redirected to an
            // identity provider. This is the redirect binding, and it is handled no matter what
            // the status code is.
            bool isRedirectBinding = !string.IsNullOrEmpty(response.RequestMessage.RequestUri.Query) && response.RequestMessage.RequestUri.Query.Contains("SAMLRequest=");
            // SAML2 WebSSO invisible authentication check
            if ((response.IsSuccessStatusCode && response.Content.Headers.ContentType != null && response.Content.Headers.ContentType.MediaType == "text/html") || isRedirectBinding)
            {
                // SingleOrDefault throws if the header appears more than once. In this method that
                // would propagate out, because only the body parsing below catches errors.
                KeyValuePair<string, string> samlHeader = response.Headers.SingleOrDefault(h => h.Key == samlIdentifyingHeader);

                if (isRedirectBinding || ((samlHeader.Key != null) && (samlHeader.Value == "login-request")))
                {
                    return await ProcessSamlChallengeAsync(requestGenerator, response, cancellationToken, isRedirectBinding);
                }

                // Otherwise a successful HTML page is checked for the POST binding. The page must
                // contain a POST form that has an action attribute and a SAMLRequest input.
                bool isValidSamlRequest = false;

                try
                {
                    String htmlBody = await response.Content.ReadAsStringAsync();

                    if (htmlBody != null)
                    {
                        // Line breaks are removed before the HTML is parsed. Any parsing failure
                        // just means the page is not treated as a SAML challenge.
                        htmlBody = htmlBody.Replace("\r", "").Replace("\n", "");
                    }

                    HtmlStripper strippedHtml = new HtmlStripper(htmlBody);

                    HtmlStripper.HtmlNode formNode = strippedHtml.Dom.FirstOrDefault("form", "method", "post", StringComparison.OrdinalIgnoreCase);

                    if (formNode != null && formNode.Attributes.ContainsKey("action"))
                    {
                        HtmlStripper.HtmlNode samlRequestValueNode = formNode.FirstOrDefault("input", "name", "SAMLRequest", StringComparison.OrdinalIgnoreCase);

                        isValidSamlRequest = samlRequestValueNode != null;
                    }
                }
                catch (Exception)
                {
                    // Any exception while parsing the body could be skipped
                }

                if (isValidSamlRequest)
                {
                    return await ProcessSamlChallengeAsync(requestGenerator, response, cancellationToken, isRedirectBinding);
                }
            }
            return response;
        }

        private async Task<WHttp.HttpResponseMessage> ProcessSamlChallengeAsync(
                            Func<Task<WHttp.HttpRequestMessage>> requestGenerator,
                            WHttp.HttpResponseMessage response,
                            CancellationToken? cancellationToken, bool isRedirectBinding)
        {
            SamlAuthControl authControl = null;
            // The SAML flow starts only after the control is shown. StartAuthFlow runs in the
            // second delegate, which uses the control created by the first.
            await Utilities.UIHelper.ShowUIAsync(() =>
            {
                var control = new SamlAuthControl();
                control.IsRedirectBinding = isRedirectBinding;
                authControl = control;
                return authControl;

            }, delegate
            {
                authControl.StartAuthFlow(response, SamlAuthenticationProperties);
            },
            true);

            // Once the user finishes, the original request is rebuilt and sent again. The session
            // established during sign-in is expected to satisfy it now.
            if (authControl.IsCanceled)
            {
                throw new OperationCanceledException();
            }

            // Client must re-send the request initiated by them with the help of immediately established secure
            /// channel between IDP and SP. With the help of Assertion Consumer Service (SP in SAML Agent Model)
            /// domain restriction would pass
            if (cancellationToken.HasValue)
            {
                var redirectedRequest = await requestGenerator();
                response = await this.wrappedClient.SendRequestAsync(redirectedRequest).AsTask(cancellationToken.Value);
            }
            else
            {
                var redirectedRequest = await requestGenerator();
                response = await this.wrappedClient.SendRequestAsync(redirectedRequest);
            }

            return response;
        }


        //////Actual Dispose
        protected virtual void Dispose(bool disposing)
        {
            // Dispose is idempotent. After the first call, any later request throws
            // ObjectDisposedException through CheckIfDisposed.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // free managed objects
                if (wrappedClient != null)
                {
                    wrappedClient.Dispose();
                    /////Binding objects will be cleared to avoid memory leaks
                    wrappedClient = null;
                }
            }

            // mark it is disposed
            disposed = true;
        }


        //Helper Methods
        ////Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        private IHttpFilter CreateHandlerChain(IHttpFilter handler = null)
        {
            // This must run before the chain is built. It turns off automatic redirects on a
            // caller-supplied protocol filter, because this class follows redirects itself and
            // would never see the 3xx otherwise.
            ModifyHandler(handler);
            // Order of the chain, from outermost to innermost: tracing, then XCSRF, then error
            // mapping, then the transport filter. Tracing therefore sees every request, including
            // any extra sends made by the XCSRF handler.
            return new TracingHandler(tracingControl, loggingControl, new XcsrfHandler(this, new ErrorMapperFilter(CreateDefaultHandler(handler))));
        }

        private IHttpFilter CreateDefaultHandler(IHttpFilter handler)
        {
            if (handler != null)
            {
                return handler;
            }
            else
            {
                // The defaults here disable the filter's own prompts and redirects, so that 401
                // and 3xx responses reach this class. Cache reads always go to the server, and
                // responses are not written to the cache.
                WHttp.Filters.HttpBaseProtocolFilter protocolFilter = new WHttp.Filters.HttpBaseProtocolFilter();
                // By default client application can't be interactively authenticated against Windows OAuth 2.0 Server, where UI is required, 
                // therefore AllowUI is set to false.
                protocolFilter.AllowUI = false;
                // By default all automatic redirects are disabled.
                protocolFilter.AllowAutoRedirect = false;
                // By default the most recent content is always requested from the server.
                protocolFilter.CacheControl.ReadBehavior = HttpCacheReadBehavior.MostRecent;
                // By default writing to cache is disabled.
                protocolFilter.CacheControl.WriteBehavior = HttpCacheWriteBehavior.NoCache;
                return protocolFilter;
            }
        }

        private void ModifyHandler(IHttpFilter handler)
        {
            if (handler == null)
            {
                return;
            }

            // A protocol filter passed in directly is handled like one found inside a wrapper.
            if (handler is WHttp.Filters.HttpBaseProtocolFilter directFilter)
            {
                this.RedirectBehavior.AllowAutoRedirect = directFilter.AllowAutoRedirect;
                directFilter.AllowAutoRedirect = false;
                return;
            }

            // Reflection walks private fields typed as IHttpFilter to find a nested
            // HttpBaseProtocolFilter. Only fields declared with exactly that type are followed.
            var fields = handler.GetType().GetRuntimeFields().Where(f => f.FieldType == typeof(IHttpFilter));

            foreach (var field in fields)
            {
                var innerHandler = field.GetValue(handler);
                if (innerHandler is WHttp.Filters.HttpBaseProtocolFilter protocolFilter)
                {
                    // Disable automatic redirects for redirecting manually
                    // The caller's redirect preference moves into RedirectBehavior before the
                    // filter's own flag is cleared, so the choice is kept and is now applied
                    // manually. The search stops at the first protocol filter found.
                    this.RedirectBehavior.AllowAutoRedirect = protocolFilter.AllowAutoRedirect;
                    protocolFilter.AllowAutoRedirect = false;
                    return;
                }
                else if (innerHandler is IHttpFilter)
                {
                    // Filters are searched depth first. A cycle of filters that refer back to each
                    // other would recurse without end.
                    ModifyHandler(innerHandler as IHttpFilter);
                }
            }
        }
        private void EnsureSuccessStatusCode(WHttp.HttpResponseMessage responseMessage)
        {
            if (responseMessage == null)
            {
                throw new ArgumentNullException("responseMessage", "The 'responseMessage' parameter cannot be null");
            }

            try
            {
                responseMessage.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                // Wrapping the exception gives callers of the Get*Async helpers the same
                // HttpRequestException type that RequestHelper throws.
                throw new HttpRequestException(ex.Message, ex, ex.HResult);
            }
        }
        private void CheckIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("HttpClient");
            }
        }
    }
}
