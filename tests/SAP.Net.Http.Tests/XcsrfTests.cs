using System;
using System.Threading.Tasks;
using Windows.Web.Http;
using Xunit;

namespace SAP.Net.Http.Tests
{
    public class XcsrfTests
    {
        /// <summary>
        /// A factory, so each call creates new content for every send.
        /// </summary>
        private static Func<IHttpContent> Body(string text) => () => new HttpStringContent(text);

        [Fact]
        public async Task On_TheTokenIsFetchedAndSentWithTheModifyingRequest()
        {
            using var client = new HttpClient { ShouldHandleXcsrfToken = true };
            var response = await client.PostAsync(StandIn.At("/xcsrf"), Body("first"));
            Assert.Equal(HttpStatusCode.Ok, response.StatusCode);
            Assert.Equal("accepted: first", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task On_ATokenTheServerDroppedIsFetchedAgain()
        {
            using var client = new HttpClient { ShouldHandleXcsrfToken = true };
            Assert.Equal(HttpStatusCode.Ok, (await client.PostAsync(StandIn.At("/xcsrf"), Body("first"))).StatusCode);
            using (var other = new HttpClient())
            {
                // A separate client without token handling expires the token on the server, so the
                // token the first client holds is no longer valid for the next POST.
                await other.GetAsync(StandIn.At("/xcsrf/expire"));
            }
            var response = await client.PostAsync(StandIn.At("/xcsrf"), Body("second"));
            Assert.Equal("accepted: second", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Off_NothingIsAdded()
        {
            using var client = new HttpClient();
            var echo = await (await client.PostAsync(StandIn.At("/echo"), Body("x"))).Content.ReadAsStringAsync();
            // The echo endpoint returns what it received, and no X-CSRF-Token may appear in it.
            Assert.DoesNotContain("X-CSRF-Token", echo, StringComparison.OrdinalIgnoreCase);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync(StandIn.At("/xcsrf"), Body("x"))).StatusCode);
        }
    }
}
