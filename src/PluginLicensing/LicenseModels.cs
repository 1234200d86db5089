namespace PluginLicensing
{
    /// <summary>
    /// Every state other than Valid means no usable licence.
    /// </summary>
    public enum LicenseStatus
    {
        Missing,
        Valid,
        Expired,
        Invalid
    }

    public static class LicenseTypes
    {
        /// <summary>
        /// These strings are compared and reported as license_type values.
        /// </summary>
        public const string Free = "Free";
        public const string Commercial = "Commercial";
    }
}
