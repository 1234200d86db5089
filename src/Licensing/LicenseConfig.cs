/*
 * Holds fixed licensing settings as constants: contact details, a public key, the product id, and
 * the day counts for the trial and the expiry warning, compiled into each caller.
 */
namespace RhinoRebar.Licensing
{
    public static class LicenseConfig
    {
        public const string DeveloperName = "Jordan Miller";
        public const string RequestEmail = "jordan.miller@mail.example";
        public const string CommercialLicenseUrl = "";

        public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEuqivxSQVwfcubm4xnqn7j3vm3+URTGQF8Wvs7wwikGUm7kYQskUbUdiXYaFOZ6fqUIw4bAmHleHf7sJZjd7Lcg==";
        public const string ProductId = "RhinoRebar";

        public const int TrialDays = 14;
        public const int ExpiryWarningDays = 14;
    }
}
