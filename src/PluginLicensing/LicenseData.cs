using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace PluginLicensing
{
    /// <summary>
    /// The information held in a license key.
    /// </summary>
    public sealed class LicenseData
    {
        /// <summary>
        /// Key format version.
        /// </summary>
        [JsonPropertyName("v")]
        public int Version { get; set; } = 1;

        /// <summary>
        /// License holder's unique identifier (e.g. a UUID).
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; }

        /// <summary>
        /// License holder's name.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// License holder's email address.
        /// </summary>
        [JsonPropertyName("email")]
        public string Email { get; set; }

        /// <summary>
        /// Products covered. The host plugin's product id must be listed.
        /// </summary>
        [JsonPropertyName("products")]
        public List<string> Products { get; set; } = new List<string>();

        /// <summary>
        /// License type, e.g. "Student", "Commercial".
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; } = "Free";

        /// <summary>
        /// Date the license was issued, as yyyy-MM-dd.
        /// </summary>
        [JsonPropertyName("issued")]
        public string Issued { get; set; }

        /// <summary>
        /// Expiry date as yyyy-MM-dd. Null or empty means the license
        /// never expires.
        /// </summary>
        [JsonPropertyName("expires")]
        public string Expires { get; set; }

        /// <summary>
        /// Null when Expires is empty or not an exact yyyy-MM-dd date, so a badly written expiry
        /// reads the same as no expiry and the license is treated as never expiring.
        /// </summary>
        [JsonIgnore]
        public DateTime? ExpiryDate => ParseDate(Expires);

        /// <summary>
        /// Whether this license includes the given product.
        /// </summary>
        public bool Covers(string productId)
        {
            // Products may be set to null by deserialising "products": null, so that case counts
            // as covering nothing rather than throwing. Matching ignores case, so "rhinorebar"
            // covers "RhinoRebar".
            return Products != null
                && Products.Any(p => string.Equals(p, productId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Formats a date the way licenses store dates.
        /// </summary>
        public static string FormatDate(DateTime date)
        {
            // Invariant culture keeps the digits and separators fixed whatever the user's locale,
            // so ParseDate can read back what this writes.
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a license date. Returns null for empty or invalid text.
        /// </summary>
        public static DateTime? ParseDate(string text)
        {
            // Empty or whitespace text means no date; callers read that as "never expires".
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            DateTime parsed;
            // Exact format only: "2024-1-5" or a date with a time part gives null, not a partial
            // match. The result has no time part and Kind Unspecified.
            return DateTime.TryParseExact(
                text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out parsed)
                    ? parsed
                    : (DateTime?)null;
        }
    }

    /// <summary>
    /// The state of a license key, as far as the host plugin is concerned.
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>No key has been entered.</summary>
        Missing,

        /// <summary>Key is valid and not expired.</summary>
        Valid,

        /// <summary>Key is genuine but past its expiry date.</summary>
        Expired,

        /// <summary>
        /// The key does not match this code's public key, is for another
        /// product, or is damaged.
        /// </summary>
        Invalid
    }

    /// <summary>
    /// Result of checking a license key. Holds the status, the license
    /// data (when the key is at least genuine), and text for the license
    /// dialog. The host plugin decides what each status allows.
    /// </summary>
    public sealed class LicenseCheck
    {
        /// <summary>
        /// Data should be null for Missing and for keys that are not genuine, and set for every
        /// other status, including Invalid for another product.
        /// </summary>
        public LicenseCheck(LicenseStatus status, LicenseData data, string message)
        {
            Status = status;
            Data = data;
            Message = message;
        }

        public LicenseStatus Status { get; }

        /// <summary>
        /// The decoded license data. Null unless the key is at least
        /// genuine.
        /// </summary>
        public LicenseData Data { get; }

        /// <summary>
        /// Short, friendly text for the license dialog.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// True only when the key is genuine and usable.
        /// </summary>
        public bool IsValid => Status == LicenseStatus.Valid;
    }
}
