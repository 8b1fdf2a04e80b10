using System;
using System.Diagnostics.CodeAnalysis;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.System;
using Windows.UI.Xaml;
using Windows.ApplicationModel.Resources;
using Windows.Web.Http;
using Windows.Web.Http.Headers;
using Windows.ApplicationModel;

namespace SAP.Net.Http
{
    /// <summary>
    /// The control to show the SAML authentication page.
    /// </summary>
    public partial class SamlAuthControl : UserControl
    {
        /// <summary>
        /// Holds the dialog on phone or the Popup otherwise; dynamic so that the same Hide and
        /// IsOpen calls compile against either parent.
        /// </summary>
        private dynamic rootWindow;

        /// <summary>
        /// Counts completed navigations; starts at -1 so the first completion brings it to 0.
        /// </summary>
        private int checks = -1;

        #region Fields
        private bool authenticationFinished = false;

        /// <summary>
        /// The base URI of the service endpoint.
        /// </summary>
        protected Uri baseUri;

        /// <summary>
        /// The authentication properties to control which URIs to call to confirm the login.
        /// </summary>
        protected SamlAuthenticationProperties samlAuthenticationProperties;

        /// <summary>
        /// Boolean value checking if the page has to match the target endpoint.
        /// </summary>
        protected bool shouldCheck;
        #endregion Fields

