// Stand-in for the outside services the add-in calls, for runs and tests on this machine:
// Cognito's JSON API (InitiateAuth) and hosted sign-in (/oauth2/authorize, /oauth2/token), the
// web portal's /sso page and the document API (/files/..., /domainMetadata/...). It is none of
// them: it does their work for the users, files and SSO companies in data.json, on localhost only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public sealed class Server : IDisposable
    {
        public const int DefaultPort = 8765;

        private readonly string _dataFolder;
        private readonly JObject _data;
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();

        // token or code -> the user's email
        private readonly Dictionary<string, string> _accessTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, (string Email, string RedirectUri, string CodeChallenge)> _codes = new Dictionary<string, (string, string, string)>();
        private readonly Dictionary<string, string> _checkedOutBy = new Dictionary<string, string>();  // file id -> email

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            using (new Server(AppDomain.CurrentDomain.BaseDirectory, port))
            {
                Console.WriteLine($"ApiServer stand-in listening on http://localhost:{port}/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>Reads dataFolder/data.json and starts listening on http://localhost:port/.</summary>
        public Server(string dataFolder, int port)
        {
            _dataFolder = dataFolder;
            _data = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "data.json")));
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string method = request.HttpMethod;
            // The path as sent, still escaped: Mono's Request.Url unescapes it, so an escaped '/',
            // '?' or '#' in an id would split it.
            string path = request.RawUrl.Split('?')[0];
            try
            {
                lock (_lock)
                {
                    if (method == "POST" && path == "/")
                        InitiateAuth(context);
                    else if (method == "GET" && path == "/oauth2/authorize")
                        Authorize(context);
                    else if (method == "POST" && path == "/oauth2/token")
                        ExchangeCode(context);
                    else if (method == "GET" && path == "/sso")
                        PortalSso(context);
                    else if (method == "GET" && path.StartsWith("/domainMetadata/"))
                        DomainMetadata(context, Uri.UnescapeDataString(path.Substring("/domainMetadata/".Length)));
                    else if (path.StartsWith("/files/"))
                        Files(context, path.Split('/')); // "", "files", ...
                    else
                        Reply(context, 404, new { message = "Not found." });
                }
            }
            catch (Exception ex)
            {
                try { Reply(context, 500, new { message = ex.Message }); } catch (Exception) { /* the client has gone */ }
            }
            Console.WriteLine($"{method} {path} -> {context.Response.StatusCode}");
        }

        // ───── Cognito's JSON API ─────

        private void InitiateAuth(HttpListenerContext context)
        {
            if (context.Request.Headers["X-Amz-Target"] != "AWSCognitoIdentityProviderService.InitiateAuth")
            {
                Reply(context, 400, new { __type = "UnknownOperationException", message = "Unknown operation." });
                return;
            }

            var body = JObject.Parse(ReadBody(context.Request));
            var parameters = body["AuthParameters"];
            switch ((string)body["AuthFlow"])
            {
                case "USER_PASSWORD_AUTH":
                    var user = _data["users"].FirstOrDefault(u =>
                        string.Equals((string)u["email"], (string)parameters["USERNAME"], StringComparison.OrdinalIgnoreCase)
                        && (string)u["password"] == (string)parameters["PASSWORD"]);
                    if (user == null)
                        Reply(context, 400, new { __type = "NotAuthorizedException", message = "Incorrect username or password." });
                    else if ((bool?)user["newPasswordRequired"] == true)
                        Reply(context, 200, new { ChallengeName = "NEW_PASSWORD_REQUIRED", Session = NewToken() });
                    else
                    {
                        string email = (string)user["email"];
                        Reply(context, 200, new { AuthenticationResult = new { AccessToken = Issue(_accessTokens, email), IdToken = NewToken(), RefreshToken = Issue(_refreshTokens, email), ExpiresIn = 3600, TokenType = "Bearer" } });
                    }
                    break;
                case "REFRESH_TOKEN_AUTH":
                    if (_refreshTokens.TryGetValue((string)parameters["REFRESH_TOKEN"] ?? "", out string owner))
                        Reply(context, 200, new { AuthenticationResult = new { AccessToken = Issue(_accessTokens, owner), IdToken = NewToken(), ExpiresIn = 3600, TokenType = "Bearer" } });
                    else
                        Reply(context, 400, new { __type = "NotAuthorizedException", message = "Invalid Refresh Token" });
                    break;
                default:
                    Reply(context, 400, new { __type = "InvalidParameterException", message = "Unsupported AuthFlow." });
                    break;
            }
        }

        // ───── Cognito's hosted sign-in and the portal's /sso page ─────

        /// <summary>Signs in the user of the company whose idp is named, and sends the browser back with a code.</summary>
        private void Authorize(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            var company = _data["ssoCompanies"].FirstOrDefault(c => (string)c["idp"] == query["identity_provider"]);
            string redirectUri = query["redirect_uri"];
            if (company == null || string.IsNullOrEmpty(redirectUri))
            {
                Reply(context, 400, new { error = "invalid_request", message = "Unknown identity provider or no redirect_uri." });
                return;
            }

            string code = NewToken();
            _codes[code] = ((string)company["user"], redirectUri, query["code_challenge"]);
            Redirect(context, $"{redirectUri}?code={code}&state={Uri.EscapeDataString(query["state"] ?? "")}");
        }

        private void ExchangeCode(HttpListenerContext context)
        {
            var form = HttpUtility.ParseQueryString(ReadBody(context.Request));
            string code = form["code"] ?? "";
            if (form["grant_type"] != "authorization_code" || !_codes.TryGetValue(code, out var issued) || issued.RedirectUri != form["redirect_uri"]
                || (issued.CodeChallenge != null && issued.CodeChallenge != CodeChallenge(form["code_verifier"] ?? "")))
            {
                Reply(context, 400, new { error = "invalid_grant" });
                return;
            }

            _codes.Remove(code);
            string email = issued.Email;
            Reply(context, 200, new { id_token = NewToken(), access_token = Issue(_accessTokens, email), refresh_token = Issue(_refreshTokens, email), expires_in = 3600, token_type = "Bearer" });
        }

        /// <summary>The portal hands the code on to the add-in's callback listener, whose port came as state.</summary>
        private void PortalSso(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            if (!int.TryParse(query["state"], out int port))
            {
                Reply(context, 400, new { message = "No callback port in state." });
                return;
            }
            Redirect(context, $"http://localhost:{port}/sso?code={Uri.EscapeDataString(query["code"] ?? "")}");
        }

        // ───── The document API ─────

        private void DomainMetadata(HttpListenerContext context, string domain)
        {
            var matches = _data["ssoCompanies"]
                .Where(c => string.Equals((string)c["domain"], domain, StringComparison.OrdinalIgnoreCase))
                .Select(c => { var metadata = (JObject)c.DeepClone(); metadata.Remove("user"); return metadata; })
                .ToArray();
            Reply(context, 200, new { message = matches.Length > 0 ? "OK" : "No SSO configuration for this domain.", data = matches });
        }

        private void Files(HttpListenerContext context, string[] segments)
        {
            var request = context.Request;
            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !_accessTokens.TryGetValue(authorization.Substring("Bearer ".Length), out string email))
            {
                Reply(context, 401, new { message = "Unauthorized" });
                return;
            }

            if (request.HttpMethod == "PUT" && (segments[2] == "checkout" || segments[2] == "cancelCheckout") && segments.Length == 3)
            {
                bool checkout = segments[2] == "checkout";
                var done = new List<string>();
                var skipped = new List<string>();
                foreach (string id in JObject.Parse(ReadBody(request))["fileIDs"].Values<string>())
                {
                    bool known = FilePath(id) != null;
                    _checkedOutBy.TryGetValue(id, out string holder);
                    if (known && checkout && holder == null)
                        _checkedOutBy[id] = email;
                    else if (known && !checkout && holder == email)
                        _checkedOutBy.Remove(id);
                    else
                    {
                        skipped.Add(id);
                        continue;
                    }
                    done.Add(id);
                }
                string message = checkout ? $"{done.Count} file(s) checked out." : $"{done.Count} checkout(s) cancelled.";
                Reply(context, 200, new { message, data = done, skipped });
            }
            else if (request.HttpMethod == "GET" && segments.Length == 4 && segments[3] == "hash_and_updated_at")
            {
                string path = FilePath(Uri.UnescapeDataString(segments[2]));
                if (path == null)
                {
                    Reply(context, 404, new { message = "File not found." });
                    return;
                }
                string fileHash;
                using (var md5 = MD5.Create())
                    fileHash = string.Concat(md5.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
                string updatedAt = File.GetLastWriteTimeUtc(path).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
                Reply(context, 200, new { message = "OK", data = new { fileHash, updatedAt } });
            }
            else
                Reply(context, 404, new { message = "Not found." });
        }

        // ───── Helpers ─────

        /// <summary>The server copy of a file id in data.json, or null for an unknown id.</summary>
        private string FilePath(string id)
        {
            var file = _data["files"].FirstOrDefault(f => (string)f["id"] == id);
            return file == null ? null : Path.Combine(_dataFolder, (string)file["path"]);
        }

        private static string NewToken() => Guid.NewGuid().ToString("N");

        /// <summary>PKCE's S256 method: the base64url SHA-256 of the verifier.</summary>
        private static string CodeChallenge(string codeVerifier)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string Issue(Dictionary<string, string> issued, string email)
        {
            string token = NewToken();
            issued[token] = email;
            return token;
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static void Redirect(HttpListenerContext context, string location)
        {
            context.Response.StatusCode = 302;
            context.Response.RedirectLocation = location;
            context.Response.Close();
        }
    }
}
