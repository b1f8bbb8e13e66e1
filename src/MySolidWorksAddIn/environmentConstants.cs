/*
 * Defines the settings for each environment (API base URL, Cognito region and client ID, user-pool
 * base URL for the OAuth2 endpoints, redirect URI) and the table that maps environment keys to
 * them, matched without case. The built-in table holds three named environments and three
 * "Custom:" company entries. On first use of the class, an environments.json file in the user data
 * folder, if present, overwrites or adds entries by key. ApiClient reads this same dictionary, so
 * the file's entries apply to every call it makes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace MySolidWorksAddIn
{
    public class EnvironmentConfig
    {
        public string ApiEndpoint { get; set; }
        public string Region { get; set; }
        public string CognitoClientId { get; set; }
        public string CognitoUserPoolBaseUrl { get; set; }
        /// <summary>
        /// Null until something sets it, and in that state the getter derives the address from
        /// Region.
        /// </summary>
        private string _cognitoIdpEndpoint;

        /// <summary>Cognito's address in the Region unless a settings file sets another.</summary>
        public string CognitoIdpEndpoint
        {
            // Example: Region "us-west-2" puts us-west-2 into the cognito-idp host name. Setting
            // null brings the derived value back.
            get => _cognitoIdpEndpoint ?? $"https://cognito-idp.{Region}.amazonaws.com/";
            set => _cognitoIdpEndpoint = value;
        }
        public string RedirectUri { get; set; }
    }

    public static class EnvironmentConstants
    {
        /// <summary>
        /// The optional environments.json in the add-in's data folder replaces each built-in entry
        /// that it names with its own, e.g. to point the add-in at servers on this machine.
        /// </summary>
        static EnvironmentConstants()
        {
            // Static field initializers run before this body, so Environments already holds the
            // built-in entries when the file is merged.
            string settingsPath = AppPaths.Combine("environments.json");
            if (!File.Exists(settingsPath))
                return;

            // Each JSON entry replaces a whole built-in config rather than single fields: an
            // omitted field becomes null, though an omitted CognitoIdpEndpoint still falls back to
            // the Region-based address. A malformed file throws here, and every later use of the
            // class then fails with TypeInitializationException.
            var settings = JsonConvert.DeserializeObject<Dictionary<string, EnvironmentConfig>>(File.ReadAllText(settingsPath));
            foreach (var entry in settings)
                Environments[entry.Key] = entry.Value;
            Logger.Info($"[EnvironmentConstants] Read {settings.Count} environment(s) from {settingsPath}");
        }

        public static string BuildCustomEnvironmentKey(string companyName)
        {
            // Both null and empty names throw ArgumentNullException.
            if (string.IsNullOrEmpty(companyName))
                throw new ArgumentNullException(nameof(companyName));
            // Lower-casing the key so it matches entries like "Custom:dorbenor"; the lookup
            // ignores case anyway.
            return $"Custom:{companyName.ToLower()}";
        }

        public static string[] AllEnvironmentOptions
        {
            get
            {
                // The built-in table has no plain "Custom" key; a company's key comes from
                // BuildCustomEnvironmentKey.
                return new[] { "PDM", "GOV", "Beta", "Custom" };
            }
        }

        /// <summary>
        /// Matched without case; these names correspond to the three built-in "Custom:" keys.
        /// </summary>
        public static readonly HashSet<string> ValidCompanies =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "dorbenor", "ab", "au" };

        /// <summary>
        /// OrdinalIgnoreCase makes every lookup against this table, including those in ApiClient,
        /// ignore case.
        /// </summary>
        public static readonly Dictionary<string, EnvironmentConfig> Environments =
            new Dictionary<string, EnvironmentConfig>(StringComparer.OrdinalIgnoreCase)
        {
            {
                "PDM",
                new EnvironmentConfig
                {
                    ApiEndpoint = "https://api-pdm.example",
                    Region = "us-west-2",
                    CognitoClientId = "YOUR_PDM_COGNITO_CLIENT_ID",
                    CognitoUserPoolBaseUrl = "https://auth-pdm.example/",
                    RedirectUri = "https://pdm.portal.example/sso",
                }
            },
            {
                "GOV",
                new EnvironmentConfig
                {
                    ApiEndpoint = "https://api-gov.example",
                    Region = "us-gov-west-1",
                    CognitoClientId = "YOUR_GOV_COGNITO_CLIENT_ID",
                    CognitoUserPoolBaseUrl = "https://auth-gov.example/",
                    RedirectUri = "https://gov.portal.example/sso",
                }
            },
            {
                "Beta",
                new EnvironmentConfig
                {
                    ApiEndpoint = "https://api-beta.example",
                    Region = "us-west-2",
                    CognitoClientId = "YOUR_BETA_COGNITO_CLIENT_ID",
                    CognitoUserPoolBaseUrl = "https://auth-beta.example/",
                    RedirectUri = "https://beta.portal.example/sso",
                }
            },
            {
                "Custom:dorbenor",
                new EnvironmentConfig
                {
                    ApiEndpoint = "https://api-custom1.example",
                    Region = "us-west-2",
                    CognitoClientId = "YOUR_CUSTOM1_COGNITO_CLIENT_ID",
                    CognitoUserPoolBaseUrl = "https://auth-custom1.example/",
                    RedirectUri = "https://custom1.portal.example/sso",
                }
            },
            {
                "Custom:ab",
                new EnvironmentConfig
                {
                    ApiEndpoint = "https://api-custom2.example",
                    Region = "us-gov-west-1",
                    CognitoClientId = "YOUR_CUSTOM2_COGNITO_CLIENT_ID",
                    CognitoUserPoolBaseUrl = "https://auth-custom2.example/",
                    RedirectUri = "https://custom2.portal.example/sso",
                }
            },
            {
                "Custom:au",
                new EnvironmentConfig
                {
                    ApiEndpoint = "https://api-custom3.example",
                    Region = "ap-southeast-2",
                    CognitoClientId = "YOUR_CUSTOM3_COGNITO_CLIENT_ID",
                    CognitoUserPoolBaseUrl = "https://auth-custom3.example/",
                    RedirectUri = "https://custom3.portal.example/sso",
                }
            },
        };
    }
}
