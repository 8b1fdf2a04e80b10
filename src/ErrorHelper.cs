/*
 * Turns HRESULT values into Win32 error codes and readable messages. HResultToString tries these
 * sources in order: a fixed text for one HRESULT, the system message table for the whole HRESULT,
 * the WinRT WebErrorStatus name, the system text for the low 16-bit Win32 code, the WinINet table
 * below, and finally the name Unknown. Every result after the first system lookup has the HRESULT
 * appended in hex. The FormatMessageW P/Invoke is the only native call, and the shown code only
 * reads the table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Windows.Web;

namespace SAP.Net.Http
{
    /// <summary>
    /// Provides methods for working with errors returned by Win32 and HRESULT values.
    /// </summary>
    internal static class ErrorHelper
    {
        /// <summary>
        /// Fallback texts for WinINet codes, keyed by the low 16 bits of a Win32-category HRESULT.
        /// They are used only when the system has no text for that code, and codes with no entry,
        /// such as 12035, end up as Unknown.
        /// </summary>
        private static Dictionary<int, string> WinINetErrors = new Dictionary<int, string>
        {
            { 12001, "No more Internet handles can be allocated" },
            { 12002, "The operation timed out" },
            { 12003, "The server returned extended information" },
            { 12004, "An internal error occurred in the Microsoft Internet extensions" },
            { 12005, "The URL is invalid" },
            { 12006, "The URL does not use a recognized protocol" },
            { 12007, "The server name or address could not be resolved" },
            { 12008, "A protocol with the required capabilities was not found" },
            { 12009, "The option is invalid" },
            { 12010, "The length is incorrect for the option type" },
            { 12011, "The option value cannot be set" },
            { 12012, "Microsoft Internet Extension support has been shut down" },
            { 12013, "The user name was not allowed" },
            { 12014, "The password was not allowed" },
            { 12015, "The login request was denied" },
            { 12016, "The requested operation is invalid" },
            { 12017, "The operation has been canceled" },
            { 12018, "The supplied handle is the wrong type for the requested operation" },
            { 12019, "The handle is in the wrong state for the requested operation" },
            { 12020, "The request cannot be made on a Proxy session" },
            { 12021, "The registry value could not be found" },
            { 12022, "The registry parameter is incorrect" },
            { 12023, "Direct Internet access is not available" },
            { 12024, "No context value was supplied" },
            { 12025, "No status callback was supplied" },
            { 12026, "There are outstanding requests" },
            { 12027, "The information format is incorrect" },
            { 12028, "The requested item could not be found" },
            { 12029, "A connection with the server could not be established" },
            { 12030, "The connection with the server was terminated abnormally" },
            { 12031, "The connection with the server was reset" },
            { 12032, "The action must be retried" },
            { 12033, "The proxy request is invalid" },
            { 12034, "User interaction is required to complete the operation" },
            { 12036, "The handle already exists" },
            { 12037, "The date in the certificate is invalid or has expired" },
            { 12038, "The host name in the certificate is invalid or does not match" },
            { 12039, "A redirect request will change a non-secure to a secure connection" },
            { 12040, "A redirect request will change a secure to a non-secure connection" },
            { 12041, "Mixed secure and non-secure connections" },
            { 12042, "Changing to non-secure post" },
            { 12043, "Data is being posted on a non-secure connection" },
            { 12044, "A certificate is required to complete client authentication" },
            { 12045, "The certificate authority is invalid or incorrect" },
            { 12046, "Client authentication has not been correctly installed" },
            { 12047, "An error has occurred in a Wininet asynchronous thread. You may need to restart" },
            { 12048, "The protocol scheme has changed during a redirect operaiton" },
            { 12049, "There are operations awaiting retry" },
            { 12050, "The operation must be retried" },
            { 12052, "A security zone check indicates the operation must be retried" },
            { 12054, "The requested resource requires Fortezza authentication" },
            { 12055, "The SSL certificate contains errors" },
            { 12056, "The SSL certificate was not revoked" },
            { 12057, "It was not possible to connect to the revocation server or a definitive response could not be obtained." },
            { 12150, "The requested header was not found" },
            { 12151, "The server does not support the requested protocol level" },
            { 12152, "The server returned an invalid or unrecognized response" },
            { 12153, "The supplied HTTP header is invalid" },
            { 12154, "The request for a HTTP header is invalid" },
            { 12155, "The HTTP header already exists" },
            { 12156, "The HTTP redirect request failed" },
            { 12157, "An error occurred in the secure channel support" },
            { 12160, "The HTTP request was not redirected" },
            { 12161, "A cookie from the server must be confirmed by the user" },
            { 12162, "A cookie from the server has been declined acceptance" },
            { 12163, "The computer is disconnected from the network" },
            { 12164, "The server is unreachable" },
            { 12165, "The proxy server is unreachable" },
            { 12166, "There was an error in the automatic proxy configuration script" },
            { 12167, "Could not download the proxy auto-configuration script file" },
            { 12168, "The HTTP redirect request must be confirmed by the user" },
            { 12169, "The supplied certificate is invalid" },
            { 12170, "The supplied certificate has been revoked" },
            { 12171, "The Dialup failed because file sharing was turned on and a failure was requested if security check was needed" },
            { 12172, "Initialization of the WinINet API has not occurred" },
            { 12174, "Login failed and the client should display the entity body to the user" },
            { 12175, "Content decoding has failed" }
        };

        /// <summary>
        /// Returns the low 16 bits when the upper 16 bits equal the prefix in
        /// WIN32_ERROR_CODE_CATEGORY, and 0 otherwise. For example, 0x80072EE2 yields 0x2EE2, which
        /// is 12002 and is listed in WinINetErrors.
        /// </summary>
        public static ushort HResultToWin32ErrorCode(int hresult)
        {
            // The cast to uint keeps the mask and the comparison in unsigned 32-bit arithmetic, so
            // a negative HRESULT such as 0x80072EE2 compares equal to 0x80070000.
            return
                ((uint)hresult & 0xFFFF0000) == NativeHelper.WIN32_ERROR_CODE_CATEGORY
                ? (ushort)(hresult & 0xFFFF)
                : (ushort)0;
        }

        /// <summary>
        /// Returns a friendly string that represents the specified <paramref name="hresult"/> error.
        /// </summary>
        /// <param name="hresult">An HRESULT error to convert.</param>
        /// <returns></returns>
        public static string HResultToString(int hresult)
        {
            // This one HRESULT gets a fixed text, returned before any system lookup and without
            // the hex suffix.
            if (hresult == -2146233079)
            {
                return "The server committed a protocol violation.";
            }

            string result = String.Empty;

            // Asks the system message table about the full HRESULT, ignoring insert sequences so
            // no argument array is needed. FormatMessage returns the number of characters
            // produced, so a positive count means text was found.
            if (UnsafeNativeMethods.FormatMessage(
                NativeHelper.FORMAT_MESSAGE_ALLOCATE_BUFFER | NativeHelper.FORMAT_MESSAGE_FROM_SYSTEM | NativeHelper.FORMAT_MESSAGE_IGNORE_INSERTS,
                IntPtr.Zero,
                (uint)hresult,
                0,
                ref result,
                0,
                IntPtr.Zero) > 0)
            {
                // System text is returned unchanged, with no hex code appended.
                return result;
            }

            // Maps the HRESULT to a WinRT WebErrorStatus; the result Unknown sends it down the
            // manual path below.
            var webErrorStatus = WebError.GetStatus(hresult);

            string message = String.Empty;
            if (webErrorStatus == WebErrorStatus.Unknown)
            {
                // int & uint widens to long, and the mask clears the sign extension of a negative
                // hresult. That way 0x80072EE2 still compares equal to 0x80070000, and only
                // Win32-category values are decoded further.
                if ((hresult & 0xFFFF0000) == NativeHelper.WIN32_ERROR_CODE_CATEGORY)
                {
                    // The low 16 bits, e.g. 12002 for 0x80072EE2, serve both as the second system
                    // lookup and as the key into WinINetErrors.
                    var code = hresult & 0xFFFF;

                    // Second system lookup, this time for the bare Win32 code; a zero count falls
                    // back to the WinINet table.
                    if (UnsafeNativeMethods.FormatMessage(
                        NativeHelper.FORMAT_MESSAGE_ALLOCATE_BUFFER |
                        NativeHelper.FORMAT_MESSAGE_FROM_SYSTEM |
                        NativeHelper.FORMAT_MESSAGE_IGNORE_INSERTS,
                        IntPtr.Zero,
                        (uint)code,
                        0,
                        ref message,
                        0,
                        IntPtr.Zero) <= 0)
                    {
                        // On a miss, TryGetValue sets message to null, which the next line
                        // replaces with Unknown.
                        if (!WinINetErrors.TryGetValue(code, out message))
                        {
                            message = WebErrorStatus.Unknown.ToString();
                        }
                    }
                }
                else
                {
                    // Non-Win32 HRESULTs that WebError cannot map get the generic name.
                    message = WebErrorStatus.Unknown.ToString();
                }
            }
            else
            {
                // The enum member's name serves as the message text.
                message = webErrorStatus.ToString();
            }

            // Appends the HRESULT as uppercase two's-complement hex, so -2147012894 prints as
            // 80072EE2. Suppose neither system lookup has text for 0x80072EE2 and WebError reports
            // Unknown; the result is then "The operation timed out (0x80072EE2)".
            return message + " (0x" + hresult.ToString("X", CultureInfo.InvariantCulture) + ")";
        }

        internal static class UnsafeNativeMethods
        {
            /// <summary>
            /// Binds to FormatMessageW through the localization API set with Unicode marshalling.
            /// The text comes back through the ref string, and the return value is the character
            /// count, zero on failure.
            /// </summary>
            [DllImport("api-ms-win-core-localization-l1-2-1.dll", EntryPoint = "FormatMessageW", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern uint FormatMessage(uint dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, ref string result, uint nSize, IntPtr Arguments);
        }
    }
}
