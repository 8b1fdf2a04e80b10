/*
 * Pins down three rules of the library with fixed inputs: how an HRESULT becomes a message, how it
 * maps to an HttpErrorStatus, and which HTML the HtmlStripper accepts. Each test builds its input
 * inline and needs no server or UI.
 */
using System;
using Xunit;

namespace SAP.Net.Http.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// The expected texts show the lookup order. The first case gets a plain message with no
        /// code, the next two carry the code in parentheses, and the last two fall through to
        /// Unknown.
        /// </summary>
        [Theory]
        [InlineData(unchecked((int)0x80131509), "The server committed a protocol violation.")]
        [InlineData(unchecked((int)0x80190194), "NotFound (0x80190194)")]
        [InlineData(unchecked((int)0x80072EE2), "The operation timed out (0x80072EE2)")]
        [InlineData(unchecked((int)0x80070005), "Unknown (0x80070005)")]
        [InlineData(unchecked((int)0x80004005), "Unknown (0x80004005)")]
        public void HResultToString_FallsBackFromTheSystemToTheWebStatusToTheWinINetTable(int hresult, string expected)
        {
            Assert.Equal(expected, ErrorHelper.HResultToString(hresult));
        }

        /// <summary>
        /// 0x80190194 and 0x80040194 share the same low 16 bits, yet only the first maps to
        /// NotFound, so the mapping also reads the upper half. Zero maps to Unknown.
        /// </summary>
        [Theory]
        [InlineData(0, HttpErrorStatus.Unknown)]
        [InlineData(unchecked((int)0x80131509), HttpErrorStatus.ServerProtocolViolation)]
        [InlineData(unchecked((int)0x80072EFD), HttpErrorStatus.CannotConnect)]
        [InlineData(unchecked((int)0x80190194), HttpErrorStatus.NotFound)]
        [InlineData(unchecked((int)0x800C01F4), HttpErrorStatus.InternalServerError)]
        [InlineData(unchecked((int)0x80040194), HttpErrorStatus.Unknown)]
        [InlineData(unchecked((int)0x80070005), HttpErrorStatus.Unknown)]
        public void GetStatus_ReadsWin32InternalAndHttpFacilitiesOnly(int hresult, HttpErrorStatus expected)
        {
            Assert.Equal(expected, HttpError.GetStatus(hresult));
        }

        [Fact]
        public void HtmlStripper_FindsTheSamlFormAndItsInput()
        {
            // The trailing <p> sits after </html>, and the last assertion shows it is left out of
            // the Dom.
            var html = new HtmlStripper("<html><body><form method=\"POST\" action=\"https://idp/sso\"><input type=\"hidden\" name=\"SAMLRequest\" value=\"a&amp;b\"/></form></body></html><p>after</p>");

            // method="POST" is matched against "post", so the comparison argument applies to
            // attribute values.
            var form = html.Dom.FirstOrDefault("form", "method", "post", StringComparison.OrdinalIgnoreCase);
            Assert.Equal("https://idp/sso", form.Attributes["action"]);
            var input = form.FirstOrDefault("input", "name", "SAMLRequest", StringComparison.OrdinalIgnoreCase);
            // The &amp; entity in the value comes back decoded.
            Assert.Equal("a&b", input.Attributes["value"]);
            Assert.Empty(html.Dom.GetTags("p"));
        }

        /// <summary>
        /// The three cases are a missing html root, tags closed out of order, and an unquoted
        /// attribute value. Any exception type passes.
        /// </summary>
        [Theory]
        [InlineData("<body><form method=\"post\"></form></body>")]
        [InlineData("<html><body><form method=\"post\"></body></form></html>")]
        [InlineData("<html><input name=abc/></html>")]
        public void HtmlStripper_RejectsWhatItDoesNotParse(string html)
        {
            Assert.ThrowsAny<Exception>(() => new HtmlStripper(html));
        }
    }
}
