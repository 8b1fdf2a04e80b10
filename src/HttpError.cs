using System;

namespace SAP.Net.Http
{
    /// <summary>
    /// Provides methods for working with errors occurred in a <see cref="HttpClient"/>.
    /// </summary>
    public static class HttpError
    {
        /// <summary>
        /// Returns the <see cref="HttpErrorStatus"/> error code for the specified <paramref name="hresult"/> error.
        /// </summary>
        /// <param name="hresult">An HResult error code.</param>
        /// <returns>The <see cref="HttpErrorStatus"/> error code for the specified <paramref name="hresult"/> error.</returns>
        public static HttpErrorStatus GetStatus(int hresult)
        {
            // Zero means success, so there is no error status to report.
            if (hresult == 0)
            {
                return HttpErrorStatus.Unknown;
            }

            if (hresult == -2146233079)
            {
                return HttpErrorStatus.ServerProtocolViolation;
            }

            // Prefers a code wrapped in the Win32 facility, then accepts the low 16 bits from the
            // internal and HTTP facilities.
            int win32ErrorCode = ErrorHelper.HResultToWin32ErrorCode(hresult);
            if (win32ErrorCode == 0)
            {
                // The 0x7FF0000 mask reads the 11-bit facility field. For example, 0x80190194
                // gives facility 0x19 and code 0x194 (404).
                int category = (hresult & 0x7FF0000) >> 16;
                if (category == NativeHelper.FACILITY_INTERNAL || category == NativeHelper.FACILITY_HTTP)
                {
                    win32ErrorCode = hresult & 0xFFFF;
                }
            }

            // Any code that is not a defined HttpErrorStatus value maps to Unknown, and no cast is
            // attempted.
            if (!Enum.IsDefined(typeof(HttpErrorStatus), win32ErrorCode))
            {
                return HttpErrorStatus.Unknown;
            }

            return (HttpErrorStatus)win32ErrorCode;
        }
    }
}
