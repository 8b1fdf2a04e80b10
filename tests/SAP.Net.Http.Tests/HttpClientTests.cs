/*
 * These tests run the Windows.Web.Http-style HttpClient against the server reached through
 * StandIn.At. They cover each verb helper, progress reporting, errors for non-success statuses,
 * cancellation, disposal, and redirect following with its hop limit. They also check how the
 * redirect setting is taken from a protocol filter, stored Basic credentials, and transport
 * failures mapped to HttpErrorStatus with Win32 codes and messages. Every test makes and disposes
 * its own client, so the server is the only state the tests share.
 */
using System;
using System.IO;
using IPAddress = System.Net.IPAddress;
using IPEndPoint = System.Net.IPEndPoint;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Xunit;

namespace SAP.Net.Http.Tests
{
    public class HttpClientTests
    {
        /// <summary>
        /// The helpers take a body factory rather than a body, and each call here builds a new
        /// HttpStringContent.
        /// </summary>
        private static Func<IHttpContent> Body(string text) => () => new HttpStringContent(text);

        [Fact]
        public async Task Requests_EachHelperReachesTheServer()
        {
            using var client = new HttpClient();
            // A header added once to the defaults must appear in every request; the echoed POST
            // below proves it through the "X-Probe: 42" line.
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Probe", "42");

            var get = await client.GetAsync(StandIn.At("/plain"));
            Assert.Equal(HttpStatusCode.Ok, get.StatusCode);
            Assert.Equal("Hello from the stand-in server.", await get.Content.ReadAsStringAsync());

            var post = await (await client.PostAsync(StandIn.At("/echo"), Body("posted"))).Content.ReadAsStringAsync();
            // The /echo answer reflects the whole request: it starts with the request line, lists
            // the headers, and ends with the body.
            Assert.StartsWith("POST /echo", post);
            Assert.Contains("X-Probe: 42", post);
            Assert.EndsWith("posted", post);
            Assert.StartsWith("PUT /echo", await (await client.PutAsync(StandIn.At("/echo"), Body("x"))).Content.ReadAsStringAsync());
            Assert.StartsWith("DELETE /echo", await (await client.DeleteAsync(StandIn.At("/echo"), CancellationToken.None)).Content.ReadAsStringAsync());

            Assert.Equal("Hello from the stand-in server.", await client.GetStringAsync(StandIn.At("/plain")));
            Assert.Equal(new byte[] { 0, 1, 2 }, await client.GetByteArrayAsync(StandIn.At("/bytes/3")));
            using var reader = new StreamReader(await client.GetStreamAsync(StandIn.At("/plain")));
            Assert.Equal("Hello from the stand-in server.", reader.ReadToEnd());
        }

        [Fact]
        public async Task SendAsync_ReportsTheBytesReceivedToTheProgressDelegate()
        {
            using var client = new HttpClient();
            ulong received = 0;
            // The request is given as a factory. The progress delegate overwrites received on each
            // report, so the final value is the last report, which must equal the full 200000-byte
            // body.
            var response = await client.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, StandIn.At("/bytes/200000")),
                HttpCompletionOption.ResponseContentRead, CancellationToken.None, (info, progress) => received = progress.BytesTransferred);

