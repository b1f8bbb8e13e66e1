/*
 * Checks that AuthManager stores what a sign-in returns, and that ApiClient, given AuthManager's
 * credential delegate, recovers from a 401 by refreshing the access token and retrying.
 */
using System.Threading.Tasks;
using Xunit;

namespace MySolidWorksAddIn.Tests
{
    [Collection("AddIn")]
    public class AuthManagerTests
    {
        public AuthManagerTests(TestEnvironment environment) { }

        [Fact]
        public async Task SignInAsync_WithAPassword_StoresTheEnvironmentAndBothTokens()
        {
            // Starts with nothing stored, so Load can only return what this sign-in wrote.
            TokenStorage.Delete();

            // A FormResponse as the login form would return it, so no form opens.
            var credentials = await AuthManager.SignInAsync(new FormResponse
            {
                SelectedEnvironment = "Beta",
                Email = "grace@dorbenor.example",
                Password = "Battery-Staple-2",
            });

            var stored = TokenStorage.Load();
            Assert.Equal("Beta", stored.SelectedEnvironment);
            Assert.False(string.IsNullOrEmpty(stored.AccessToken));
            Assert.Equal(credentials.AccessToken, stored.AccessToken);
            Assert.False(string.IsNullOrEmpty(stored.RefreshToken));
            Assert.Equal(credentials.RefreshToken, stored.RefreshToken);
        }

        [Fact]
        public async Task ARequestRefusedWith401_IsRetriedWithARefreshedAccessToken()
        {
            var signedIn = await TestEnvironment.SignInToPdm();
            // Stores an access token the server rejects next to a valid refresh token.
            TokenStorage.Save(new CredentialsObject("an-access-token-the-server-never-issued", "PDM", signedIn.RefreshToken));
            ApiClient.Initialize(AuthManager.EnsureAuthenticatedAsync);

            // The first request is refused with 401; the delegate refreshes and the request is
            // repeated.
            var checkout = await ApiClient.CheckoutFile("ASM-2001");
            // Cancels the checkout so the server's state is as before for later tests of the run.
            await ApiClient.CancelCheckOut("ASM-2001");

            Assert.Equal(new[] { "ASM-2001" }, checkout.data);
            var stored = TokenStorage.Load();
            Assert.NotEqual("an-access-token-the-server-never-issued", stored.AccessToken);
            // Only the access token is replaced; the refresh token is kept.
            Assert.Equal(signedIn.RefreshToken, stored.RefreshToken);
        }
    }
}
