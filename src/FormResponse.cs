/// <summary>
/// Holds values gathered for a sign-in: email and password or SSO company, environment, and
/// cancellation.
/// </summary>
public class FormResponse
{
    public string Email { get; set; }
    public string Password { get; set; }
    public string SelectedEnvironment { get; set; }
    public bool UseSSOLogin { get; set; }
    public string CompanyName { get; set; }

    public bool IsCancelled { get; set; } 
}
