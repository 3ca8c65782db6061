using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace WelteTia
{
    /// <summary>
    /// Browser-based sign-in via a one-shot loopback HTTP listener (RFC 8252): the callback page reads the
    /// issuer's raw response from the URL fragment (or query) and posts it back, and this session hands it
    /// back as JSON.
    /// </summary>
    public sealed class BrowserAuthSession
    {
        // Fixed port so the redirect URL can be registered once; an ephemeral port is used when it is taken.
        public const int PreferredPort = 47831;
        /// <summary>
        /// GET on this path serves the callback page; a POST to this path plus "/complete" delivers
        /// the result.
        /// </summary>
        private const string CallbackPath = "/auth-callback";
        /// <summary>
        /// One budget for the whole session, not per request, so repeated page loads never extend
        /// the 5 minutes.
        /// </summary>
        private static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(5);

        private readonly HttpListener _listener;
        private readonly object _gate = new object();
        private readonly string _productName;
        /// <summary>
        /// Null while waiting; set once, under _gate, by Finish.
        /// </summary>
        private string? _result;

        public string RedirectUrl { get; }

        private BrowserAuthSession(HttpListener listener, int port, string productName)
        {
            _listener = listener;
            _productName = productName;
            RedirectUrl = $"http://localhost:{port}{CallbackPath}";
        }

        public static BrowserAuthSession Start(string productName)
        {
            // Try the fixed port first; if it cannot be bound, probe for a free port and bind
            // that, or throw if that fails as well.
            var listener = TryBind(PreferredPort);
            var port = PreferredPort;
            if (listener == null)
            {
                port = FreeEphemeralPort();
                listener = TryBind(port) ?? throw new InvalidOperationException("Could not open a loopback port for the sign-in callback.");
            }

            var session = new BrowserAuthSession(listener, port, productName);
            // Not awaited: the accept loop runs in the background and its outcome is only seen
            // through Poll.
            session.RunAsync();
            return session;
        }

        /// <summary>The captured result as JSON (<c>{"raw":…}</c> or <c>{"error":…}</c>), or "" while still waiting.</summary>
        public string Poll()
        {
            // "" means still waiting; any non-empty value is final.
            lock (_gate) { return _result ?? string.Empty; }
        }

        /// <summary>
        /// After a result exists this does nothing, because the first Finish wins.
        /// </summary>
        public void Cancel(string reason) => Finish(ErrorJson(reason));

        public static void OpenInBrowser(string url) => ShellOpen.OpenUrl(url);

        // ── Listener ──────────────────────────────────────────────────

        private static HttpListener? TryBind(int port)
        {
            var listener = new HttpListener();
            // The "localhost" host must match RedirectUrl so the browser's request hits this
            // prefix.
            listener.Prefixes.Add($"http://localhost:{port}/");
            try
            {
                listener.Start();
                return listener;
            }
            catch (HttpListenerException)
            {
                return null; // port in use — the caller falls back to an ephemeral one
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
        }

        private static int FreeEphemeralPort()
        {
            // Port 0 makes the OS pick a free loopback port. The probe is stopped so HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
            finally { probe.Stop(); }
        }

        private async Task RunAsync()
        {
            // `HttpListener.GetContextAsync()` exposes no cancellation, so when the overall timeout wins
            // the race the abandoned `next` is left to fault once the listener is stopped.
            var timeout = Task.Delay(SessionTimeout);
            while (true)
            {
                var next = _listener.GetContextAsync();
                var winner = await Task.WhenAny(next, timeout).ConfigureAwait(false);
                if (winner == timeout)
                {
                    Finish(ErrorJson("Sign-in timed out. Return to the app and try again."));
                    return;
                }

                HttpListenerContext ctx;
                // Faults once StopListener has run after an error or cancel Finish; the loop then
                // simply exits.
                try { ctx = await next.ConfigureAwait(false); }
                catch { return; /* listener stopped */ }

                // Any failure while serving a request ends the whole session with an error JSON.
                // Finish then also stops the listener.
                try { Handle(ctx); }
                catch (Exception ex)
                {
                    Finish(ErrorJson("Sign-in callback failed: " + ex.Message));
                    try { ctx.Response.Abort(); } catch { }
                }

                bool done;
                // GET page loads and 404s keep the loop going; only a stored result ends it.
                lock (_gate) { done = _result != null; }
                if (done) break;
            }

            // The short delay lets the 204 reply reach the page's fetch before the listener
            // closes.
            await Task.Delay(500).ConfigureAwait(false);
            StopListener();
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            // no-store keeps the browser from caching the page or the reply.
            res.Headers["Cache-Control"] = "no-store";
            // A missing Url becomes "/", which falls through to 404.
            var path = req.Url?.AbsolutePath ?? "/";

            if (req.HttpMethod == "GET" && path == CallbackPath)
            {
                WriteHtml(res, CallbackPage());
                return;
            }

            if (req.HttpMethod == "POST" && path == CallbackPath + "/complete")
            {
                string body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                // The body is stored verbatim as a JSON string. With no fragment or query the
                // result is {"raw":""}.
                Finish("{\"raw\":" + JsonString(body) + "}");
                // 204 has no body; the page only checks that fetch resolved.
                res.StatusCode = 204;
                res.Close();
                return;
            }

            res.StatusCode = 404;
            res.Close();
        }

        private void Finish(string resultJson)
        {
            lock (_gate)
            {
                if (_result != null) return; // first finish wins
                _result = resultJson;
            }

            // Stop the listener right away on errors and cancellation.
            // On success, RunAsync stops it after a short delay.
            if (resultJson.Contains("\"error\""))
            {
                StopListener();
            }
        }

        private void StopListener()
        {
            try { _listener.Stop(); } catch { }
            try { _listener.Close(); } catch { }
        }

        private static string ErrorJson(string message) => "{\"error\":" + JsonString(message) + "}";

        private static string JsonString(string value)
        {
            // The capacity covers the two quotes; escapes may grow the builder beyond it.
            var sb = new StringBuilder(value.Length + 2).Append('"');
            foreach (var c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        private static void WriteHtml(HttpListenerResponse res, string html)
        {
            var bytes = Encoding.UTF8.GetBytes(html);
            res.ContentType = "text/html; charset=utf-8";
            // Length is the UTF-8 byte count, not the char count; "…" alone takes 3 bytes.
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        /// <summary>
        /// Host-controlled page: reads the issuer's fragment (or query) response, forwards it to
        /// this session, then rewrites the address bar to the bare callback path.
        /// </summary>
        private string CallbackPage()
        {
            // The product name is HTML-encoded because it goes into the title. The script reads it
            // back as document.title, which the browser has decoded, so the headings show the name
            // as given. Braces in the template are doubled for the interpolated string.
            var brand = System.Net.WebUtility.HtmlEncode(_productName);
            return $@"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><title>{brand}</title>
<style>
  body {{ font-family: Segoe UI, sans-serif; background: #f6f6f8; color: #1e1e2e; display: flex;
         align-items: center; justify-content: center; height: 100vh; margin: 0; text-align: center; }}
  .card {{ background: #fff; border-radius: 12px; padding: 32px 40px; box-shadow: 0 4px 24px rgba(0,0,0,.08); max-width: 420px; }}
  h2 {{ margin: 0 0 8px; font-weight: 600; }}
  p {{ margin: 0; color: #555; }}
</style></head>
<body><div class=""card""><h2 id=""h"">Finishing sign-in…</h2><p id=""p"">One moment.</p></div>
<script>
  const raw = location.hash.slice(1) || location.search.slice(1);
  fetch('{CallbackPath}/complete', {{ method: 'POST', body: raw, credentials: 'omit' }})
    .then(() => {{ document.getElementById('h').textContent = 'You are signed in to ' + document.title + '.'; document.getElementById('p').textContent = 'You can close this tab and return to the app.'; }})
    .catch(() => {{ document.getElementById('h').textContent = 'Could not reach ' + document.title + '.'; document.getElementById('p').textContent = 'Return to the app and try signing in again.'; }});
  try {{ history.replaceState(null, '', location.pathname); }} catch (_) {{}}
</script></body></html>";
        }
    }
}
