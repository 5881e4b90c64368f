/*
 * Holds a COM connection to ETABS: the application object and its SapModel, both set by Connect,
 * which every other member needs first. Connect either attaches to a running instance or creates
 * one and starts it. WaitUntilReady polls GetVersion, and ExportModel waits, opens the seed model
 * if asked, and delegates to EtabsExporter. Dispose releases both COM references.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using ETABSv1;
using IxneLia.Common;

namespace IxneLia.Etabs
{
    public sealed class EtabsSimpleRunner : IDisposable
    {
        private cOAPI _etabs;
        private cSapModel _sap;

        public cSapModel SapModel { get { return _sap; } }

        public void Connect(bool attach, string exePath = null)
        {
            cHelper helper = new Helper();
            if (attach)
            {
                _etabs = helper.GetObject("CSI.ETABS.API.ETABSObject");
                if (_etabs == null) throw new Exception("No running ETABS instance found.");
            }
            else
            {
                // Without an executable path, ETABS is created from its registered ProgID;
                // otherwise the given ETABS.exe is used.
                _etabs = string.IsNullOrWhiteSpace(exePath)
                    ? helper.CreateObjectProgID("CSI.ETABS.API.ETABSObject")
                    : helper.CreateObject(exePath);
                if (_etabs == null) throw new Exception("Failed to create ETABS object.");
                int ret = _etabs.ApplicationStart();
                // A nonzero return code from the API means failure, and the same convention is
                // checked throughout.
                if (ret != 0) throw new Exception("ApplicationStart failed: " + ret);
            }

            _sap = _etabs.SapModel;
            if (_sap == null) throw new Exception("Failed to get SapModel.");
        }

        public void WaitUntilReady(int timeoutMs = 60000)
        {
            if (_sap == null) throw new InvalidOperationException("Call Connect() first.");
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 250 ms, so a 60000 ms timeout allows about 240 attempts. Exceptions
            // thrown while ETABS is still busy count as not ready.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    string ver = "";
                    double num = 0.0;
                    int ret = _sap.GetVersion(ref ver, ref num);
                    if (ret == 0 && !string.IsNullOrWhiteSpace(ver)) return;
                }
                catch { }
                Thread.Sleep(250);
            }
            throw new TimeoutException("ETABS did not become API-ready within " + timeoutMs + " ms.");
        }

        public string GetConnectedMajorVersion()
        {
            if (_sap == null) throw new InvalidOperationException("Call Connect() first.");

            string version = string.Empty;
            double versionNumber = 0.0;
            if (_sap.GetVersion(ref version, ref versionNumber) != 0) return string.Empty;

            // The small epsilon keeps a value stored just below a whole number, such as
            // 21.9999999999, from flooring to 21. Only 22 and 23 are accepted from the number;
            // anything else falls back to parsing the version string.
            int major = (int)Math.Floor(versionNumber + 0.000000001);
            if (major == 22 || major == 23)
                return major.ToString(CultureInfo.InvariantCulture);

            if (!string.IsNullOrWhiteSpace(version))
            {
                // Matches "ETABS", optional spaces, underscores or hyphens, then 22 or 23 not
                // followed by a digit. "ETABS 22.1.0" gives "22", while "ETABS 220" gives no
                // match. A recognized 23 makes the adapter's check throw instead of skipping.
                Match m = Regex.Match(version, @"(?i)ETABS(?:\s|_|-)*(22|23)(?:\D|$)");
                if (m.Success) return m.Groups[1].Value;
            }
            return string.Empty;
        }

        public string GetConnectedProductDescription()
        {
            if (_sap == null) throw new InvalidOperationException("Call Connect() first.");
            string version = string.Empty;
            double versionNumber = 0.0;
            if (_sap.GetVersion(ref version, ref versionNumber) != 0) return "ETABS";
            if (!string.IsNullOrWhiteSpace(version))
                return version + " " + versionNumber.ToString("0.###", CultureInfo.InvariantCulture);
            return "ETABS " + versionNumber.ToString("0.###", CultureInfo.InvariantCulture);
        }

        public void NewBlankWithRetries(eUnits units, int tries = 6)
        {
            if (_sap == null) throw new InvalidOperationException("Call Connect() first.");
            Exception lastEx = null;

            for (int i = 0; i < tries; i++)
            {
                try
                {
                    int ret = -1;
                    // The fallback units apply only when the call throws. A nonzero return code is
                    // handled by the retry loop instead.
                    try { ret = _sap.InitializeNewModel(units); }
                    catch { ret = _sap.InitializeNewModel(eUnits.kip_in_F); }
                    if (ret != 0) throw new InvalidOperationException("InitializeNewModel failed (code " + ret + ").");

                    ret = _sap.File.NewBlank();
                    if (ret != 0) throw new InvalidOperationException("File.NewBlank failed (code " + ret + ").");

                    return;
                }
                catch (Exception ex)
                {
                    // After a failed attempt, waits 750 ms and then up to 30 s for readiness
                    // before retrying. Readiness errors are ignored, and after the last try the
                    // final error is rethrown as the inner exception.
                    lastEx = ex;
                    Thread.Sleep(750);
                    try { WaitUntilReady(30000); } catch { }
                }
            }

            throw new InvalidOperationException(
                "Failed to initialize NewBlank ETABS model after retries. Last error: " + lastEx.Message,
                lastEx);
        }

        public void ExportModel(ExportModel model, EtabsExportOptions opt)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (opt == null) throw new ArgumentNullException("opt");
            if (_sap == null) throw new InvalidOperationException("Call Connect() first.");

            // The seed is opened before the exporter runs, so objects are written into the seed
            // document rather than into whatever model is open.
            WaitUntilReady(60000);
            if (opt.ModelMode == EtabsModelMode.SeedModel)
                OpenSeedModel(opt.SeedModelPath, opt.SeedSaveAsPath);

            EtabsExporter.ExportIntoSapModel(_sap, model, opt);
        }

        public void SteelDeckSaveAnalyze(string folder, string fileName, bool closeWhenDone)
        {
            if (_sap == null) throw new InvalidOperationException("Call Connect() first.");
            Directory.CreateDirectory(folder);
            string full = Path.Combine(folder, fileName);

            Check(_sap.InitializeNewModel(eUnits.kip_in_F), "InitializeNewModel");
            // Each step goes through Check, so the first nonzero return code throws and later
            // steps do not run.
            Check(_sap.File.NewSteelDeck(
                4, 12, 12,
                4, 4,
                24, 24
            ), "File.NewSteelDeck");

            Check(_sap.File.Save(full), "File.Save");
            Check(_sap.Analyze.RunAnalysis(), "Analyze.RunAnalysis");
        }

        public void Dispose()
        {
            // The model reference is released before the application object it came from.
            Release(ref _sap);
            Release(ref _etabs);
        }

        private static void Check(int ret, string call)
        {
            if (ret != 0) throw new Exception(call + " failed: " + ret);
        }

        private static void Release<T>(ref T obj) where T : class
        {
            if (obj == null) return;
            // FinalReleaseComObject drops every runtime wrapper reference at once. Errors are
            // swallowed so that Dispose never throws.
            try { Marshal.FinalReleaseComObject(obj); } catch { }
            obj = null;
        }

        public void OpenSeedModel(string seedEdbPath, string saveAsPathOrNull = null)
        {
            if (_sap == null) throw new InvalidOperationException("Call Connect() first.");
            if (string.IsNullOrWhiteSpace(seedEdbPath)) throw new ArgumentNullException("seedEdbPath");
            if (!File.Exists(seedEdbPath)) throw new FileNotFoundException("Seed ETABS model not found.", seedEdbPath);

            WaitUntilReady(60000);
            int ret = _sap.File.OpenFile(seedEdbPath);
            if (ret != 0)
                throw new InvalidOperationException("File.OpenFile failed (code " + ret + "). Path=" + seedEdbPath);

            // The optional save-as path has its folder created first, and a failed save stops the
            // export.
            if (!string.IsNullOrWhiteSpace(saveAsPathOrNull))
            {
                string dir = Path.GetDirectoryName(saveAsPathOrNull);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                ret = _sap.File.Save(saveAsPathOrNull);
                if (ret != 0)
                    throw new InvalidOperationException("File.Save failed (code " + ret + "). Path=" + saveAsPathOrNull);
            }
        }

        public void CloseEtabs(bool saveOnExit)
        {
            if (_etabs == null) throw new InvalidOperationException("ETABS is not connected.");
            // Any error from ApplicationExit is ignored, so this method throws only when there is
            // no connection.
            try { _etabs.ApplicationExit(saveOnExit); } catch { }
        }
    }
}
