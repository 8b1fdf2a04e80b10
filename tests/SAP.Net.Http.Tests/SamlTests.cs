using System;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.Web.Http.Filters;
using Xunit;

namespace SAP.Net.Http.Tests
{
    [Collection("UI")]
    public class SamlTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test.
        /// </summary>
        public SamlTests()
        {
            // Each test signs in afresh: no session cookie is left in the shared store.
            Utilities.DeleteSharedCookies(StandIn.At("/"), null);
        }

        /// <summary>
        /// Passing null for finishEndpoint leaves the endpoint unset, so only the parameter can end
        /// sign-in. The defaults give the endpoint /saml/finish and no parameter.
        /// </summary>
        private static HttpClient Client(string finishEndpoint = "/saml/finish", string finishParameter = null, bool noAuthLauncher = false)
        {
            var client = new HttpClient();
            client.SamlAuthenticationProperties.SamlFinishEndpoint = finishEndpoint == null ? null : StandIn.At(finishEndpoint);
            client.SamlAuthenticationProperties.SamlFinishEndpointParameter = finishParameter;
            client.SamlAuthenticationProperties.NoAuthLauncher = noAuthLauncher;
            return client;
        }

        /// <summary>Runs the request while the person at the screen watches (and may act on) what shows.</summary>
        private static async Task<T> Watching<T>(Action<FrameworkElement> onShown, Func<Task<T>> request)
        {
            EventHandler shown = (sender, e) => onShown((FrameworkElement)sender);
            Screen.Shown += shown;
            try
            {
                return await request();
            }
            finally
            {
                // Unsubscribing in finally keeps a failed or cancelled request from leaving the
                // handler on the static event for later tests.
                Screen.Shown -= shown;
            }
        }

        /// <summary>Once the WebView has completed its first navigation, the person acts.</summary>
        private static Action<FrameworkElement> AfterFirstNavigation(Action<FrameworkElement, SamlAuthControl> act)
        {
            return shown =>
            {
                // A Popup carries the control as Child and a ContentDialog as Content; any other
                // element fails the cast.
                var control = (SamlAuthControl)((shown as Popup)?.Child ?? ((ContentDialog)shown).Content);
                var acted = false;
                control.webBrowser.NavigationCompleted += (sender, args) =>
                {
                    // The flag limits act to the first completed navigation, so later pages in the
                    // same window are ignored.
                    if (!acted) act(shown, control);
                    acted = true;
                };
            };
        }

        /// <summary>Presses back once the first navigation has completed; the request must end cancelled.</summary>
        private static async Task<bool> PopupOpenWhenBackPressedAsync(HttpClient client)
        {
            var popupOpenWhenBackPressed = false;
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Watching(AfterFirstNavigation((shown, control) =>
            {
                // This is read before pressing back. True means the first page did not end
                // sign-in.
                popupOpenWhenBackPressed = ((Popup)shown).IsOpen;
                control.SamlAuthControlBackButton.Press();
            }), () => client.GetAsync(StandIn.At("/saml/protected"))));