            Assert.Equal(HttpStatusCode.Ok, response.StatusCode);
            Assert.Equal(200000UL, received);
        }

        [Fact]
        public async Task GetHelpers_ThrowTheStatusOfANonSuccessAnswer()
        {
            using var client = new HttpClient();
            // A 404 is not handed back as a response by the Get helpers; they throw, with the
            // status mapped to HttpErrorStatus.NotFound.
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetStringAsync(StandIn.At("/status/404")));
            Assert.Equal(HttpErrorStatus.NotFound, error.HttpErrorStatus);
        }

        [Fact]
        public async Task CancelledToken_EndsInOperationCanceled()
        {
            using var client = new HttpClient();
            // The token fires after 200 ms. ThrowsAnyAsync also accepts TaskCanceledException,
            // which derives from OperationCanceledException.
            using var cancellation = new CancellationTokenSource(200);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.GetAsync(StandIn.At("/delay/5000"), cancellation.Token));
        }

        [Fact]
        public async Task DisposedClient_ThrowsObjectDisposed()
        {
            var client = new HttpClient();
            client.Dispose();
            await Assert.ThrowsAsync<ObjectDisposedException>(() => client.GetAsync(StandIn.At("/plain")));
            await Assert.ThrowsAsync<ObjectDisposedException>(() => client.PostAsync(StandIn.At("/echo"), Body("x")));
        }

        [Fact]
        public async Task Redirects_RelativeAndAbsoluteLocationsAreFollowed()
        {
            using var client = new HttpClient();
            // The first redirect chain uses relative Location headers resolved against the current
            // URI; the second uses absolute ones. Each chain ends at its /0 step.
            Assert.Equal("arrived at /redirect/0?from=1", await client.GetStringAsync(StandIn.At("/redirect/3")));
            Assert.Equal("arrived at /absolute-redirect/0", await client.GetStringAsync(StandIn.At("/absolute-redirect/2")));
        }

        [Fact]
        public async Task Redirects_UpToMaxAutomaticRedirectionsAreFollowedAndOneMoreFails()
        {
            using var client = new HttpClient();
            // With a limit of 3, /redirect/3 needs exactly three hops and succeeds. /redirect/4
            // needs a fourth hop and fails as RedirectFailed.
            client.RedirectBehavior.MaxAutomaticRedirections = 3;

            Assert.Equal(HttpStatusCode.Ok, (await client.GetAsync(StandIn.At("/redirect/3"))).StatusCode);
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(StandIn.At("/redirect/4")));
            Assert.Equal(HttpErrorStatus.RedirectFailed, error.HttpErrorStatus);
            Assert.Equal(12156, error.Win32ErrorCode);

            // Lowering the limit on the same client takes effect for the next request.
            client.RedirectBehavior.MaxAutomaticRedirections = 1;
            Assert.Equal(HttpStatusCode.Ok, (await client.GetAsync(StandIn.At("/redirect/1"))).StatusCode);
        }

        [Fact]
        public async Task Redirects_NotFollowedWhenAutoRedirectIsOff()
        {
            using var client = new HttpClient();
            client.RedirectBehavior.AllowAutoRedirect = false;
            var response = await client.GetAsync(StandIn.At("/redirect/1"));
            // With following off, the 302 comes back as the response instead of an error.
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        }

        /// <summary>
        /// This filter forwards every call, so the client sees the base protocol filter only from
        /// behind another filter.
        /// </summary>
        private sealed class WrappingFilter : IHttpFilter
        {
            private IHttpFilter inner;

            public WrappingFilter(IHttpFilter inner) => this.inner = inner;

            public Windows.Foundation.IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request) => inner.SendRequestAsync(request);

            public void Dispose() => inner.Dispose();
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, true)]
        [InlineData(true, false)]
        public async Task Redirects_AProtocolFiltersSettingMovesIntoRedirectBehavior(bool allowAutoRedirect, bool wrapped)
        {
            // The client reads AllowAutoRedirect from the base filter, even when it is wrapped,
            // and copies it into RedirectBehavior. It then clears the filter's own flag, as the
            // next two asserts check. The three cases are off-and-wrapped, on-and-wrapped, and
            // on-and-unwrapped.
            var protocolFilter = new HttpBaseProtocolFilter { AllowAutoRedirect = allowAutoRedirect };
            using var client = new HttpClient(wrapped ? new WrappingFilter(protocolFilter) : protocolFilter);

            Assert.Equal(allowAutoRedirect, client.RedirectBehavior.AllowAutoRedirect);
            Assert.False(protocolFilter.AllowAutoRedirect);
            // The client follows redirects itself, so its own hop limit applies.
            client.RedirectBehavior.MaxAutomaticRedirections = 1;
            var response = await client.GetAsync(StandIn.At("/redirect/1"));
            // /redirect/1 needs one hop, so it ends Ok when following is on and Found when it is
            // off.
            Assert.Equal(allowAutoRedirect ? HttpStatusCode.Ok : HttpStatusCode.Found, response.StatusCode);
        }

        [Fact]
        public async Task Basic_StoredCredentialsAnswerTheChallengeOnce()
        {
            using var client = new HttpClient();
            // Without a credential, the 401 is returned as a response rather than thrown.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(StandIn.At("/basic"))).StatusCode);

            client.PasswordCredential = new PasswordCredential("user", "wrong");
            // A wrong credential is sent once and its 401 returned, not retried.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(StandIn.At("/basic"))).StatusCode);

            client.PasswordCredential = new PasswordCredential("user", "secret");
            Assert.Equal("Welcome, user", await client.GetStringAsync(StandIn.At("/basic")));
        }

        [Fact]
        public async Task Errors_RefusedConnectionEndsInCannotConnect()
        {
            // Port 0 picks a free port. Stopping the listener leaves nothing there, so the
            // connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using var client = new HttpClient();
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("http://127.0.0.1:" + port + "/"));
            Assert.Equal(HttpErrorStatus.CannotConnect, error.HttpErrorStatus);
            Assert.Equal(12029, error.Win32ErrorCode);
            Assert.Equal("A connection with the server could not be established (0x80072EFD)", error.Message);
        }

        [Fact]
        public async Task Errors_HeaderlessHttp10AnswerIsAProtocolViolation()
        {
            using var client = new HttpClient();
            // The answer from /raw10 must be rejected as ServerProtocolViolation, with this exact
            // message.
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(StandIn.At("/raw10")));
            Assert.Equal(HttpErrorStatus.ServerProtocolViolation, error.HttpErrorStatus);
            Assert.Equal("The server committed a protocol violation.", error.Message);
        }
    }
}
