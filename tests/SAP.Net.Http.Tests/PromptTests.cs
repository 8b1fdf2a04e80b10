/*
 * These tests drive the Basic-auth prompt that HttpClient shows when EnableBasicAuthUI is set. A
 * handler on Screen.Shown plays the user: it takes each announced popup or dialog, types into its
 * boxes and presses a button, while the request is awaited. The DEVICE_FAMILY variable set to
 * Windows.Mobile selects the phone dialog instead of the tablet popup. Screen.Shown and that
 * variable are process-wide, so the tests share the "UI" collection, which xUnit does not run in
 * parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.Web.Http;
using Xunit;

namespace SAP.Net.Http.Tests
{
    [Collection("UI")]
    public class PromptTests
    {
        /// <summary>Runs the request while the person at the screen answers each prompt that shows.</summary>
        private static async Task<T> WithPerson<T>(Action<object> answer, Func<Task<T>> request)
        {
            // The answer runs on the thread pool, so the code that opened the prompt regains
            // control before anything is typed or pressed.
            EventHandler shown = (sender, e) => Task.Run(() => answer(sender));
            Screen.Shown += shown;
            try
            {
                return await request();
            }
            finally
            {
                // Unsubscribing in finally keeps this handler from answering prompts raised by
                // later tests.
                Screen.Shown -= shown;
            }
        }

        private static void Type(object control, string userName, string password)
        {
            var elements = Screen.Walk(control).ToList();
            // Single throws unless the prompt holds exactly one TextBox and one PasswordBox.
            elements.OfType<TextBox>().Single().Text = userName;
            elements.OfType<PasswordBox>().Single().Password = password;
        }

        private static void Press(object control, string button)
        {
            // Buttons are found by their string Content, such as "OK" or "Cancel".
            Screen.Walk(control).OfType<Button>().Single(b => (string)b.Content == button).Press();
        }

        [Fact]
        public async Task Tablet_WrongCredentialsPromptAgainAndRightOnesAreResentAndKept()
        {
            using var client = new HttpClient { EnableBasicAuthUI = true };
            var prompts = new List<BasicAuthControlViewModel>();
            var body = await WithPerson(popup =>
            {
                var control = (BasicAuthControlTablet)((Popup)popup).Child;
                prompts.Add(control.ViewModel);
                // The first prompt gets the wrong password, so the client prompts again, and the
                // second gets the right one.
                Type(control, "user", prompts.Count == 1 ? "wrong" : "secret");
                Press(control, "OK");
            }, () => client.GetStringAsync(StandIn.At("/basic")));

            Assert.Equal("Welcome, user", body);
            Assert.Equal(2, prompts.Count);
            Assert.Equal("127.0.0.1", prompts[1].Host);
            Assert.Equal("stand-in", prompts[1].Realm);
            Assert.Equal("secret", client.PasswordCredential.Password);
            // The accepted credential is kept, so this request passes without a third prompt.
            Assert.Equal("Welcome, user", await client.GetStringAsync(StandIn.At("/basic")));
            Assert.Equal(2, prompts.Count);
        }

        [Fact]
        public async Task Phone_ThePromptIsADialogWhoseButtonsRunTheControlsCommand()
        {
            Environment.SetEnvironmentVariable("DEVICE_FAMILY", "Windows.Mobile");
            try
            {
                using var client = new HttpClient { EnableBasicAuthUI = true };
                ContentDialog dialog = null;
                var body = await WithPerson(shown =>
                {
                    dialog = (ContentDialog)shown;
                    Type(dialog.Content, "user", "secret");
                    // Pressing the primary button runs PrimaryButtonCommand with its parameter
                    // before the dialog closes.
                    dialog.PressPrimaryButton();
                }, () => client.GetStringAsync(StandIn.At("/basic")));

                Assert.Equal("Welcome, user", body);
                Assert.IsType<BasicAuthControlPhone>(dialog.Content);
                Assert.Equal("sign in", dialog.PrimaryButtonText);
                Assert.Equal("cancel", dialog.SecondaryButtonText);
                Assert.Equal("OK", dialog.PrimaryButtonCommandParameter);
                Assert.Equal("CANCEL", dialog.SecondaryButtonCommandParameter);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICE_FAMILY", null);
            }
        }

        [Fact]
        public async Task Cancel_EndsInOperationCanceled()
        {
            using var client = new HttpClient { EnableBasicAuthUI = true };
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                WithPerson(popup => Press(((Popup)popup).Child, "Cancel"), () => client.GetAsync(StandIn.At("/basic"))));
        }

        [Fact]
        public async Task CancelledToken_StopsTheResendAfterThePrompt()
        {
            using var client = new HttpClient { EnableBasicAuthUI = true };
            using var cancellation = new CancellationTokenSource();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => WithPerson(popup =>
            {
                // The token is cancelled before the right credentials are entered, so the request
                // must still end in cancellation rather than be resent.
                cancellation.Cancel();
                Type(((Popup)popup).Child, "user", "secret");
                Press(((Popup)popup).Child, "OK");
            }, () => client.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, StandIn.At("/basic")), HttpCompletionOption.ResponseContentRead, cancellation.Token)));
        }
    }
}
