/*
 * Turns a LicenseStatus and a feature name into an allow or deny decision. Evaluate checks in
 * order: missing status, unlicensed status, blank feature or trial, and then a case-insensitive
 * match in the licence's feature list. Both summary methods pass every name in ConnectorFeatures
 * through Evaluate. One lists the allowed names for display, and the other writes a line for each
 * feature with its source and appends the raw claims.
 */
using System;
using System.Collections.Generic;

namespace FemBeam.Licensing
{
    /// <summary>
    /// Which features a licence status grants. An active trial grants every feature; a paid
    /// licence grants those its file names in its Features line; nothing else grants any.
    /// </summary>
    public static class LicenseFeaturePolicy
    {
        public static readonly string[] ConnectorFeatures = { "connector.tekla", "connector.etabs", "connector.femdesign" };

        public static LicenseFeatureDecision Evaluate(LicenseStatus status, string feature)
        {
            if (status == null)
                return Deny("Licence status is unavailable.");

            // An unlicensed status passes its own message on, so reasons such as expiry or another
            // PC reach the user. Only a blank message falls back to the generic text.
            if (!status.IsLicensed)
                return Deny(string.IsNullOrWhiteSpace(status.Message) ? "FemBeam is not licensed." : status.Message);

            string source = status.IsTrial ? "Trial" : "Licence file";
            // A blank feature name is answered for any licensed status, as if asking whether
            // anything is licensed. A trial skips the feature list altogether.
            if (string.IsNullOrWhiteSpace(feature) || status.IsTrial)
                return new LicenseFeatureDecision { IsAllowed = true, Source = source, Message = "Included in the " + source.ToLowerInvariant() + "." };

            // Only the requested name is trimmed. A null Features array denies, the same as a list
            // without the name.
            if (status.Features != null && Array.Exists(status.Features, x => string.Equals(x, feature.Trim(), StringComparison.OrdinalIgnoreCase)))
                return new LicenseFeatureDecision { IsAllowed = true, Source = source, Message = "The licence includes " + feature + "." };

            return Deny("The licence does not include " + feature + ".");
        }

        public static string GetFeatureSummary(LicenseStatus status)
        {
            List<string> allowed = new List<string>();
            foreach (string feature in ConnectorFeatures)
            {
                if (Evaluate(status, feature).IsAllowed)
                    allowed.Add(feature);
            }

            // Returns "none" rather than an empty string when no connector is allowed.
            return allowed.Count == 0 ? "none" : string.Join(", ", allowed);
        }

        public static string GetDiagnosticSummary(LicenseStatus status)
        {
            List<string> parts = new List<string>();
            foreach (string feature in ConnectorFeatures)
            {
                LicenseFeatureDecision decision = Evaluate(status, feature);
                parts.Add(feature + "=" + (decision.IsAllowed ? "allowed (" + decision.Source + ")" : "denied"));
            }

            string text = string.Join("; ", parts);
            // The claims are appended only when the file had a Features line, so a denied feature
            // can be told apart from a licence that names no features.
            if (status != null && status.HasExplicitFeatureClaims)
                text += " | claims: " + string.Join(",", status.Features ?? new string[0]);

            return text;
        }

        private static LicenseFeatureDecision Deny(string message)
        {
            return new LicenseFeatureDecision { IsAllowed = false, Source = string.Empty, Message = message };
        }
    }
}
