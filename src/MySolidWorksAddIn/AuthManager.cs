using System;
using System.Threading;
using System.Threading.Tasks;

namespace MySolidWorksAddIn
{
    /// <summary>
    /// The token source handed to ApiClient.Initialize, and the sign-in behind it. Signing out is
    /// TokenStorage.Delete().
    /// </summary>
    public static class AuthManager
    {
        /// <summary>
        /// Returns the stored credentials; with forceRefresh, refreshes the access token first.
        /// When nothing is stored or the refresh fails, the user signs in through the form.
        /// </summary>
        public static async Task<CredentialsObject> EnsureAuthenticatedAsync(bool forceRefresh)
        {
            var stored = TokenStorage.Load();
            if (stored != null && !forceRefresh)
                return stored;

            if (!string.IsNullOrEmpty(stored?.RefreshToken))
            {
                try
                {
                    var result = await ApiClient.RefreshTokenAsync(stored.SelectedEnvironment, stored.RefreshToken);
                    // No refresh token comes back, so the one already stored is kept.
                    var refreshed = new CredentialsObject(result.AccessToken, stored.SelectedEnvironment, stored.RefreshToken);
                    TokenStorage.Save(refreshed);
                    return refreshed;
                }
                catch (Exception ex)
                {
                    Logger.Error("[AuthManager.EnsureAuthenticatedAsync] Token refresh failed, asking the user to sign in", ex);
                }
            }

            return await ShowLoginFormAsync();
        }

        /// <summary>Shows the sign-in form and signs in with it; a cancelled form throws OperationCanceledException.</summary>
        public static Task<CredentialsObject> ShowLoginFormAsync()
        {
            FormResponse response = LoginForm.Prompt();
            if (response.IsCancelled)
                throw new OperationCanceledException("Sign-in was cancelled.");
            return SignInAsync(response);
        }

        /// <summary>Signs in by SSO or password as the form says, and stores the credentials.</summary>
        public static async Task<CredentialsObject> SignInAsync(FormResponse response)
        {
            Logger.Info($"[AuthManager.SignInAsync] Signing in to {response.SelectedEnvironment}, SSO={response.UseSSOLogin}");
            string accessToken, refreshToken;
            if (response.UseSSOLogin)
            {
                var tokens = await ApiClient.AuthenticateWithSSOAsync(response.SelectedEnvironment, response.CompanyName, CancellationToken.None);
                accessToken = tokens.AccessToken;
                refreshToken = tokens.RefreshToken;
            }
            else
            {
                var result = await ApiClient.AuthenticateAsync(response.SelectedEnvironment, response.Email, response.Password);
                accessToken = result.AccessToken;
                refreshToken = result.RefreshToken;
            }

            var credentials = new CredentialsObject(accessToken, response.SelectedEnvironment, refreshToken);
            TokenStorage.Save(credentials);
            return credentials;
        }
    }
}
