/*
 * Checks that end-to-end tracing and console logging record requests only while their switch is
 * on. Each request address carries a fresh Guid in its query, so records and log text left by
 * other tests cannot match.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SAP.Supportability;
using Windows.Web.Http;
using Xunit;

namespace SAP.Net.Http.Tests
{
    public class TracingTests
    {
        [Fact]
        public async Task Tracing_RecordsEveryExchangeOfTheChainOnlyWhileOn()
        {
            var traced = StandIn.At("/xcsrf?trace=" + Guid.NewGuid());
            using var client = new HttpClient { ShouldHandleXcsrfToken = true };
            client.TracingControl.IsEnabled = true;
            // With XCSRF handling on, the POST makes the client fetch a token first, and both
            // exchanges are expected in the trace, GET before POST.
            await client.PostAsync(traced, () => new HttpStringContent("x"));

            var records = EndToEndTrace.Records.Where(r => r.Uri == traced).Select(r => r.Method + " " + r.StatusCode);
            Assert.Equal(new[] { "GET 200", "POST 200" }, records);

            var untraced = StandIn.At("/plain?trace=" + Guid.NewGuid());
            // Tracing is switched off on the same client, so the later request must leave no
            // record.
            client.TracingControl.IsEnabled = false;
            await client.GetAsync(untraced);
            Assert.DoesNotContain(EndToEndTrace.Records, r => r.Uri == untraced);
        }

        [Fact]
        public async Task Logging_WritesTheRequestAndItsResponseOnlyWhileOn()
        {
            var logged = StandIn.At("/plain?log=" + Guid.NewGuid());
            var unlogged = StandIn.At("/plain?log=" + Guid.NewGuid());
            var error = new StringWriter();
            var standardError = Console.Error;
            // The log goes to Console.Error, so that stream is captured here and restored in
            // finally even if a request throws.
            Console.SetError(error);
            try
            {
                using var client = new HttpClient();
                // This request is sent before logging is on, so its address must not appear in the
                // captured text.
                await client.GetAsync(unlogged);
                client.LoggingControl.IsEnabled = true;
                await client.GetAsync(logged);
            }
            finally
            {
                Console.SetError(standardError);
            }

            Assert.Contains("Request: GET " + logged, error.ToString());
            Assert.Contains("Response: 200 OK for GET " + logged, error.ToString());
            Assert.DoesNotContain(unlogged.ToString(), error.ToString());
        }
    }
}
