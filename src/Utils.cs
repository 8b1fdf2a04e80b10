using System;
using System.Threading.Tasks;
using Windows.System.Profile;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.Web.Http.Filters;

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

    internal static class Utilities
    {
        /// <summary>
        /// Returns whether the app runs on a phone, that is on the device family Windows.Mobile.
        /// </summary>
        public static bool IsWindowsPhone()
        {
            return AnalyticsInfo.VersionInfo.DeviceFamily == "Windows.Mobile";
        }

        /// <summary>
        /// Deletes the cookies that the app's shared cookie store holds for the address: all of them, or only the
        /// one named when a name is given.
        /// </summary>
        public static void DeleteSharedCookies(Uri uri, string cookieName)
        {
            var cookieManager = new HttpBaseProtocolFilter().CookieManager;
            foreach (var cookie in cookieManager.GetCookies(uri))
            {
                if (cookieName == null || cookie.Name == cookieName)
                {
                    cookieManager.DeleteCookie(cookie);
                }
            }
        }

        internal static class UIHelper
        {
            /// <summary>
            /// Creates the control and shows it in a dialog on a phone, otherwise in a popup over the window; runs
            /// afterShown once it is shown, and completes when the dialog is hidden or the popup closes. A full
            /// screen control is sized to the window.
            /// </summary>
            public static async Task ShowUIAsync(Func<Control> createControl, Action afterShown, bool fullScreen)
            {
                var control = createControl();
                if (fullScreen)
                {
                    control.Width = Window.Current.Bounds.Width;
                    control.Height = Window.Current.Bounds.Height;
                }

                if (IsWindowsPhone())
                {
                    var dialog = new ContentDialog { Content = control };
                    var hidden = dialog.ShowAsync();
                    afterShown?.Invoke();
                    await hidden;
                }
                else
                {
                    var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var popup = new Popup { Child = control };
                    popup.Closed += (sender, e) => closed.TrySetResult(true);
                    popup.IsOpen = true;
                    afterShown?.Invoke();
                    await closed.Task;
                }
            }
        }
    }
}
