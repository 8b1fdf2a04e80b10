// Stand-in for the backend and the sign-in service (identity provider) that the library's example and tests talk to, on 127.0.0.1 only.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Server
{
    public sealed class StandInServer : IDisposable
    {
        private const string SessionCookie = "SAMLSESSION";

        private readonly int requestedPort;
        private readonly string user;
        private readonly string password;
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private readonly ConcurrentDictionary<string, bool> csrfTokens = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> signInRequests = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> signInResponses = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> sessions = new ConcurrentDictionary<string, bool>();
        private TcpListener listener;

        public StandInServer(int port = 0, string user = "user", string password = "secret")
        {
            requestedPort = port;
            this.user = user;
            this.password = password;
        }

        /// <summary>The actual port once started (0 before).</summary>
        public int Port { get; private set; }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, requestedPort);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            stopping.Cancel();
            listener?.Stop();
        }

        private async Task AcceptLoop()
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stopping.Token); }
                catch { return; }
                _ = Task.Run(() => HandleConnection(client));
            }
        }

        private async Task HandleConnection(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    Request request = await ReadRequest(stream);
                    if (request == null) return;
                    Reply reply = await Route(request);
                    byte[] bytes = reply.Raw ?? Serialize(reply, request.Method == "HEAD");
                    await stream.WriteAsync(bytes, stopping.Token);
                    await stream.FlushAsync();
                    client.Client.Shutdown(SocketShutdown.Send);
                }
                catch (Exception)
                {
                    // Client went away or the server is stopping: nothing to answer.
                }
            }
        }

        // ---- HTTP plumbing -------------------------------------------------

        private sealed class Request
        {
            public string Method;
            public string Target;   // path + query exactly as received
            public string Path;
            public string Query;    // without '?', "" when none
            public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
            public string Body;

            public string Header(string name)
            {
                foreach (var h in Headers)
                    if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)) return h.Value;
                return null;
            }
        }

        private sealed class Reply
        {
            public int Code;
            public string ContentType = "text/plain";
            public byte[] Body = Array.Empty<byte>();
            public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
            public byte[] Raw;      // when set, written as-is instead of a normal response

            public Reply With(string name, string value)
            {
                Headers.Add(new KeyValuePair<string, string>(name, value));
                return this;
            }
        }

        private async Task<Request> ReadRequest(NetworkStream stream)
        {
            var data = new MemoryStream();
            var chunk = new byte[8192];
            int headerEnd;
            while ((headerEnd = data.GetBuffer().AsSpan(0, (int)data.Length).IndexOf("\r\n\r\n"u8)) < 0)
            {
                int n = await stream.ReadAsync(chunk, stopping.Token);
                if (n == 0 || data.Length > 1 << 20) return null;
                data.Write(chunk, 0, n);
            }

            string[] lines = Encoding.Latin1.GetString(data.GetBuffer(), 0, headerEnd).Split("\r\n");
            string[] first = lines[0].Split(' ');
            if (first.Length < 2) return null;
            var request = new Request { Method = first[0].ToUpperInvariant(), Target = first[1] };
            int q = request.Target.IndexOf('?');
            request.Path = q < 0 ? request.Target : request.Target.Substring(0, q);
            request.Query = q < 0 ? "" : request.Target.Substring(q + 1);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                    request.Headers.Add(new KeyValuePair<string, string>(
                        lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim()));
            }

            int.TryParse(request.Header("Content-Length"), out int length);
            int bodyStart = headerEnd + 4;
            while (data.Length < bodyStart + length)
            {
                int n = await stream.ReadAsync(chunk, stopping.Token);
                if (n == 0) break;
                data.Write(chunk, 0, n);
            }
            int available = Math.Min(length, (int)data.Length - bodyStart);
            request.Body = Encoding.UTF8.GetString(data.GetBuffer(), bodyStart, Math.Max(available, 0));
            return request;
        }

        private static byte[] Serialize(Reply reply, bool headOnly)
        {
            var head = new StringBuilder();
            head.Append($"HTTP/1.1 {reply.Code} {Reason(reply.Code)}\r\n");
            head.Append($"Content-Type: {reply.ContentType}\r\n");
            head.Append($"Content-Length: {reply.Body.Length}\r\n");
            head.Append("Connection: close\r\n");
            foreach (var h in reply.Headers) head.Append($"{h.Key}: {h.Value}\r\n");
            head.Append("\r\n");
            byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
            if (headOnly) return headBytes;
            var all = new byte[headBytes.Length + reply.Body.Length];
            headBytes.CopyTo(all, 0);
            reply.Body.CopyTo(all, headBytes.Length);
            return all;
        }

        private static string Reason(int code) => code switch
        {
            200 => "OK",
            302 => "Found",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            _ => Enum.IsDefined(typeof(HttpStatusCode), code) ? ((HttpStatusCode)code).ToString() : "Status",
        };

        private static Reply Text(int code, string body, string contentType = "text/plain") =>
            new Reply { Code = code, ContentType = contentType, Body = Encoding.UTF8.GetBytes(body) };

        private static Reply Redirect(string location) => Text(302, "").With("Location", location);

        private static Reply NotFound() => Text(404, "not found");

        private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        // Number after a path prefix, e.g. "/delay/250" -> 250; -1 when unparseable.
        private static int Number(string path, string prefix) =>
            path.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(path.AsSpan(prefix.Length), System.Globalization.NumberStyles.None, null, out int n) ? n : -1;

        // ---- Endpoints -----------------------------------------------------

        private async Task<Reply> Route(Request r)
        {
            string path = r.Path;
            if (path == "/plain") return Text(200, "Hello from the stand-in server.");
            if (path == "/echo") return Echo(r);
            if (path == "/basic") return Basic(r);
            if (path == "/xcsrf") return Csrf(r);
            if (path == "/xcsrf/expire")
            {
                csrfTokens.Clear();
                return Text(200, "tokens dropped");
            }
            if (path == "/raw10") return new Reply { Raw = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\nraw answer") };

            int n;
            if ((n = Number(path, "/status/")) >= 100 && n <= 999) return Text(n, n.ToString());
            if ((n = Number(path, "/redirect/")) >= 0)
                return n > 0 ? Redirect($"/redirect/{n - 1}?from={n}") : Text(200, "arrived at " + r.Target);
            if ((n = Number(path, "/absolute-redirect/")) >= 0)
                return n > 0 ? Redirect($"http://{Host(r)}/absolute-redirect/{n - 1}") : Text(200, "arrived at " + r.Target);
            if ((n = Number(path, "/delay/")) >= 0)
            {
                await Task.Delay(n, stopping.Token);
                return Text(200, "late");
            }
            if ((n = Number(path, "/bytes/")) >= 0)
            {
                var body = new byte[n];
                for (int i = 0; i < n; i++) body[i] = (byte)(i % 256);
                return new Reply { Code = 200, ContentType = "application/octet-stream", Body = body };
            }

            switch (path)
            {
                case "/saml/protected": return HasSession(r) ? Text(200, "protected content") : SignInForm(r).With("com.sap.cloud.security.login", "login-request");
                case "/saml/form": return HasSession(r) ? Text(200, "protected content") : SignInForm(r);
                case "/saml/redirect": return HasSession(r) ? Text(200, "protected content") : SignInRedirect(r);
                case "/saml/finish": return HasSession(r) ? Text(200, "<html><body>signed in</body></html>", "text/html") : SignInRedirect(r);
                case "/idp/sso": return IdentityProvider(r);
                case "/saml/acs": return AssertionConsumer(r);
                default: return NotFound();
            }
        }

        private static Reply Echo(Request r)
        {
            var text = new StringBuilder($"{r.Method} {r.Target}\n");
            foreach (var h in r.Headers) text.Append($"{h.Key}: {h.Value}\n");
            text.Append('\n').Append(r.Body);
            return Text(200, text.ToString());
        }

        private Reply Basic(Request r)
        {
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
            if (r.Header("Authorization") == expected) return Text(200, $"Welcome, {user}");
            return Text(401, "unauthorized").With("WWW-Authenticate", "Basic realm=\"stand-in\"");
        }

        private Reply Csrf(Request r)
        {
            string token = r.Header("X-CSRF-Token");
            if (r.Method == "GET" || r.Method == "HEAD")
            {
                if (!string.Equals(token, "Fetch", StringComparison.OrdinalIgnoreCase)) return Text(200, "resource");
                string fresh = NewId();
                csrfTokens[fresh] = true;
                return Text(200, "resource").With("X-CSRF-Token", fresh);
            }
            if (token != null && csrfTokens.ContainsKey(token)) return Text(200, "accepted: " + r.Body);
            return Text(403, "CSRF token validation failed").With("X-CSRF-Token", "Required");
        }

        // ---- SAML service provider and sign-in service ---------------------

        private string Host(Request r) => r.Header("Host") ?? $"127.0.0.1:{Port}";

        private bool HasSession(Request r)
        {
            foreach (string part in (r.Header("Cookie") ?? "").Split(';'))
            {
                string[] pair = part.Trim().Split('=', 2);
                if (pair.Length == 2 && pair[0] == SessionCookie && sessions.ContainsKey(pair[1])) return true;
            }
            return false;
        }

        private string NewSignInRequest()
        {
            string id = NewId();
            signInRequests[id] = true;
            return id;
        }

        private Reply SignInForm(Request r)
        {
            string html =
                "<html><head><title>Sign in</title></head><body>" +
                $"<form method=\"post\" action=\"http://{Host(r)}/idp/sso\">" +
                $"<input type=\"hidden\" name=\"SAMLRequest\" value=\"{NewSignInRequest()}\"/>" +
                $"<input type=\"hidden\" name=\"RelayState\" value=\"{WebUtility.HtmlEncode(r.Target)}\"/>" +
                "<input type=\"submit\" value=\"Continue\"/></form></body></html>";
            return Text(200, html, "text/html; charset=utf-8");
        }

        private Reply SignInRedirect(Request r) =>
            Redirect($"http://{Host(r)}/idp/sso?SAMLRequest={NewSignInRequest()}&RelayState={Uri.EscapeDataString(r.Target)}");

        // Query parameters, plus form fields for a form-urlencoded POST body.
        private static NameValueCollection Parameters(Request r)
        {
            NameValueCollection values = HttpUtility.ParseQueryString(r.Query);
            if (r.Method == "POST" && (r.Header("Content-Type") ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                values.Add(HttpUtility.ParseQueryString(r.Body));
            return values;
        }

        private Reply IdentityProvider(Request r)
        {
            NameValueCollection p = Parameters(r);
            string requestId = p["SAMLRequest"];
            if (requestId == null || !signInRequests.ContainsKey(requestId)) return Text(400, "unknown sign-in request");
            string token = NewId();
            signInResponses[token] = true;
            string relay = Uri.EscapeDataString(p["RelayState"] ?? "");
            return Redirect($"http://{Host(r)}/saml/acs?SAMLResponse={token}&RelayState={relay}");
        }

        private Reply AssertionConsumer(Request r)
        {
            NameValueCollection p = Parameters(r);
            string token = p["SAMLResponse"];
            if (token == null || !signInResponses.TryRemove(token, out _)) return Text(403, "invalid sign-in response");
            string session = NewId();
            sessions[session] = true;
            string relay = p["RelayState"];
            return Redirect(string.IsNullOrEmpty(relay) ? "/saml/finish" : relay)
                .With("Set-Cookie", $"{SessionCookie}={session}; Path=/");
        }
    }
}
