namespace SAP.Net.Http
{
    /// <summary>
    /// Represents a username/password pair to be used with HTTP Basic Authentication
    /// </summary>
    public class PasswordCredential
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PasswordCredential"/> class.
        /// </summary>
        /// <param name="userName">The username to use to authenticate the HTTP request.</param>
        /// <param name="password">The password to use to authenticate the HTTP request.</param>
        public PasswordCredential(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        /// <summary>
        /// Gets or sets the the username to use to authenticate the HTTP request.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password to use to authenticate the HTTP request.
        /// </summary>
        public string Password { get; set; }
    }

    internal static class NativeHelper
    {
        /// <summary>
        /// The upper half of an HRESULT that wraps a Win32 error: the failure bit plus facility 7.
        /// </summary>
        public const uint WIN32_ERROR_CODE_CATEGORY = 0x80070000;

        /// <summary>
        /// These flag values are passed to FormatMessageW, and their values must match the Windows
        /// API.
        /// </summary>
        public const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
        public const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
        public const int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;

        /// <summary>
        /// Facility numbers compared with bits 16 to 26 of an HRESULT in HttpError.GetStatus.
        /// </summary>
        public const byte FACILITY_INTERNAL = 0x19;
        public const byte FACILITY_HTTP = 0x0C;
    }

    /// <summary>
    /// Specifies the redirect behavior for an HTTP client.
    /// </summary>
    public class RedirectBehavior
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RedirectBehavior"/> class.
        /// </summary>
        public RedirectBehavior()
        {
            // Redirects are followed by default.
            AllowAutoRedirect = true;
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the HTTP client should follow HTTP redirection responses.
        /// </summary>
        public bool AllowAutoRedirect { get; set; }
      
        /// <summary>
        /// Gets or set the maximum number of redirections that the HTTP client follows.
        /// </summary>
        public int MaxAutomaticRedirections
        {
            get { return maxAutomaticRedirections; }
            set
            {
                // Negative values are stored as 0, so the limit is never negative. The default is
                // 5.
                maxAutomaticRedirections = (value < 0) ? 0 : value;
            }
        }
        protected int maxAutomaticRedirections = 5;
    }
}
