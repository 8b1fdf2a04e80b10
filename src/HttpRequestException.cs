using System;

namespace SAP.Net.Http
{
    /// <summary>
    /// The exception that is thrown when an error occurs upon processing an HTTP request.
    /// </summary>
    public class HttpRequestException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpRequestException"/> class.
        /// </summary>
        public HttpRequestException()
            : this("An error occured while sending the request.")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpRequestException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public HttpRequestException(string message)
            : this(message, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpRequestException"/> class with a specified error message
        /// and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public HttpRequestException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpRequestException"/> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        /// <param name="hresult">The HRESULT that is associated with the error that occurred.</param>
        internal HttpRequestException(string message, Exception innerException, int hresult)
            : base(message, innerException)
        {
            // The HResult is stored as given. The two derived properties are computed from the
            // same value, so they always agree with it.
            this.HResult = hresult;

            // This is zero unless the HRESULT wraps a Win32 code. HttpErrorStatus can still be set
            // from the internal or HTTP facilities.
            Win32ErrorCode = ErrorHelper.HResultToWin32ErrorCode(hresult);
            HttpErrorStatus = HttpError.GetStatus(hresult);
        }

        /// <summary>
        /// Gets the Win32 error code that is associated with the error that occurred.
        /// </summary>
        public ushort Win32ErrorCode { get; protected set; }

        /// <summary>
        /// Gets the <see cref="HttpErrorStatus"/> error code that corresponds to the error that occurred.
        /// </summary>
        public HttpErrorStatus HttpErrorStatus { get; protected set; }
    }
}
