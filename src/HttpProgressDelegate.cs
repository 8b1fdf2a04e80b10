using Windows.Foundation;
using Windows.Web.Http;

namespace SAP.Net.Http
{
    /// <summary>
    /// Represents the method that receives the progress of a request sent by <see cref="HttpClient"/>'s SendAsync.
    /// </summary>
    /// <param name="asyncInfo">The operation that sends the request.</param>
    /// <param name="progressInfo">The bytes received so far.</param>
    public delegate void HttpProgressDelegate(IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> asyncInfo, HttpProgressInfo progressInfo);

    /// <summary>
    /// The progress of an HTTP request.
    /// </summary>
    public class HttpProgressInfo
    {
        /// <summary>
        /// Gets or sets the number of bytes transferred so far.
        /// </summary>
        public ulong BytesTransferred { get; set; }

        /// <summary>
        /// Gets or sets the number of bytes to transfer, when the server has told it.
        /// </summary>
        public ulong? TotalBytesToTransfer { get; set; }
    }
}
