/*
 * Defines string constants for the Free and Commercial license types.
 */
namespace PluginLicensing
{
    public static class LicenseTypes
    {
        public const string Free = "Free";
        public const string Commercial = "Commercial";
    }
}
