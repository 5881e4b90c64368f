/*
 * Parses a signed licence text in a fixed order. It normalises line ends, checks the FBL header
 * and its integer version, requires a final Signature line, verifies the signature over all
 * earlier lines, and only then reads the Key=Value fields. Because verification comes before field
 * parsing, nothing from an unverified file reaches the caller. Verify loads the verifying key PEM
 * from an embedded resource on every call. Field and DateField turn absent or unparsable values
 * into empty strings and DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FemBeam.Licensing
{
    /// <summary>
    /// Reads a FemBeam licence file (*.fbl): a header line "FBL&lt;version&gt;", then Key=Value lines,
    /// then a last line "Signature=&lt;base64&gt;", an ECDSA P-256 / SHA-256 signature of every line
    /// before it (joined with '\n', UTF-8). The signature is checked with the maker's public key,
    /// which a release build embeds as the resource named by VerifyingKeyResource. This project holds
    /// no such key, so here every licence file fails verification.
    /// </summary>
    public static class LicenseFileCodec
    {
        public const string VerifyingKeyResource = "FemBeam.Licensing.LicenseVerifyingKey.pem";

        /// <summary>Returns the verified licence; throws InvalidDataException for a file that is not
        /// a licence and CryptographicException for one whose signature does not verify.</summary>
        public static SignedLicense Read(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidDataException("The licence text is empty.");

            // CRLF and lone CR become LF before splitting, so the signed payload is the same
            // whatever line ending the file was saved with. Trim drops surrounding blank lines, so
            // a trailing newline cannot become an empty last line.
            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Trim().Split('\n');
            string header = lines[0].Trim();
            int formatVersion;
            // NumberStyles.None accepts digits only. "FBL2" gives version 2, while "FBL", "FBL 2"
            // and "FBL-1" are rejected.
            if (!header.StartsWith("FBL", StringComparison.Ordinal) ||
                !int.TryParse(header.Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out formatVersion))
            {
                throw new InvalidDataException("This is not a FemBeam licence file.");
            }

            int signatureLine = lines.Length - 1;
            const string signaturePrefix = "Signature=";
            // signatureLine < 1 rejects a one-line file, because at least the header must come
            // before the signature.
            if (signatureLine < 1 || !lines[signatureLine].Trim().StartsWith(signaturePrefix, StringComparison.Ordinal))
                throw new CryptographicException("The licence is not signed.");

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(lines[signatureLine].Trim().Substring(signaturePrefix.Length));
            }
            catch (FormatException)
            {
                // Unreadable base64 is reported as a CryptographicException, so callers treat it
                // like a failed signature.
                throw new CryptographicException("The licence signature is not readable.");
            }

            // Lines are joined without trimming each one, so any change of spacing inside a signed
            // line changes the bytes and fails verification.
            byte[] payload = Encoding.UTF8.GetBytes(string.Join("\n", lines, 0, signatureLine));
            Verify(payload, signature);

            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < signatureLine; i++)
            {
                // Lines with no '=' or starting with '=' are skipped. Only the first '=' splits,
                // so a value may itself contain '='. A repeated key keeps its last value, and keys
                // match case-insensitively.
                int eq = lines[i].IndexOf('=');
                if (eq > 0)
                    fields[lines[i].Substring(0, eq).Trim()] = lines[i].Substring(eq + 1).Trim();
            }

            string features;
            // A present but empty Features line still sets HasExplicitFeatureClaims with an empty
            // array. Splitting on comma, semicolon or space turns "connector.tekla;
            // connector.etabs" into two names.
            bool hasFeatures = fields.TryGetValue("Features", out features);
            return new SignedLicense
            {
                FormatVersion = formatVersion,
                Customer = Field(fields, "Customer"),
                Edition = Field(fields, "Edition"),
                LicensedUser = Field(fields, "LicensedUser"),
                DeviceId = Field(fields, "DeviceId"),
                ActivationId = Field(fields, "ActivationId"),
                ExpiresUtc = DateField(fields, "ExpiresUtc"),
                OfflineValidUntilUtc = DateField(fields, "OfflineValidUntilUtc"),
                RequiresCloudSession = Field(fields, "RequiresCloudSession") == "1" ||
                                       string.Equals(Field(fields, "RequiresCloudSession"), "true", StringComparison.OrdinalIgnoreCase),
                HasExplicitFeatureClaims = hasFeatures,
                Features = hasFeatures
                    ? features.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    : new string[0]
            };
        }

        private static void Verify(byte[] payload, byte[] signature)
        {
            string pem = null;
            // GetManifestResourceStream returns null when the assembly has no such resource. That
            // case falls through to the empty-PEM check below.
            using (Stream stream = typeof(LicenseFileCodec).Assembly.GetManifestResourceStream(VerifyingKeyResource))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                        pem = reader.ReadToEnd();
                }
            }

            if (string.IsNullOrWhiteSpace(pem))
                throw new CryptographicException("This copy of FemBeam holds no licence verifying key, so the licence signature cannot be verified.");

            using (ECDsa key = ECDsa.Create())
            {
                key.ImportFromPem(pem);
                // VerifyData hashes the payload with SHA-256 itself, and by default it reads the
                // signature in IEEE P1363 form (r then s), not DER.
                if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                    throw new CryptographicException("The licence signature is not valid: the file was changed or was not issued by ZennoDor.");
            }
        }

        private static string Field(Dictionary<string, string> fields, string key)
        {
            string value;
            return fields.TryGetValue(key, out value) ? value : string.Empty;
        }

        private static DateTime DateField(Dictionary<string, string> fields, string key)
        {
            DateTime value;
            // A value with an offset is converted to UTC, and one without an offset is taken as
            // UTC. An absent or unparsable value gives MinValue, which SignedLicenseManager reads
            // as no expiry.
            if (DateTime.TryParse(Field(fields, key), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
            {
                return value;
            }

            return DateTime.MinValue;
        }
    }
}
