/*
 * These tests redirect the user data folders to a fresh temporary directory, then check trial
 * status, signed-licence installation and feature gating of connectors through the static
 * licensing and catalogue APIs. The constructor saves the listed environment variables and points
 * the folder variables at the directory. Each test writes trial state, licence files or connector
 * files there, and Dispose puts the saved values back and deletes the directory. The state lives
 * in process-wide environment variables and files, so the collection is marked to run without
 * parallelisation.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using FemBeam.Connectors.Catalog;
using FemBeam.Licensing;
using Xunit;

namespace FemBeam.Tests
{
    /// <summary>
    /// Tests in this collection run one at a time, so two of them never change HOME, LOCALAPPDATA
    /// or XDG_DATA_HOME at the same moment.
    /// </summary>
    [CollectionDefinition("User folders", DisableParallelization = true)]
    public sealed class UserFoldersCollection
    {
    }

    [Collection("User folders")]
    public sealed class LicensingTests : IDisposable
    {
        /// <summary>
        /// Dispose restores every variable listed here, including the two that only some tests set.
        /// Setting a variable back to its saved null value removes it.
        /// </summary>
        private static readonly string[] Variables = { "HOME", "LOCALAPPDATA", "XDG_DATA_HOME", "FEMBEAM_LICENSE_SERVER_URL", "FEMBEAM_TEKLA_CONNECTOR_PATH" };
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _home = Path.Combine(Path.GetTempPath(), "fembeam-lic-" + Guid.NewGuid().ToString("N"));
        private readonly string[] _saved;

        public LicensingTests()
        {
            // The saved values are read before any variable is changed and stay index-aligned with
            // Variables for Dispose.
            _saved = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
            Directory.CreateDirectory(_home);
            Environment.SetEnvironmentVariable("HOME", _home);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", _home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        }

        public void Dispose()
        {
            for (int i = 0; i < Variables.Length; i++)
                Environment.SetEnvironmentVariable(Variables[i], _saved[i]);
            Directory.Delete(_home, true);
        }

        /// <summary>
        /// The saved start and last-seen times are both TrialDays + 1 days in the past, so the
        /// trial period has just run out.
        /// </summary>
        private static void ExpireTrial()
        {
            DateTime start = DateTime.UtcNow.AddDays(-TrialManager.TrialDays - 1);
            TrialManager.SaveState(start, start);
        }

        [Fact]
        public void FirstStartGivesTrial_WhichEndsAfterItsPeriod()
        {
            // The folder is empty at this point, so this call starts a trial that has its full
            // period left.
            LicenseStatus first = SignedLicenseManager.GetStatus();
            Assert.True(first.IsTrial && first.IsLicensed && !first.IsExpired);
            Assert.Equal(TrialManager.TrialDays, first.DaysRemaining);
            Assert.StartsWith(_home, TrialManager.TrialStatePath);
            // Two reads give the same start, which shows the trial state is stored on first use
            // and not recreated on each read.
            Assert.Equal(TrialManager.GetStatusUtc().StartUtc, TrialManager.GetStatusUtc().StartUtc);

            ExpireTrial();
            LicenseStatus expired = SignedLicenseManager.GetStatus();
            Assert.True(expired.IsTrial && expired.IsExpired && !expired.IsLicensed);

            // Overwriting the state file with unreadable text leaves the status unlicensed.
            File.WriteAllText(TrialManager.TrialStatePath, "edited");
            Assert.False(SignedLicenseManager.GetStatus().IsLicensed);
        }

        // A trial that ended on day 30 and has seen day 35 does not revive when the clock is set back to day 10.
        [Fact]
        public void ClockSetBackBeforeTheLatestTimeSeen_IsTamperedNotLicensed()
        {
            // The trial started 10 days ago, but the latest time seen is 25 days ahead of now. The
            // current clock is therefore behind a time already recorded, and the status must be
            // tampered, neither licensed nor expired.
            TrialManager.SaveState(DateTime.UtcNow.AddDays(-10), DateTime.UtcNow.AddDays(25));
            LicenseStatus status = SignedLicenseManager.GetStatus();
            Assert.True(status.IsTampered && !status.IsLicensed && !status.IsExpired);
        }

        [Fact]
        public void LicenceNotValidlySigned_IsRefusedAndLeavesStatusUnlicensed()
        {
            ExpireTrial();
            string forged = Path.Combine(_home, "forged.fbl");
            File.WriteAllText(forged, "FBL2\nCustomer=Someone\nEdition=Pro\nFeatures=connector.tekla\nSignature=" + Convert.ToBase64String(new byte[64]));

            // The three cases are a signature that does not verify, no signature line at all, and
            // text without the licence header. Only the last is reported as malformed data and not
            // as a cryptographic failure.
            Assert.Throws<CryptographicException>(() => SignedLicenseManager.InstallLicenseFile(forged));
            Assert.Throws<CryptographicException>(() => SignedLicenseManager.InstallLicenseText("FBL2\nCustomer=Someone"));
            Assert.Throws<InvalidDataException>(() => SignedLicenseManager.InstallLicenseText("not a licence"));
            Assert.False(File.Exists(SignedLicenseManager.InstalledLicensePath));
            Assert.False(SignedLicenseManager.GetStatus().IsLicensed);

            // Copying the file bypasses installation. GetStatus still checks the installed file,
            // reports it as tampered, and does not fall back to the trial.
            File.Copy(forged, SignedLicenseManager.InstalledLicensePath);
            LicenseStatus status = SignedLicenseManager.GetStatus();
            Assert.True(status.IsTampered && !status.IsLicensed && !status.IsTrial);
        }

        [Fact]
        public void FeaturePolicy_DeniesConnectorsToUnlicensed_AndCatalogueMarksThemUnusable()
        {
            string dir = Path.Combine(_home, "Connectors");
            Directory.CreateDirectory(dir);
            // The test writes an assembly whose name, file name and version match the manifest
            // below, so the catalogue finds the file and sees the expected version.
            PersistedAssemblyBuilder assembly = new PersistedAssemblyBuilder(
                new AssemblyName("FemBeam.Connectors.Tekla.2026") { Version = new Version(1, 0, 0, 0) }, typeof(object).Assembly);
            assembly.DefineDynamicModule("FemBeam.Connectors.Tekla.2026");
            assembly.Save(Path.Combine(dir, "FemBeam.Connectors.Tekla.2026.dll"));
            File.WriteAllText(Path.Combine(dir, "tekla.connector.json"), "{\"schemaVersion\":1,\"product\":\"FemBeam\",\"publisher\":\"ZennoDor\"," +
                "\"connectorFamily\":\"tekla\",\"connectorId\":\"zennodor.fembeam.tekla.2026\",\"displayName\":\"Tekla 2026\",\"connectorVersion\":\"1.0.0\"," +
                "\"targetApplication\":\"Tekla Structures\",\"targetVersion\":\"2026\",\"requiredFeature\":\"connector.tekla\"," +
                "\"assemblyFile\":\"FemBeam.Connectors.Tekla.2026.dll\",\"implementationKind\":\"OpenApiAdapter\"}");
            Environment.SetEnvironmentVariable("FEMBEAM_TEKLA_CONNECTOR_PATH", dir);

            // Each call reads the statuses again, so the result reflects the licence state at the
            // moment of the call. The entry is picked by its manifest lying in the test folder.
            Func<ConnectorStatusSnapshot> tekla = () => ConnectorCatalogService.GetConnectorStatuses()
                .Single(x => x.ManifestPath != null && x.ManifestPath.StartsWith(dir));
            Assert.True(tekla().CanUse);

            ExpireTrial();
            LicenseStatus unlicensed = SignedLicenseManager.GetStatus();
            // Once the trial has expired, every connector feature is denied and the summary reads
            // "none". The connector's files stay valid, but it is marked unusable.
            Assert.All(LicenseFeaturePolicy.ConnectorFeatures, f => Assert.False(LicenseFeaturePolicy.Evaluate(unlicensed, f).IsAllowed));
            Assert.Equal("none", LicenseFeaturePolicy.GetFeatureSummary(unlicensed));
            ConnectorStatusSnapshot snapshot = tekla();
            Assert.True(snapshot.ManifestValid && snapshot.AssemblyExists && snapshot.VersionMatches);
            Assert.False(snapshot.CanUse);
            Assert.Equal("Not licensed", snapshot.AvailabilityText);
            Assert.All(ConnectorCatalogService.GetConnectorStatuses(unlicensed), x => Assert.False(x.CanUse));

            // With explicit feature claims, only the listed features are allowed, even though
            // IsLicensed is true.
            LicenseStatus etabsOnly = new LicenseStatus { IsLicensed = true, HasExplicitFeatureClaims = true, Features = new[] { "connector.etabs" } };
            Assert.False(LicenseFeaturePolicy.Evaluate(etabsOnly, "connector.tekla").IsAllowed);
            Assert.True(LicenseFeaturePolicy.Evaluate(etabsOnly, "connector.etabs").IsAllowed);
        }
    }
}