        /// <summary>
        /// Gets or sets the target URI.
        /// </summary>
        /// <value>
        /// The target URI.
        /// </value>
        public Uri TargetUri { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the dialog has been cancelled.
        /// </summary>
        /// <value>
        /// <c>true</c> if the dialog has been cancelled; otherwise, <c>false</c>.
        /// </value>
        public bool IsCanceled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the redirect binding.
        /// </summary>
        /// <value>
        /// <c>true</c> if the redirect binding should be used; otherwise, <c>false</c>.
        /// </value>
        public bool IsRedirectBinding { get; set; }

        /// <summary>
        /// Starts the authentication flow.
        /// </summary>
        /// <param name="response">An HTTP response message.</param>
        /// <param name="samlAuthenticationProperties">Authentication properties information that specifies the samlFinishEndpoint to call. The response parameter (HttpResponse) is not used.</param>
        public void StartAuthFlow(HttpResponseMessage response, SamlAuthenticationProperties samlAuthenticationProperties)
        {
            if (response == null)
            {
                throw new ArgumentNullException("response", "The parameter cannot be null.");
            }

            if (samlAuthenticationProperties == null)
            {
                throw new ArgumentNullException("samlAuthenticationProperties", "The parameter cannot be null.");
            }

            this.samlAuthenticationProperties = samlAuthenticationProperties;
            
            baseUri = samlAuthenticationProperties.SamlFinishEndpoint ?? response.RequestMessage.RequestUri;

            TargetUri = baseUri;

            webBrowser.NavigateWithHttpRequestMessage(this.RecreateRequestMessage(response));
        }

        private void CheckIfFinished(WebViewNavigationCompletedEventArgs args)
        {
            checks++;

            // With NoAuthLauncher set, the first completed navigation is never tested against the
            // finish address.
            if (checks == 0 && samlAuthenticationProperties.NoAuthLauncher)
            {
                return;
            }

            // Once finished, later navigations must not change TargetUri or close the window
            // again.
            if (authenticationFinished)
            {
                return;
            }

            bool isFinishAddress = false;

            // A configured finish parameter takes precedence: an exact match on the finish
            // endpoint is only used when no parameter is set.
            if (samlAuthenticationProperties != null && samlAuthenticationProperties.SamlFinishEndpointParameter == null && samlAuthenticationProperties.SamlFinishEndpoint != null
              && args.Uri.AbsoluteUri == samlAuthenticationProperties.SamlFinishEndpoint.AbsoluteUri)
            {
                isFinishAddress = true;
            }
            else if (samlAuthenticationProperties.SamlFinishEndpointParameter != null && (args.Uri.AbsoluteUri.IndexOf("?" + samlAuthenticationProperties.SamlFinishEndpointParameter + "=") > -1
              || args.Uri.AbsoluteUri.IndexOf("&" + samlAuthenticationProperties.SamlFinishEndpointParameter + "=") > -1))
            {
                isFinishAddress = true;
            }


            if (isFinishAddress)
            {
                IsCanceled = false;
                // TargetUri becomes the address that actually finished the login, including its
                // query.
                TargetUri = args.Uri;
                authenticationFinished = true;
                webBrowser.Stop();
                if (rootWindow != null)
                {
                    // The phone dialog is closed with Hide, while the Popup is closed through
                    // IsOpen.
                    if (Utilities.IsWindowsPhone())
                    {
                        rootWindow.Hide();
                    }
                    else
                    {
                        rootWindow.IsOpen = false;
                    }
                }
            }
            else
            {
                // From now on, navigations back to the target host hide the progress bar at once.
                shouldCheck = true;

                progressBar.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            }

        }

        private void OnNavigating(WebViewNavigationStartingEventArgs args)
        {
            this.progressBar.Visibility = Windows.UI.Xaml.Visibility.Visible;

            if (shouldCheck)
            {
                // Compares hosts only, so any page on the target host counts regardless of path or
                // scheme.
                if (args.Uri.Host == TargetUri.Host)
                {
                    this.progressBar.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                }
            }
        }

        private HttpRequestMessage RecreateRequestMessage(HttpResponseMessage response)
        {
            var oldRequestHeaders = response.RequestMessage.Headers;
            var endpointUri = samlAuthenticationProperties.SamlFinishEndpoint;

            // The replayed request goes to the finish endpoint when one is set, keeping the
            // original HTTP method.
            var requestMessage = new HttpRequestMessage(new HttpMethod(response.RequestMessage.Method.Method), endpointUri ?? response.RequestMessage.RequestUri);

            foreach (var header in oldRequestHeaders)
            {
                try
                {
                    // Headers the platform will not accept are skipped one by one so that a single
                    // rejected header cannot stop the others from being copied.
                    requestMessage.Headers.TryAppendWithoutValidation(header.Key, header.Value);
                }
                catch (Exception)
                {
                    //Silently swallow Could not add header: 'User-Agent' constrained
                }
            }

            return requestMessage;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="SamlAuthControl"/> class.
        /// </summary>
        [SuppressMessage("Microsoft.MSInternal", "CA903:InternalNamespaceShouldNotContainPublicTypes", Justification = "This is the sanctioned public API surface.")]
        public SamlAuthControl()
        {
            this.InitializeComponent();
            this.IsRedirectBinding = false;
            // The control counts as cancelled until a finish address is reached, so closing it any
            // other way reports a cancellation.
            this.IsCanceled = true;
        }

        private void webBrowser_NavigationStarting(object sender, WebViewNavigationStartingEventArgs args)
        {
            this.OnNavigating(args);
        }

        private void webBrowser_NavigationCompleted(object sender, WebViewNavigationCompletedEventArgs args)
        {

            this.CheckIfFinished(args);

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            
            if (Utilities.IsWindowsPhone())
            {
                VisualStateManager.GoToState(this, "PhoneMode", false);
                // Parent is used as is on phone, and the secondary button setup below assumes it
                // is a dialog.
                rootWindow = Parent;
                if(rootWindow != null )
                {
                    rootWindow.IsSecondaryButtonEnabled = true;
                    rootWindow.SecondaryButtonText = ResourceLoader.GetForCurrentView("SAP.Net.Http/Resources").GetString("cancelButton");
                }

            }
            else 
            {
                // On other platforms rootWindow is null unless the parent is a Popup, so closing
                // is then left to the host.
                rootWindow = Parent as Popup;
            }
            
            webBrowser.Focus(FocusState.Programmatic);
        }

        private void AppBarButton_CancelClick(object sender, RoutedEventArgs e)
        {
            webBrowser.Stop();

            this.authenticationFinished = false;
            IsCanceled = true;
            // Cookies are cleared only for the finish endpoint, so a later attempt starts a fresh
            // login.
            DeleteSamlCookies();
            if (rootWindow != null)
            {
                // Closing uses IsOpen on both platforms here, unlike the Hide used after a
                // successful finish.
                rootWindow.IsOpen = false;
            }
        }

        private void DeleteSamlCookies()
        {
            if (samlAuthenticationProperties != null && samlAuthenticationProperties.SamlFinishEndpoint != null)
            {
                // Does nothing when no finish endpoint was configured.
                Utilities.DeleteSharedCookies(samlAuthenticationProperties.SamlFinishEndpoint, null);
            }
        }
    }
}
