/// <summary>
/// Carries an access token, the environment key it belongs to, and an optional refresh token;
/// SendAuthenticatedRequest reads the first two on each attempt.
/// </summary>
public class CredentialsObject
{
    public string AccessToken { get; set; }
    public string SelectedEnvironment { get; set; }
    public string RefreshToken { get; set; }

    public CredentialsObject() { }

    public CredentialsObject(string accessToken, string selectedEnvironment, string refreshToken = null)
    {
        AccessToken = accessToken;
        SelectedEnvironment = selectedEnvironment;
        RefreshToken = refreshToken;
    }
}
