/*
 * Relative URL paths for the service's file, domain-metadata and OAuth2 endpoints, kept as
 * constants; entries with a {0} slot use composite-format syntax, so the caller must substitute
 * the value before use.
 */
namespace MySolidWorksAddIn
{
    /// <summary>
    /// All API endpoint paths.
    /// </summary>
    public static class ApiEndpoints
    {
        public const string Checkout = "/files/checkout";
        public const string CancelCheckout = "/files/cancelCheckout";
        public const string FileHashAndUpdatedAt = "/files/{0}/hash_and_updated_at"; // {0} = charsId
        public const string DomainMetadata = "/domainMetadata/{0}";                   // {0} = domain name
        public const string OAuth2Authorize = "/oauth2/authorize";
        public const string OAuth2Token = "/oauth2/token";
    }
}
