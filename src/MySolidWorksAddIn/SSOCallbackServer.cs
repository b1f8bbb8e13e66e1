using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MySolidWorksAddIn
{
    /// <summary>
    /// Local listener that receives the OAuth redirect on /sso and passes the code to
    /// WaitForCodeAsync through a single TaskCompletionSource.
    /// </summary>
    public class SSOCallbackServer : IDisposable
    {
        private HttpListener _listener;
        private TaskCompletionSource<string> _codeReceived;
        private bool _disposed;

        public int Port { get; private set; }

        /// <summary>
        /// Starts listening on a port in the given range, trying each port until one is available.
        /// </summary>
        /// <param name="startPort">Port to start searching from.</param>
        /// <returns>The port that was successfully bound.</returns>
        public async Task<int> StartAsync(int startPort = 31234)
        {
            // A new completion source is created on each start, so WaitForCodeAsync must be called
            // after StartAsync.
            _codeReceived = new TaskCompletionSource<string>();

            // Tries up to 100 ports. With the default of 31234, that is 31234 through 31333.
            for (int port = startPort; port < startPort + 100; port++)
            {
                try
                {
                    // A fresh listener is used for each attempt, because one that failed to start
                    // is closed and not reused.
                    _listener = new HttpListener();
                    _listener.Prefixes.Add($"http://localhost:{port}/");
                    _listener.Start();
                    Port = port;
                    Logger.Info($"[SSOCallbackServer] Listening on port {port}");
                    // Not awaited. Failures reach callers only through _codeReceived.
                    _ = ListenForCallbackAsync();
                    return port;
                }
                catch (HttpListenerException)
                {
                    // Port is in use, try next one
                    _listener?.Close();
                    _listener = null;
                    Logger.Debug($"[SSOCallbackServer] Port {port} unavailable, trying next");
                }
            }

            throw new InvalidOperationException("Could not find an available port for SSO callback server.");
        }

        private async Task ListenForCallbackAsync()
        {
            try
            {
                while (_listener != null && _listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var request = context.Request;
                    var response = context.Response;

                    Logger.Info($"[SSOCallbackServer] Incoming {request.HttpMethod} {request.Url.AbsolutePath} (Host={request.UserHostName})");

                    // The trailing slash is trimmed so that "/sso" and "/sso/" both match, in any
                    // case.
                    if (request.Url.AbsolutePath.TrimEnd('/').Equals("/sso", StringComparison.OrdinalIgnoreCase))
                    {
                        var code = request.QueryString["code"];
                        var error = request.QueryString["error"];

                        // The error is checked before the code, so a callback carrying both counts
                        // as a failure.
                        if (!string.IsNullOrEmpty(error))
                        {
                            Logger.Error($"[SSOCallbackServer] OAuth error received: {error}");
                            await SendHtml(response, "<h2>Sign-in Failed</h2><p>Authentication was denied or an error occurred. Please try again.</p>");
                            _codeReceived.TrySetException(new Exception($"SSO authentication failed: {error}"));
                            // Returning ends the loop after the first definite result. The
                            // listener stays open until Stop.
                            return;
                        }
                        else if (!string.IsNullOrEmpty(code))
                        {
                            Logger.Info("[SSOCallbackServer] Authorization code received");
                            await SendHtml(response, "<h2>Sign-in Complete</h2><p>You can close this window and return to SolidWorks.</p>");
                            _codeReceived.TrySetResult(code);
                            return;
                        }
                        else
                        {
                            await SendHtml(response, "<h2>Sign-in Failed</h2><p>No authorization code received. Please try again.</p>");
                        }

                        continue; // Keep listening when the callback carried neither a code nor an error.
                    }

                    // Reject any other path. Continue listening for the real /sso callback instead of
                    // letting an unrelated request (e.g. a favicon fetch) consume this callback's slot.
                    Logger.Info($"[SSOCallbackServer] Unmatched path {request.Url.AbsolutePath} — returning 404");
                    response.StatusCode = 404;
                    response.Close();
                }
            }
            catch (ObjectDisposedException)
            {
                // Expected — listener was stopped while awaiting GetContextAsync.
            }
            catch (HttpListenerException)
            {
                // Expected — listener was stopped while awaiting GetContextAsync.
            }
            catch (Exception ex)
            {
                Logger.Error($"[SSOCallbackServer] Error in listener", ex);
                // Unexpected failures fault the pending wait so that callers do not hang. TrySet
                // is ignored if a result was already set.
                _codeReceived.TrySetException(ex);
            }
        }

        /// <summary>
        /// Sends a small HTML page back to the browser and closes the response stream.
        /// </summary>
        private static async Task SendHtml(HttpListenerResponse response, string bodyContent)
        {
            var html = $"<html><body style=\"font-family:sans-serif;text-align:center;padding-top:60px;\">{bodyContent}</body></html>";
            var buffer = Encoding.UTF8.GetBytes(html);
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            response.Close();
        }

        /// <summary>
        /// Waits for the authorization code to arrive. Cancellable via the provided token.
        /// </summary>
        public async Task<string> WaitForCodeAsync(CancellationToken ct)
        {
            // The registration is disposed after the await. Cancelling after a result arrives has
            // no effect, because TrySetCanceled is ignored.
            using (ct.Register(() => _codeReceived.TrySetCanceled()))
            {
                return await _codeReceived.Task;
            }
        }

        public void Stop()
        {
            try
            {
                // Stop may be called repeatedly. Only a listening instance is stopped and closed,
                // and the field is cleared either way.
                if (_listener != null && _listener.IsListening)
                {
                    _listener.Stop();
                    _listener.Close();
                    Logger.Info("[SSOCallbackServer] Server stopped");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[SSOCallbackServer] Error stopping server", ex);
            }
            _listener = null;
        }

        /// <summary>
        /// Stop runs at most once through Dispose.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                Stop();
                _disposed = true;
            }
        }
    }
}
