/*
 * Exercises ApiClient's static calls against the API server that TestEnvironment starts and points
 * every configured environment at. It covers password sign-in, token refresh, SSO domain lookup
 * and change-data fetches, then the whole SSO code flow with an HttpClient in the browser's role.
 * Failures are expected as a plain Exception carrying the server's message, or as an
 * ArgumentException for a bad environment or domain.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MySolidWorksAddIn.Tests
{
    /// <summary>ApiClient against stubs/ApiServer, which environments.json points every environment at.</summary>
    [Collection("AddIn")]
    public class ApiClientTests
    {
        /// <summary>
        /// The fixture is not kept; these tests rely only on the settings file and server it put in
        /// place.
        /// </summary>
        public ApiClientTests(TestEnvironment environment) { }

        [Fact]
        public async Task AuthenticateAsync_WithTheRightPassword_GivesTokens()
        {
            var result = await ApiClient.AuthenticateAsync("PDM", "ada@dorbenor.example", "Correct-Horse-1");

            Assert.False(string.IsNullOrEmpty(result.AccessToken));
            Assert.False(string.IsNullOrEmpty(result.RefreshToken));
        }

        [Fact]
        public async Task AuthenticateAsync_Refuses_AWrongPassword_AChallengedUser_AndAnUnknownEnvironment()
        {
            // Assert.ThrowsAsync matches the exact type, so ApiClient must raise Exception itself,
            // not a subclass, and the message is compared word for word.
            var wrongPassword = await Assert.ThrowsAsync<Exception>(() => ApiClient.AuthenticateAsync("PDM", "ada@dorbenor.example", "wrong"));
            Assert.Equal("Incorrect username or password.", wrongPassword.Message);

            // This user's sign-in is answered with a challenge instead of tokens, so the challenge
            // name has to surface in the message.
            var challenged = await Assert.ThrowsAsync<Exception>(() => ApiClient.AuthenticateAsync("PDM", "new.hire@dorbenor.example", "Temporary-Pass-3"));
            Assert.Contains("NEW_PASSWORD_REQUIRED", challenged.Message);

            // An environment name missing from the settings is an ArgumentException, unlike the
            // server-side refusals above.
            await Assert.ThrowsAsync<ArgumentException>(() => ApiClient.AuthenticateAsync("Nowhere", "ada@dorbenor.example", "Correct-Horse-1"));
        }

        [Fact]
        public async Task RefreshTokenAsync_GivesANewAccessToken_OnlyForARefreshTokenThatWasIssued()
        {
            // Signing in to a second environment shows that refresh uses the environment it is
            // given.
            var signedIn = await ApiClient.AuthenticateAsync("GOV", "grace@dorbenor.example", "Battery-Staple-2");

            var refreshed = await ApiClient.RefreshTokenAsync("GOV", signedIn.RefreshToken);
            var unknown = await Assert.ThrowsAsync<Exception>(() => ApiClient.RefreshTokenAsync("GOV", "never-issued"));

            // The refreshed access token must differ from the one issued at sign-in.
            Assert.NotEqual(signedIn.AccessToken, refreshed.AccessToken);
            Assert.Equal("Token refresh failed. Please log in again.", unknown.Message);
        }

        [Fact]
        public async Task GetSSODomainMetadataAsync_FindsAKnownDomain_AndRefusesOthers()
        {
            var metadata = await ApiClient.GetSSODomainMetadataAsync("PDM", "DorBenor");
            var unknown = await Assert.ThrowsAsync<Exception>(() => ApiClient.GetSSODomainMetadataAsync("PDM", "nobody"));

            Assert.Equal("DorBenorEntraID", metadata.Idp);
            Assert.Equal("code", metadata.SecretResponseType);
            Assert.Equal("SSO is not configured for this company domain.", unknown.Message);
            // A domain of only whitespace is refused as an argument error.
            await Assert.ThrowsAsync<ArgumentException>(() => ApiClient.GetSSODomainMetadataAsync("PDM", " "));
        }

        [Fact]
        public async Task FetchChangeData_SendsTheWholeId_AndFailsWithTheServersMessageForAnUnknownOne()
        {
            await TestEnvironment.SignInToPdm();
            // ApiClient asks this delegate for credentials, so it uses the tokens the sign-in
            // above stored.
            ApiClient.Initialize(AuthManager.EnsureAuthenticatedAsync);

            // Unescaped, the '/' would send "/files/PRT-1001/2/hash_and_updated_at".
            var unknown = await Assert.ThrowsAsync<Exception>(() => ApiClient.FetchChangeData("PRT-1001/2"));

            // The error text is the server's own, passed through unchanged.
            Assert.Equal("File not found.", unknown.Message);
        }

        /// <summary>The steps AuthenticateWithSSOAsync joins, with the test in the browser's place.</summary>
        [Fact]
        public async Task SSOSteps_BringTheCodeToTheCallbackServer_AndExchangeItForTokensOnce_WithItsOwnVerifierOnly()
        {
            string redirectUri = EnvironmentConstants.Environments["Custom:dorbenor"].RedirectUri;
            // Each authorize request gets its own PKCE verifier, and the exchange below must
            // present the same one.
            string codeVerifier = ApiClient.NewCodeVerifier();
            var metadata = await ApiClient.GetSSODomainMetadataAsync("Custom:dorbenor", "dorbenor");
            using (var callbackServer = new SSOCallbackServer())
            using (var browser = new HttpClient())
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                // StartAsync returns the port it listens on, which the authorize URL carries as
                // the redirect target.
                int port = await callbackServer.StartAsync();
                // HttpClient follows redirects by default, so the page returned is the callback
                // server's answer after the code arrives.
                string page = await browser.GetStringAsync(ApiClient.BuildSSOAuthorizeUrl("Custom:dorbenor", metadata, port, codeVerifier));
                // Completes once the callback carries a code; the token source cancels the wait
                // after 30 seconds.
                string code = await callbackServer.WaitForCodeAsync(timeout.Token);

                // A code that reaches the callback from another authorize request has another verifier.
                await Assert.ThrowsAsync<Exception>(() => ApiClient.ExchangeCodeForTokensAsync("Custom:dorbenor", code, redirectUri, ApiClient.NewCodeVerifier()));
                // The wrong-verifier attempt above must not have used up the code, since the right
                // verifier still succeeds here.
                var tokens = await ApiClient.ExchangeCodeForTokensAsync("Custom:dorbenor", code, redirectUri, codeVerifier);

                Assert.Contains("Sign-in Complete", page);
                Assert.False(string.IsNullOrEmpty(tokens.AccessToken));
                Assert.False(string.IsNullOrEmpty(tokens.RefreshToken));
                // A code exchanges for tokens only once, even with its own verifier.
                await Assert.ThrowsAsync<Exception>(() => ApiClient.ExchangeCodeForTokensAsync("Custom:dorbenor", code, redirectUri, codeVerifier));
            }
        }

        [Fact]
        public async Task SSOCallbackServer_Answers404ToOtherPaths_AndFailsOnAnErrorCallback()
        {
            using (var callbackServer = new SSOCallbackServer())
            using (var browser = new HttpClient())
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                int port = await callbackServer.StartAsync();
                // Waiting starts before any request, so the pending task can be checked after the
                // stray path.
                var waiting = callbackServer.WaitForCodeAsync(timeout.Token);

                var otherPath = await browser.GetAsync($"http://localhost:{port}/favicon.ico");
                Assert.Equal(HttpStatusCode.NotFound, otherPath.StatusCode);
                // A request to another path must not complete the wait.
                Assert.False(waiting.IsCompleted);

                // An error parameter on the callback path faults the wait with an Exception that
                // names the error.
                await browser.GetAsync($"http://localhost:{port}/sso?error=access_denied");
                var failure = await Assert.ThrowsAsync<Exception>(() => waiting);
                Assert.Contains("access_denied", failure.Message);
            }
        }
    }
}
