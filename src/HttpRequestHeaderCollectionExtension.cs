/*
 * Lets callers use the TryAddWithoutValidation name on WinRT request headers by forwarding to
 * TryAppendWithoutValidation.
 */
using Windows.Web.Http.Headers;

namespace SAP.Net.Http
{
    public static class HttpRequestHeaderCollectionExtension
        {
            public static bool TryAddWithoutValidation(this HttpRequestHeaderCollection headers, string name, string value)
            {
                return headers.TryAppendWithoutValidation(name, value);
            }
        }
}
