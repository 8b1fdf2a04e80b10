// The example: sends one request through SAP.Net.Http.HttpClient and prints the status code and the body.
// dotnet run --project example -- [--method M] [--data TEXT] [--user U --password P] [--prompt] [--finish URL]
//                                 [--xcsrf] [--log] [--trace] URL
using System;
using System.Linq;
using System.Threading.Tasks;
using SAP.Net.Http;
using SAP.Supportability;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.Web.Http;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        string method = "GET", data = null, user = null, password = null, finish = null, url = null;
        bool prompt = false, xcsrf = false, log = false, trace = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--method": method = args[++i]; break;
                case "--data": data = args[++i]; break;
                case "--user": user = args[++i]; break;
                case "--password": password = args[++i]; break;
                case "--prompt": prompt = true; break;
                case "--finish": finish = args[++i]; break;
                case "--xcsrf": xcsrf = true; break;
                case "--log": log = true; break;
                case "--trace": trace = true; break;
                default: url = args[i]; break;
            }
        }
        if (url == null)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- [options] URL");
            return 2;
        }

        using var client = new SAP.Net.Http.HttpClient { EnableBasicAuthUI = prompt, ShouldHandleXcsrfToken = xcsrf };
        if (user != null) client.PasswordCredential = new PasswordCredential(user, password ?? "");
        if (finish != null) client.SamlAuthenticationProperties.SamlFinishEndpoint = new Uri(finish);
        client.LoggingControl.IsEnabled = log;
        client.TracingControl.IsEnabled = trace;
        Screen.Shown += (shown, e) => Task.Run(() => AnswerPrompt(shown));
        try
        {
            var response = await client.SendAsync(() => new HttpRequestMessage(new HttpMethod(method), new Uri(url))
            {
                Content = data == null ? null : new HttpStringContent(data)
            });
            Console.WriteLine((int)response.StatusCode + " " + response.StatusCode);
            Console.WriteLine(await response.Content.ReadAsStringAsync());
            return 0;
        }
        catch (SAP.Net.Http.HttpRequestException e)
        {
            Console.WriteLine(e.Message + " (HttpErrorStatus " + e.HttpErrorStatus + ")");
            return 1;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("Canceled.");
            return 1;
        }
        finally
        {
            if (trace) foreach (var record in EndToEndTrace.Records) Console.WriteLine("trace: " + record);
        }
    }

    /// <summary>The person at the screen: a sign-in prompt is answered from the console; a SAML page walks itself.</summary>
    private static void AnswerPrompt(object shown)
    {
        var dialog = shown as ContentDialog;
        var elements = Screen.Walk(dialog != null ? dialog.Content : ((Popup)shown).Child).ToList();
        var userName = elements.OfType<TextBox>().FirstOrDefault();
        if (userName == null) return;
        Console.Write("User name (empty cancels): ");
        userName.Text = Console.ReadLine() ?? "";
        Console.Write("Password: ");
        elements.OfType<PasswordBox>().First().Password = Console.ReadLine() ?? "";
        var ok = userName.Text.Length > 0;
        if (dialog != null)
        {
            if (ok) dialog.PressPrimaryButton(); else dialog.PressSecondaryButton();
        }
        else
        {
            elements.OfType<Button>().First(b => (string)b.Content == (ok ? "OK" : "Cancel")).Press();
        }
    }
}