            return popupOpenWhenBackPressed;
        }

        [Fact]
        public async Task Tablet_SignInThroughTheWebViewThenTheRequestIsAnswered()
        {
            using var client = Client();
            Popup popup = null;
            // The handler keeps the shown popup so its state can be read after the request
            // returns.
            var body = await Watching(shown => popup = (Popup)shown, () => client.GetStringAsync(StandIn.At("/saml/protected")));

            Assert.Equal("protected content", body);
            var control = (SamlAuthControl)popup.Child;
            // Closed, not cancelled and finished on the endpoint: the normal end of a sign-in.
            Assert.False(popup.IsOpen);
            Assert.False(control.IsCanceled);
            Assert.Equal(StandIn.At("/saml/finish"), control.TargetUri);
        }

        [Theory]
        [InlineData("/saml/form")]
        [InlineData("/saml/redirect")]
        public async Task Detection_TheFormAloneAndTheRedirectBindingAreChallenges(string page)
        {
            using var client = Client();
            var shows = 0;
            // Each page must show the window exactly once and still end with the protected
            // content.
            Assert.Equal("protected content", await Watching(shown => shows++, () => client.GetStringAsync(StandIn.At(page))));
            Assert.Equal(1, shows);
        }

        [Fact]
        public async Task Detection_NeitherOrSwitchedOffLeavesTheAnswerUntouched()
        {
            using var client = Client();
            // With handling off, the SAML page itself comes back as the body.
            client.ShouldHandleSamlRequests = false;
            var shows = 0;
            var page = await Watching(shown => shows++, () => client.GetStringAsync(StandIn.At("/saml/protected")));
            Assert.Contains("name=\"SAMLRequest\"", page);

            client.ShouldHandleSamlRequests = true;
            // The shows counter covers both requests, so zero means neither the SAML page nor the
            // plain page opened a window.
            Assert.Equal("Hello from the stand-in server.", await Watching(shown => shows++, () => client.GetStringAsync(StandIn.At("/plain"))));
            Assert.Equal(0, shows);
        }

        [Theory]
        [InlineData("/saml/redirect?done=1")]
        [InlineData("/saml/redirect?from=0&done=1")]
        public async Task FinishParameter_FinishesOnTheFirstAddressThatCarriesIt(string page)
        {
            // With the endpoint null and the parameter done, the requested page's own query
            // carries done, either first or after another parameter.
            using var client = Client(finishEndpoint: null, finishParameter: "done");
            Popup popup = null;
            // A finish address that is never recognised leaves the window open: fail instead of waiting on.
            var body = await Watching(shown => popup = (Popup)shown, () => client.GetStringAsync(StandIn.At(page)).WaitAsync(TimeSpan.FromSeconds(30)));

            Assert.Equal("protected content", body);
            // TargetUri equals the requested page, so the window finished on the first address
            // that carried the parameter.
            Assert.Equal(StandIn.At(page), ((SamlAuthControl)popup.Child).TargetUri);
        }

        [Fact]
        public async Task FinishParameter_BeatsTheEndpoint_AndBackCancelsAndDeletesTheFinishCookies()
        {
            using var client = Client(finishParameter: "never");
            // The window is still open after the first page even though the endpoint is set,
            // because with a parameter given the client looks for never instead.
            Assert.True(await PopupOpenWhenBackPressedAsync(client));
            // After back, no cookie is left for the finish address.
            Assert.Empty(new HttpBaseProtocolFilter().CookieManager.GetCookies(StandIn.At("/saml/finish")));
        }

        [Fact]
        public async Task NoAuthLauncher_TheFirstCompletedPageIsNotChecked()
        {
            using var client = Client(noAuthLauncher: true);
            // With the default endpoint and no parameter, the window must still be open after the
            // first completed page.
            Assert.True(await PopupOpenWhenBackPressedAsync(client));
        }

        [Fact]
        public async Task Phone_ADialogInPhoneModeHidesOnFinishAndItsSecondaryButtonCancels()
        {
            Environment.SetEnvironmentVariable("DEVICE_FAMILY", "Windows.Mobile");
            try
            {
                using var client = Client();
                ContentDialog dialog = null;
                var body = await Watching(shown => dialog = (ContentDialog)shown, () => client.GetStringAsync(StandIn.At("/saml/protected")));
                Assert.Equal("protected content", body);
                Assert.Equal("Cancel", dialog.SecondaryButtonText);
                Assert.False(((SamlAuthControl)dialog.Content).IsCanceled);

                // The cookies are cleared again so that the second client meets a fresh challenge
                // rather than riding on the first sign-in.
                Utilities.DeleteSharedCookies(StandIn.At("/"), null);
                using var waiting = Client(finishParameter: "never");
                // With the parameter never, the dialog stays up, so pressing the secondary button
                // is what ends the request as cancelled.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Watching(
                    AfterFirstNavigation((shown, control) => ((ContentDialog)shown).PressSecondaryButton()),
                    () => waiting.GetAsync(StandIn.At("/saml/protected"))));
            }
            finally
            {
                // The variable is reset so that later tests in the collection get the default
                // Popup again.
                Environment.SetEnvironmentVariable("DEVICE_FAMILY", null);
            }
        }
    }
}
