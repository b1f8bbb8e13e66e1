/*
 * Talks to the add-in's HTTP backend and to Amazon Cognito through one shared HttpClient. Sign-in
 * comes two ways: AuthenticateAsync and RefreshTokenAsync post InitiateAuth requests straight to
 * Cognito, while AuthenticateWithSSOAsync looks up a company's SSO metadata, opens the browser at
 * an authorize URL carrying a PKCE challenge, waits for the code on a local callback server and
 * trades it for tokens. File calls go through SendAuthenticatedRequest, which asks the delegate
 * given to Initialize for credentials, resolves the environment's API base URL and retries once on
 * a 401 with a forced refresh. Initialize must run before any file call.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MySolidWorksAddIn
{
    // ─────────────────────────────────────────────────────────
    //  Response DTOs
    // ─────────────────────────────────────────────────────────

    public class CheckoutAndCancelCheckoutResponse
    {
        /// <summary>
        /// No JsonProperty attributes are set on this class, so Json.NET maps the response keys
        /// onto these properties by name.
        /// </summary>
        public string message { get; set; }
        public string[] data { get; set; }
        public string[] skipped { get; set; }
    }

    public class FetchChangeDataResponse
    {
        public string message { get; set; }
        /// <summary>
        /// Stays null when the response has no data field; FetchChangeData hands it back unchanged.
        /// </summary>
        public FileHashData data { get; set; }
    }

    public class FileHashData
    {
        public string fileHash { get; set; }
        public string updatedAt { get; set; }
    }

    public class SSODomainMetadataResponse
    {
        /// <summary>
        /// These attributes map the lowercase keys in the response onto the PascalCase properties.
        /// </summary>
        [JsonProperty("data")]
        public SSODomainMetadata[] Data { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class SSODomainMetadata
    {
        /// <summary>
        /// Sent as identity_provider in the authorize URL.
        /// </summary>
        [JsonProperty("idp")]
        public string Idp { get; set; }

        /// <summary>
        /// Sent as response_type in the authorize URL.
        /// </summary>
        [JsonProperty("secretResponseType")]
        public string SecretResponseType { get; set; }

        /// <summary>
        /// Sent as scope in the authorize URL.
        /// </summary>
        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("companyID")]
        public string CompanyId { get; set; }

        /// <summary>
        /// Must equal the requested company name, ignoring case, or GetSSODomainMetadataAsync
        /// rejects the entry.
        /// </summary>
        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("providerType")]
        public string ProviderType { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    /// <summary>
    /// Snake_case reply of the OAuth2 token endpoint, as returned by the SSO code exchange.
    /// </summary>
    public class CognitoTokenResponse
    {
        [JsonProperty("id_token")]
        public string IdToken { get; set; }
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
        /// <summary>
        /// Lifetime in seconds; within this code it is only logged.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
        [JsonProperty("token_type")]
        public string TokenType { get; set; }
    }

    /// <summary>
    /// Shape of an InitiateAuth reply: tokens on success, or a challenge name when Cognito asks for
    /// a further step.
    /// </summary>
    public class CognitoAuthResult
    {
        [JsonProperty("AuthenticationResult")]
        public CognitoAuthenticationResult AuthenticationResult { get; set; }
        [JsonProperty("ChallengeName")]
        public string ChallengeName { get; set; }
    }

    /// <summary>
    /// Tokens inside an InitiateAuth reply; its keys are PascalCase, unlike the token endpoint
    /// reply.
    /// </summary>
    public class CognitoAuthenticationResult
    {
        [JsonProperty("AccessToken")]
        public string AccessToken { get; set; }
        [JsonProperty("IdToken")]
        public string IdToken { get; set; }
        [JsonProperty("RefreshToken")]
        public string RefreshToken { get; set; }
        [JsonProperty("ExpiresIn")]
        public int ExpiresIn { get; set; }
        [JsonProperty("TokenType")]
        public string TokenType { get; set; }
    }

    // ─────────────────────────────────────────────────────────
    //  Api Client
    // ─────────────────────────────────────────────────────────

    public class ApiClient
    {
        /// <summary>
        /// One HttpClient shared by every request in this class, created in the static constructor
        /// with a fixed User-Agent.
        /// </summary>
        private static readonly HttpClient client;
        /// <summary>
        /// The same dictionary object as EnvironmentConstants.Environments, so lookups ignore case
        /// and entries merged from environments.json are seen here too.
        /// </summary>
        private static readonly Dictionary<string, EnvironmentConfig> environments;

        private const string HttpUserAgent = "PelledexSolidWorksAddIn";
        /// <summary>
        /// Takes a forceRefresh flag and returns credentials; SendAuthenticatedRequest passes false
        /// on the first attempt and true after a 401.
        /// </summary>
        private static Func<bool, Task<CredentialsObject>> _ensureAuthenticatedAsync;

        /// <summary>
        /// Wires the token source used by authenticated requests.
        /// </summary>
        public static void Initialize(Func<bool, Task<CredentialsObject>> ensureAuthenticatedAsync)
        {
            // A null delegate is refused here rather than surfacing later inside a request.
            _ensureAuthenticatedAsync = ensureAuthenticatedAsync ?? throw new ArgumentNullException(nameof(ensureAuthenticatedAsync));
        }

        private static HttpClient CreateHttpClient()
        {
            var httpClient = new HttpClient();
            // Every request from this client carries this User-Agent, including the Cognito and
            // token-endpoint calls.
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(HttpUserAgent);

            return httpClient;
        }

        static ApiClient()
        {
            client = CreateHttpClient();
            environments = EnvironmentConstants.Environments;

            // Add TLS 1.2 and 1.3 support
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        }

        // ─────────────────────────────────────────────────────
        //  Helpers
        // ─────────────────────────────────────────────────────

        private static string ExtractErrorMessage(string responseBody, HttpStatusCode statusCode)
        {
            try
            {
                JObject errorData = JObject.Parse(responseBody);
                string message = errorData["message"]?.ToString();
                // The server's own text is used only when the body is a JSON object with a
                // non-empty message field.
                if (!string.IsNullOrEmpty(message))
                    return message;
            }
            catch (JsonReaderException)
            {
                // Response body was not valid JSON — fall through to generic message
            }

            // Example: a 404 with a non-JSON body yields "Request failed with status 404
            // (NotFound).".
            return $"Request failed with status {(int)statusCode} ({statusCode}).";
        }

        // ─────────────────────────────────────────────────────
        //  Cognito Authentication
        // ─────────────────────────────────────────────────────

        /// <summary>
        /// Authenticates directly with Cognito using USER_PASSWORD_AUTH flow.
        /// Bypasses the API Gateway entirely.
        /// </summary>
        public static async Task<CognitoAuthenticationResult> AuthenticateAsync(
            string accountType, string email, string password)
        {
            Logger.Info($"[AuthenticateAsync] Starting Cognito auth for environment={accountType}");

            // Keys are compared without case, so "pdm" finds the "PDM" entry.
            if (!environments.ContainsKey(accountType))
            {
                Logger.Error($"[AuthenticateAsync] Unknown account type: {accountType}");
                throw new ArgumentException($"Unknown account type: {accountType}");
            }

            var environment = environments[accountType];
            Logger.Debug($"[AuthenticateAsync] Cognito endpoint={environment.CognitoIdpEndpoint}, clientId={environment.CognitoClientId}");

            // Json.NET writes the anonymous type's property names as the InitiateAuth keys exactly
            // as spelled, so they must keep this casing.
            var payload = new
            {
                AuthFlow = "USER_PASSWORD_AUTH",
                ClientId = environment.CognitoClientId,
                AuthParameters = new Dictionary<string, string>
                {
                    { "USERNAME", email },
                    { "PASSWORD", password }
                }
            };

            string jsonPayload = JsonConvert.SerializeObject(payload);

            var request = new HttpRequestMessage(HttpMethod.Post, environment.CognitoIdpEndpoint)
            {
                Content = new StringContent(jsonPayload, Encoding.UTF8, "application/x-amz-json-1.1")
            };
            // This header, together with the x-amz-json-1.1 content type, selects the InitiateAuth
            // action on the Cognito endpoint.
            request.Headers.Add("X-Amz-Target", "AWSCognitoIdentityProviderService.InitiateAuth");

            try
            {
                HttpResponseMessage response = await client.SendAsync(request);
                // The body is read before the status check so that an error response can still
                // supply its message.
                string responseBody = await response.Content.ReadAsStringAsync();

                Logger.Info($"[AuthenticateAsync] Cognito response status={(int)response.StatusCode} {response.StatusCode}");
                Logger.Debug($"[AuthenticateAsync] Response body: {responseBody}");

                if (!response.IsSuccessStatusCode)
                {
                    // When the error body has a message field, that text becomes the exception
                    // message; otherwise the generic status text is used.
                    string errorMessage = ExtractErrorMessage(responseBody, response.StatusCode);
                    Logger.Error($"[AuthenticateAsync] Cognito error: {errorMessage}");
                    throw new Exception(errorMessage);
                }

                var result = JsonConvert.DeserializeObject<CognitoAuthResult>(responseBody);

                if (result == null)
                {
                    Logger.Error("[AuthenticateAsync] Failed to deserialize Cognito response");
                    throw new Exception("Authentication failed: unable to parse server response.");
                }

                // A challenge reply carries no tokens, so it is reported as an error rather than
                // read as a success.
                if (!string.IsNullOrEmpty(result.ChallengeName))
                {
                    Logger.Error($"[AuthenticateAsync] Cognito returned challenge: {result.ChallengeName}");
                    throw new Exception($"Authentication requires additional step: {result.ChallengeName}. Please complete this on the web platform first.");
                }

                if (result.AuthenticationResult == null)
                {
                    Logger.Error("[AuthenticateAsync] AuthenticationResult is null - no tokens returned");
                    throw new Exception("Authentication failed: no tokens returned.");
                }

                if (string.IsNullOrEmpty(result.AuthenticationResult.AccessToken))
                {
                    Logger.Error("[AuthenticateAsync] AccessToken is null or empty");
                    throw new Exception("Authentication failed: no access token returned.");
                }

                Logger.Info($"[AuthenticateAsync] Auth successful. ExpiresIn={result.AuthenticationResult.ExpiresIn}s");
                return result.AuthenticationResult;
            }
            catch (HttpRequestException httpEx)
            {
                // Only transport failures are wrapped here; the exceptions thrown above pass
                // through unchanged.
                Logger.Error("[AuthenticateAsync] Network error", httpEx);
                throw new Exception($"Network error during authentication: {httpEx.Message}", httpEx);
            }
        }

        /// <summary>
        /// Trades a refresh token for new tokens with REFRESH_TOKEN_AUTH against the same endpoint
        /// and client ID as AuthenticateAsync; network errors are not wrapped, and any failure
        /// status yields one fixed message.
        /// </summary>
        public static async Task<CognitoAuthenticationResult> RefreshTokenAsync(
            string accountType, string refreshToken)
        {
            Logger.Info($"[RefreshTokenAsync] Refreshing token for environment={accountType}");

            if (!environments.TryGetValue(accountType, out var environment))
            {
                throw new ArgumentException($"Unknown environment: {accountType}");
            }

            var payload = new
            {
                AuthFlow = "REFRESH_TOKEN_AUTH",
                ClientId = environment.CognitoClientId,
                AuthParameters = new Dictionary<string, string>
        {
            { "REFRESH_TOKEN", refreshToken }
        }
            };

            string jsonPayload = JsonConvert.SerializeObject(payload);

            var request = new HttpRequestMessage(HttpMethod.Post, environment.CognitoIdpEndpoint)
            {
                Content = new StringContent(jsonPayload, Encoding.UTF8, "application/x-amz-json-1.1")
            };
            request.Headers.Add("X-Amz-Target", "AWSCognitoIdentityProviderService.InitiateAuth");

            var response = await client.SendAsync(request);
            string responseBody = await response.Content.ReadAsStringAsync();

            Logger.Info($"[RefreshTokenAsync] Response status={(int)response.StatusCode} {response.StatusCode}");
            Logger.Debug($"[RefreshTokenAsync] Response body: {responseBody}");

            if (!response.IsSuccessStatusCode)
            {
                // The body is not parsed for a reason; whatever the status, the caller sees the
                // same message.
                Logger.Error($"[RefreshTokenAsync] Refresh failed, token may be revoked or expired");
                throw new Exception("Token refresh failed. Please log in again.");
            }

            var result = JsonConvert.DeserializeObject<CognitoAuthResult>(responseBody);

            // Only the access token is checked; the other fields of the result may still be null.
            if (result?.AuthenticationResult == null || string.IsNullOrEmpty(result.AuthenticationResult.AccessToken))
            {
                throw new Exception("Token refresh returned no access token.");
            }

            Logger.Info($"[RefreshTokenAsync] Refresh successful. ExpiresIn={result.AuthenticationResult.ExpiresIn}s");
            return result.AuthenticationResult;
        }

        // ─────────────────────────────────────────────────────
        //  File Operations
        // ─────────────────────────────────────────────────────

        /// <summary>
        /// Sends an API call using the current token and environment. On a 401, forces a token
        /// refresh through the configured token source and retries once.
        /// </summary>
        /// <param name="method">HTTP method.</param>
        /// <param name="endpointPath">Path beginning with "/", e.g. "/files/checkout".</param>
        /// <param name="jsonBody">Pre-serialized JSON body, or null for requests without one.</param>
        /// <returns>The response body on 2xx.</returns>
        private static async Task<string> SendAuthenticatedRequest(HttpMethod method, string endpointPath, string jsonBody = null)
        {
            // Fails at once when Initialize was never called.
            if (_ensureAuthenticatedAsync == null)
            {
                throw new InvalidOperationException("ApiClient has not been initialized. Call ApiClient.Initialize() first.");
            }

            // Example: "/files/checkout" gives the log tag "checkout"; a path with no slash keeps
            // the whole string, since LastIndexOf returns -1.
            string logTag = endpointPath.Substring(endpointPath.LastIndexOf('/') + 1);

            // At most two passes: the second runs only after a 401 on the first and asks the
            // delegate for a forced refresh.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                bool forceRefresh = attempt > 0;

                // This only logs; the delegate is called either way.
                if (attempt == 0 && string.IsNullOrEmpty(TokenStorage.GetSelectedEnvironment()))
                {
                    Logger.Info($"[SendAuthenticatedRequest] No saved credentials; calling EnsureAuthenticatedAsync");
                }

                // Credentials are fetched on each pass, so the retry uses the refreshed token and
                // whatever environment the delegate now reports.
                var credentials = await _ensureAuthenticatedAsync(forceRefresh);
                if (credentials == null)
                {
                    throw new InvalidOperationException("EnsureAuthenticatedAsync returned no credentials.");
                }

                string selectedEnvironment = credentials.SelectedEnvironment;
                if (string.IsNullOrEmpty(selectedEnvironment))
                {
                    throw new InvalidOperationException("No environment selected. Please log in first.");
                }

                if (!environments.TryGetValue(selectedEnvironment, out var environment))
                {
                    throw new ArgumentException($"Unknown environment: {selectedEnvironment}");
                }

                // Plain concatenation: endpointPath must begin with "/" and ApiEndpoint must not
                // end with one, or the URL is malformed or gets a double slash.
                string documentApiEndpoint = environment.ApiEndpoint + endpointPath;

                // A new request object is built on each pass because an HttpRequestMessage cannot
                // be sent twice.
                var request = new HttpRequestMessage(method, documentApiEndpoint)
                {
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken) }
                };
                // Calls without a body, such as the GET in FetchChangeData, get no content and no
                // content type.
                if (jsonBody != null)
                {
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                }

                Logger.Info($"[{logTag}] {method} {documentApiEndpoint}");
                if (jsonBody != null)
                    Logger.Info($"[{logTag}] Request body: {jsonBody}");

                HttpResponseMessage response = await client.SendAsync(request);
                string responseBody = await response.Content.ReadAsStringAsync();

                Logger.Info($"[{logTag}] Response status={(int)response.StatusCode} {response.StatusCode}");
                Logger.Info($"[{logTag}] Response body: {responseBody}");

                // The first 401 skips the remaining checks and loops to retry; a 401 on the second
                // pass falls through to the throw below.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt < 1)
                {
                    Logger.Info($"[{logTag}] Got 401 on attempt {attempt + 1}, refreshing token");
                    continue;
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new Exception("Authentication failed after retrying. Please log out and log back in.");
                }

                // Other non-2xx statuses are not retried; the server's message, or the generic
                // status text, becomes the exception.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(ExtractErrorMessage(responseBody, response.StatusCode));
                }

                return responseBody;
            }

            // Each pass returns or throws before the loop ends; this statement only gives the
            // method a final exit.
            throw new Exception("Authentication failed after retrying. Please log out and log back in.");
        }

        public static async Task<CheckoutAndCancelCheckoutResponse> CheckoutFile(string fileID)
        {
            // The endpoint takes a list of IDs; a one-element array sends a single file.
            var requestBody = new { fileIDs = new[] { fileID } };
            string jsonData = JsonConvert.SerializeObject(requestBody);

            string responseBody = await SendAuthenticatedRequest(HttpMethod.Put, ApiEndpoints.Checkout, jsonData);

            return JsonConvert.DeserializeObject<CheckoutAndCancelCheckoutResponse>(responseBody);
        }

        public static async Task<CheckoutAndCancelCheckoutResponse> CancelCheckOut(string fileID)
        {
            // Same body shape as CheckoutFile; only the endpoint differs.
            var requestBody = new { fileIDs = new[] { fileID } };
            string jsonData = JsonConvert.SerializeObject(requestBody);

            string responseBody = await SendAuthenticatedRequest(HttpMethod.Put, ApiEndpoints.CancelCheckout, jsonData);

            return JsonConvert.DeserializeObject<CheckoutAndCancelCheckoutResponse>(responseBody);
        }

        /// <summary>
        /// Returns null when the response has no "data" field. The fileID is escaped into the path.
        /// </summary>
        public static async Task<FileHashData> FetchChangeData(string fileID)
        {
            // The ID is escaped before it is formatted into the route, so an ID containing "/"
            // becomes "%2F" and stays a single path segment.
            string queryPath = string.Format(ApiEndpoints.FileHashAndUpdatedAt, Uri.EscapeDataString(fileID));

            string responseBody = await SendAuthenticatedRequest(HttpMethod.Get, queryPath);

            FetchChangeDataResponse response = JsonConvert.DeserializeObject<FetchChangeDataResponse>(responseBody);
            return response.data;
        }

        /// <summary>
        /// Fetches SSO metadata (IDP name, OAuth scope, etc.) for the given environment and company domain.
        /// Throws if the company domain has no complete SSO configuration or the request fails.
        /// </summary>
        public static async Task<SSODomainMetadata> GetSSODomainMetadataAsync(string environment, string companyName)
        {
            // Checked before any lookup, so blank or whitespace-only names never reach the server.
            if (string.IsNullOrWhiteSpace(companyName))
                throw new ArgumentException("Company name is required.", nameof(companyName));

            Logger.Info($"[GetSSODomainMetadataAsync] Fetching metadata for environment={environment}, company={companyName}");

            if (!environments.TryGetValue(environment, out var envConfig))
                throw new ArgumentException($"Unknown environment: {environment}");

            string baseUrl = envConfig.ApiEndpoint;
            string encodedCompanyName = Uri.EscapeDataString(companyName);
            // This request carries no bearer token and does not go through
            // SendAuthenticatedRequest, because it runs before any sign-in exists.
            string requestUrl = baseUrl + string.Format(ApiEndpoints.DomainMetadata, encodedCompanyName);

            Logger.Info($"[GetSSODomainMetadataAsync] GET {requestUrl}");

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                HttpResponseMessage response = await client.SendAsync(request);
                string body = await response.Content.ReadAsStringAsync();

                Logger.Info($"[GetSSODomainMetadataAsync] Response status={(int)response.StatusCode}");
                Logger.Debug($"[GetSSODomainMetadataAsync] Response: {body}");

                // A non-2xx status throws HttpRequestException here, which the catch below wraps
                // with its own message.
                response.EnsureSuccessStatusCode();

                var wrapper = JsonConvert.DeserializeObject<SSODomainMetadataResponse>(body);
                if (wrapper?.Data == null || wrapper.Data.Length == 0)
                {
                    throw new Exception("SSO is not configured for this company domain.");
                }

                // Only the first entry is used when several come back.
                var metadata = wrapper.Data[0];

                // Example: a request for "abc" accepts an entry whose domain is "ABC" but rejects
                // one whose domain is "abc-corp".
                if (!string.Equals(metadata.Domain, companyName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("SSO setup is not complete for this company domain.");
                }

                return metadata;
            }
            catch (HttpRequestException ex)
            {
                Logger.Error("[GetSSODomainMetadataAsync] Network error", ex);
                throw new Exception($"Failed to fetch SSO configuration: {ex.Message}", ex);
            }
        }

        // ─────────────────────────────────────────────────────
        //  SSO / OIDC Browser Flow
        // ─────────────────────────────────────────────────────

        /// <summary>
        /// Builds the Cognito /oauth2/authorize URL for the browser-based SSO flow. The state carries
        /// the local port; the PKCE challenge binds the code to this request, as only the holder of
        /// codeVerifier can exchange it.
        /// </summary>
        public static string BuildSSOAuthorizeUrl(string environment, SSODomainMetadata metadata, int localPort, string codeVerifier)
        {
            // Uses the indexer, so an unknown environment throws KeyNotFoundException instead of
            // the ArgumentException used elsewhere.
            var envConfig = environments[environment];
            if (string.IsNullOrEmpty(envConfig.CognitoUserPoolBaseUrl))
                throw new InvalidOperationException($"SSO is not configured for the {environment} environment.");

            // The trailing slash is removed so that joining it with an OAuth2 path that begins
            // with "/" does not produce a double slash.
            string baseUrl = envConfig.CognitoUserPoolBaseUrl.TrimEnd('/');

            // state is the callback port as plain digits and client_id goes in unescaped;
            // code_challenge needs no escaping because base64url output uses only URL-safe
            // characters.
            return baseUrl + ApiEndpoints.OAuth2Authorize
                + "?identity_provider=" + Uri.EscapeDataString(metadata.Idp)
                + "&redirect_uri=" + Uri.EscapeDataString(envConfig.RedirectUri)
                + $"&state={localPort}"
                + "&response_type=" + Uri.EscapeDataString(metadata.SecretResponseType)
                + "&client_id=" + envConfig.CognitoClientId
                + "&scope=" + Uri.EscapeDataString(metadata.Scope)
                + "&code_challenge_method=S256&code_challenge=" + CodeChallenge(codeVerifier);
        }

        /// <summary>PKCE's S256 method: the base64url SHA-256 of the verifier.</summary>
        private static string CodeChallenge(string codeVerifier)
        {
            // Hashes the verifier's ASCII bytes; verifiers from NewCodeVerifier are entirely
            // ASCII, so no characters are lost.
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)));
        }

        /// <summary>
        /// A new PKCE code verifier: 32 random bytes, base64url-encoded (43 characters).
        /// </summary>
        public static string NewCodeVerifier()
        {
            // 32 bytes give 44 base64 characters with one "=" pad, which is trimmed to 43, within
            // PKCE's 43 to 128 character range.
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Base64Url(bytes);
        }

        private static string Base64Url(byte[] bytes)
        {
            // Example: the bytes FB FF encode to "+/8=" in standard base64 and become "-_8" here.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Exchanges an OIDC authorization code for Cognito tokens, with the PKCE verifier that the
        /// authorize URL was built with.
        /// </summary>
        public static async Task<CognitoTokenResponse> ExchangeCodeForTokensAsync(
            string environment, string code, string callbackUri, string codeVerifier)
        {
            Logger.Info($"[ExchangeCodeForTokensAsync] Exchanging code for tokens, environment={environment}");

            // Uses the indexer, so an unknown environment throws KeyNotFoundException.
            var envConfig = environments[environment];
            if (string.IsNullOrEmpty(envConfig.CognitoUserPoolBaseUrl))
                throw new InvalidOperationException($"SSO is not configured for the {environment} environment.");

            string baseUrl = envConfig.CognitoUserPoolBaseUrl.TrimEnd('/');
            var tokenUrl = baseUrl + ApiEndpoints.OAuth2Token;

            // The token endpoint takes a form-encoded body. code_verifier must be the exact string
            // whose hash went into the authorize URL, and redirect_uri must equal the one sent
            // there.
            var formContent = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("client_id", envConfig.CognitoClientId),
                new KeyValuePair<string, string>("code", code),
                new KeyValuePair<string, string>("redirect_uri", callbackUri),
                new KeyValuePair<string, string>("code_verifier", codeVerifier),
            });

            try
            {
                HttpResponseMessage response = await client.PostAsync(tokenUrl, formContent);
                string responseBody = await response.Content.ReadAsStringAsync();

                Logger.Info($"[ExchangeCodeForTokensAsync] Response status={(int)response.StatusCode}");
                Logger.Debug($"[ExchangeCodeForTokensAsync] Response body: {responseBody}");

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Error($"[ExchangeCodeForTokensAsync] Token exchange failed with status {(int)response.StatusCode}");
                    // Only the status goes into the exception; the response body is written only
                    // through Logger.Debug.
                    throw new Exception($"Token exchange failed with status {(int)response.StatusCode}.");
                }

                var tokenResponse = JsonConvert.DeserializeObject<CognitoTokenResponse>(responseBody);

                if (tokenResponse == null || string.IsNullOrEmpty(tokenResponse.AccessToken))
                    throw new Exception("Token exchange returned no access token.");

                Logger.Info($"[ExchangeCodeForTokensAsync] Token exchange successful. ExpiresIn={tokenResponse.ExpiresIn}s");
                return tokenResponse;
            }
            catch (HttpRequestException ex)
            {
                Logger.Error("[ExchangeCodeForTokensAsync] Network error", ex);
                throw new Exception($"Network error during token exchange: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Orchestrates the full SSO browser flow: fetch metadata, start listener, open browser,
        /// wait for callback, and exchange the code for tokens.
        /// </summary>
        public static async Task<CognitoTokenResponse> AuthenticateWithSSOAsync(
            string environment, string companyName, CancellationToken ct)
        {
            Logger.Info($"[AuthenticateWithSSOAsync] Starting SSO for environment={environment}, company={companyName}");

            if (!environments.TryGetValue(environment, out var envConfig))
                throw new ArgumentException($"Unknown environment: {environment}");

            if (string.IsNullOrEmpty(envConfig.CognitoUserPoolBaseUrl))
                throw new InvalidOperationException($"SSO is not configured for the {environment} environment.");

            // Metadata is fetched before the listener starts, so a company with no SSO setup fails
            // before any port is opened or browser launched.
            var metadata = await GetSSODomainMetadataAsync(environment, companyName);

            // The using block disposes the callback server on every exit path, including
            // exceptions and the timeout.
            using (var callbackServer = new SSOCallbackServer())
            {
                // StartAsync receives 31234 and returns a port; the returned value, not the
                // argument, is what goes into the authorize URL's state.
                int port = await callbackServer.StartAsync(31234);
                // A fresh verifier is made for each attempt; it stays in this method until the
                // code exchange sends it to Cognito.
                string codeVerifier = NewCodeVerifier();
                string authorizeUrl = BuildSSOAuthorizeUrl(environment, metadata, port, codeVerifier);

                Logger.Info($"[AuthenticateWithSSOAsync] Opening browser for SSO authentication");
                // With UseShellExecute the system opens the URL in the default browser instead of
                // treating it as a program to run.
                Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });

                // A ten-minute limit is linked with the caller's token, and whichever fires first
                // ends the wait.
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token))
                {
                    string code;
                    try
                    {
                        code = await callbackServer.WaitForCodeAsync(linkedCts.Token);
                    }
                    catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                    {
                        // Only the timeout becomes a TimeoutException; a cancellation from the
                        // caller's token propagates as OperationCanceledException.
                        throw new TimeoutException("SSO authentication timed out. Please try again.");
                    }

                    // envConfig.RedirectUri is the same value that BuildSSOAuthorizeUrl put in
                    // redirect_uri, and the token endpoint requires the two to match.
                    var tokenResponse = await ExchangeCodeForTokensAsync(environment, code, envConfig.RedirectUri, codeVerifier);
                    Logger.Info("[AuthenticateWithSSOAsync] SSO authentication completed successfully");
                    return tokenResponse;
                }
            }
        }
    }
}
