using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PluginLicensing
{
    /// <summary>
    /// Creates and checks license keys with an ECDSA public/private key pair.
    ///
    /// A license key looks like:
    ///
    ///     LIC1-&lt;license&gt;.&lt;signature&gt;
    ///
    /// where &lt;license&gt; is the license data as UTF-8 JSON and
    /// &lt;signature&gt; is its ECDSA (SHA-256) signature, both written with base64url and
    /// no padding characters (- _ instead of + /, no =). The signature is
    /// computed over the JSON bytes themselves, so the key carries its own
    /// data and can be checked offline.
    ///
    /// The signature also binds every field: changing any part of the JSON
    /// breaks the signature, so a key cannot be edited to fit.
    /// </summary>
    public static class LicenseKey
    {
        /// <summary>
        /// Every license key this code issues starts with this text, so the
        /// host plugin can recognise its own keys. LIC1 is the key format
        /// version.
        /// </summary>
        public const string Prefix = "LIC1-";

        /// <summary>
        /// Null fields are left out when writing, so an empty Expires set to null produces no
        /// "expires" property. Create and Verify share these options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        // ---------------------------------------------------------------------
        // Issuing (your side)
        // ---------------------------------------------------------------------

        /// <summary>
        /// Builds a license key from the given data. Used by your own tools;
        /// plugin code only checks keys, it never creates them.
        /// </summary>
        public static string Create(LicenseData data, ECDsa privateKey)
        {
            // These exact bytes are what gets signed and embedded. Verify checks the signature
            // over the embedded bytes, never over a re-serialised copy, so serialiser changes
            // cannot break existing keys.
            byte[] licenseBytes = JsonSerializer.SerializeToUtf8Bytes(data, JsonOptions);
            byte[] signatureBytes = privateKey.SignData(licenseBytes, HashAlgorithmName.SHA256);

            // The "." separator is safe because base64url never produces it, so a valid key always
            // splits into exactly two parts.
            return Prefix + ToBase64Url(licenseBytes) + "." + ToBase64Url(signatureBytes);
        }

        // ---------------------------------------------------------------------
        // Checking (plugin side)
        // ---------------------------------------------------------------------

        /// <summary>
        /// Checks a license key.
        /// </summary>
        /// <param name="keyText">The key the user entered. Whitespace is ignored.</param>
        /// <param name="publicKeyBase64">
        /// The issuer's public key as a base64-encoded SubjectPublicKeyInfo.
        /// </param>
        /// <param name="productId">The host plugin's product id, e.g. "RhinoRebar".</param>
        /// <param name="today">
        /// Today's date. The license counts as expired once this is past
        /// its expiry date.
        /// </param>
        public static LicenseCheck Verify(
            string keyText, string publicKeyBase64, string productId, DateTime today)
        {
            // Normalize runs first so a key with line breaks or only whitespace is judged on its
            // real characters; a whitespace-only entry counts as Missing.
            string key = Normalize(keyText);

            if (key.Length == 0)
            {
                return new LicenseCheck(LicenseStatus.Missing, null, "No license key entered.");
            }

            // Ordinal comparison: a lower-case "lic1-" prefix is rejected.
            if (!key.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return new LicenseCheck(
                    LicenseStatus.Invalid, null,
                    "This is not a " + productId + " license key.");
            }

            string[] parts = key.Substring(Prefix.Length).Split('.');

            // Anything other than exactly one "." after the prefix is rejected, for example
            // "a.b.c" or a key with its signature cut off.
            if (parts.Length != 2)
            {
                return new LicenseCheck(
                    LicenseStatus.Invalid, null,
                    "The license key is incomplete. Copy the whole key and try again.");
            }

            byte[] licenseBytes;
            byte[] signatureBytes;
            try
            {
                // Either part failing the strict round-trip check in FromBase64Url lands here as
                // damaged, before any signature work.
                licenseBytes = FromBase64Url(parts[0]);
                signatureBytes = FromBase64Url(parts[1]);
            }
            catch (FormatException)
            {
                return new LicenseCheck(
                    LicenseStatus.Invalid, null,
                    "The license key is damaged. Copy the whole key and try again.");
            }

            bool genuine;
            try
            {
                // A new key object per call, disposed at once, so no crypto state is kept between
                // checks.
                using (ECDsa publicKey = ECDsa.Create())
                {
                    int read;
                    publicKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out read);
                    // The signature must be checked before the JSON is parsed, so no field of an
                    // unsigned key is ever acted on.
                    genuine = publicKey.VerifyData(licenseBytes, signatureBytes, HashAlgorithmName.SHA256);
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is ArgumentException)
            {
                // A malformed signature is just a failed check, not a crash.
                genuine = false;
            }

            if (!genuine)
            {
                return new LicenseCheck(LicenseStatus.Invalid, null, "The license key is not valid.");
            }

            LicenseData data;
            try
            {
                // JSON that is valid but the literal "null" deserialises to null rather than
                // throwing; the check below covers both cases.
                data = JsonSerializer.Deserialize<LicenseData>(licenseBytes, JsonOptions);
            }
            catch (JsonException)
            {
                data = null;
            }

            if (data == null)
            {
                return new LicenseCheck(LicenseStatus.Invalid, null, "The license key is not valid.");
            }

            // Data is returned with this Invalid result so the dialog can name the products the
            // key does cover.
            if (!data.Covers(productId))
            {
                string others = data.Products != null && data.Products.Count > 0
                    ? string.Join(", ", data.Products)
                    : "another product";

                return new LicenseCheck(
                    LicenseStatus.Invalid, data,
                    "This license key is for " + others + ", not " + productId + ".");
            }

            DateTime? expiry = data.ExpiryDate;

            // Comparison is by date only, so the expiry day itself is still valid. A key expiring
            // 2025-03-31 is Valid all of that day and Expired from 2025-04-01.
            if (expiry != null && today.Date > expiry.Value.Date)
            {
                return new LicenseCheck(
                    LicenseStatus.Expired, data,
                    "This license expired on " + data.Expires + ".");
            }

            return new LicenseCheck(LicenseStatus.Valid, data, "License valid.");
        }

        /// <summary>
        /// Removes white space and line breaks from a pasted key. Keys are
        /// long, so email, chat, or page wrapping may break them up.
        /// </summary>
        public static string Normalize(string keyText)
        {
            if (string.IsNullOrEmpty(keyText))
            {
                return string.Empty;
            }

            // The key is base64url plus the LIC1- prefix, so removing every
            // whitespace character is safe.
            var builder = new StringBuilder(keyText.Length);
            // Removes all Unicode whitespace, including tabs and non-breaking spaces, which chat
            // and email often insert.
            foreach (char ch in keyText)
            {
                if (!char.IsWhiteSpace(ch))
                {
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        private static string ToBase64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            string padded = text.Replace('-', '+').Replace('_', '/');

            // Unpadded base64 length mod 4 is 0, 2 or 3. For example 1 byte gives 2 characters
            // plus "==", and 2 bytes give 3 characters plus "=". A remainder of 1 cannot come from
            // any byte count.
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
                case 1: throw new FormatException(); // impossible length
            }

            byte[] bytes = Convert.FromBase64String(padded);

            // Reject text that decodes but is not the same text (stray
            // characters are ignored by FromBase64String, but a key must be
            // character-exact).
            if (ToBase64Url(bytes) != text)
            {
                throw new FormatException();
            }

            return bytes;
        }
    }
}
