/*
 * Defines the nested data types that `MainWindow` uses to save and restore its state, plus a few
 * helpers for result data. `FemBeamProjectDto` is the root of a project file and collects inputs,
 * loads, combinations, material, report settings, cached results and joint state.
 * `RecentFilesStore` keeps a short list of recently used paths in a plain text file under the
 * user's application data folder. `ReportCoverDto` copies cover fields to and from a view model by
 * looking its properties up by name through reflection. The canvas DTOs hold view transforms and
 * editor settings, and `CanvasMatrixDto` cleans non-finite numbers on the way in and out.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

using System.Runtime.Serialization.Json;

using FemBeam;
using FemBeam.BeamGeometry;
using FemBeam.Analysis;
using Newtonsoft.Json.Linq;
using IxneLia.Common;
using FemBeam.CoreModel;
using FemBeam.TemporaryStructures;
using FemBeam.Design;
using FemBeam.Reporting;


namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider
    {
        /// <summary>
        /// Holds only fields and has no logic, so whatever fills and reads it must keep each group
        /// of arrays consistent in length and order.
        /// </summary>
        private sealed class EnvelopeCache
        {
            public double[] Xw, Wmin, Wmax;
            public double[] Xv, Vmin, Vmax;
            public double[] Xm, Mmin, Mmax;

            // Active combination names driving each envelope curve
            public string[] WminComb, WmaxComb, VminComb, VmaxComb, MminComb, MmaxComb;

            public int[] RnodeIdx;
            public double[] Rmin, Rmax;
            public double[] MRmin, MRmax;

            public string DeflectionSlsScopeKey;

        }

        /// <summary>
        /// The parameterless constructor leaves `Name`, `X` and `M` null, while the three-argument
        /// constructor never does.
        /// </summary>
        private sealed class CombinationCurve
        {
            public string Name;
            public double[] X;
            public double[] M;

            public CombinationCurve()
            {
            }

            public CombinationCurve(string name, double[] x, double[] m)
            {
                // Null arguments are swapped for an empty string or empty arrays, so a curve built
                // this way can be iterated without null checks.
                Name = name ?? "";
                X = x ?? Array.Empty<double>();
                M = m ?? Array.Empty<double>();
            }
        }

        /// <summary>
        /// Plain holder with no logic that pairs a bar with the start and end positions the caller
        /// assigns.
        /// </summary>
        private sealed class BarOverlap
        {
            public ExportBar Bar;
            public double GlobalStart;
            public double GlobalEnd;
        }

        /// <summary>
        /// Treats two doubles as equal when they differ by at most `_tol`; with a tolerance of
        /// 1e-6, 1.0 and 1.0000005 compare equal.
        /// </summary>
        private sealed class DoubleTolComparer : IEqualityComparer<double>
        {
            private readonly double _tol;

            public DoubleTolComparer(double tol)
            {
                _tol = tol;
            }

            public bool Equals(double a, double b)
            {
                return Math.Abs(a - b) <= _tol;
            }

            /// <summary>
            /// Two values that `Equals` calls equal must get the same hash, and a range test cannot
            /// be bucketed exactly, so every value gets 0. Hashed lookups then fall back to calling
            /// `Equals` against every stored entry.
            /// </summary>
            public int GetHashCode(double x)
            {
                return 0;
            }
        }

        /// <summary>
        /// Stores the list as one path per line in a text file. `Load` and `Save` both trim
        /// entries, skip blanks, drop case-insensitive duplicates (the first one wins) and stop at
        /// `_max`. Any I/O error is swallowed, so callers never see an exception.
        /// </summary>
        internal sealed class RecentFilesStore
        {
            private readonly string _folderName;
            private readonly string _fileName;
            private readonly int _max;

            public RecentFilesStore(string appFolderName, string fileName, int maxItems)
            {
                // Blank names fall back to the defaults, and `maxItems` is clamped to at least 1,
                // so 0 or -5 both give a one-item list.
                _folderName = string.IsNullOrWhiteSpace(appFolderName) ? "FemBeam" : appFolderName.Trim();
                _fileName = string.IsNullOrWhiteSpace(fileName) ? "recent.txt" : fileName.Trim();
                _max = Math.Max(1, maxItems);
            }

            /// <summary>
            /// A missing file or any failure while reading gives an empty list. Otherwise the file
            /// order is kept, and `Add` writes that order with the newest entry first.
            /// </summary>
            public List<string> Load()
            {
                try
                {
                    string p = GetStorePath();
                    if (!File.Exists(p))
                        return new List<string>();

                    string[] lines = File.ReadAllLines(p);
                    List<string> result = new List<string>();

                    for (int i = 0; i < lines.Length; i++)
                    {
                        string s = (lines[i] ?? "").Trim();
                        if (s.Length == 0) continue;
                        // The duplicate check ignores case, so "C:\A.fbp" and "c:\a.fbp" count as
                        // one path, and the one that appears first is kept.
                        if (result.Contains(s, StringComparer.OrdinalIgnoreCase)) continue;

                        result.Add(s);
                        if (result.Count >= _max)
                            break;
                    }

                    return result;
                }
                catch
                {
                    return new List<string>();
                }
            }

            /// <summary>
            /// A null list is treated as empty, so the file is rewritten with no lines instead of
            /// being deleted.
            /// </summary>
            public void Save(List<string> orderedPaths)
            {
                if (orderedPaths == null)
                    orderedPaths = new List<string>();

                try
                {
                    string p = GetStorePath();
                    // The folder is created first because `File.WriteAllLines` does not create
                    // missing directories.
                    EnsureFolderExists(Path.GetDirectoryName(p));

                    List<string> toWrite = new List<string>();

                    for (int i = 0; i < orderedPaths.Count; i++)
                    {
                        string s = (orderedPaths[i] ?? "").Trim();
                        if (s.Length == 0) continue;
                        if (toWrite.Contains(s, StringComparer.OrdinalIgnoreCase)) continue;

                        toWrite.Add(s);
                        if (toWrite.Count >= _max)
                            break;
                    }

                    // Replaces the whole file, so whatever is not in `toWrite` is gone after this
                    // call.
                    File.WriteAllLines(p, toWrite.ToArray());
                }
                catch
                {
                    // keep silent
                }
            }

            /// <summary>
            /// Moves `path` to the front: with [A, B, C] and a limit of 3, `Add("b")` removes B
            /// without regard to case and gives [b, A, C]. `Add("D")` gives [D, A, B, C], which is
            /// cut to [D, A, B].
            /// </summary>
            public void Add(string path)
            {
                if (string.IsNullOrWhiteSpace(path))
                    return;

                // Every call reads the file again rather than using an in-memory copy, so the file
                // is the only state the store relies on.
                List<string> items = Load();

                items.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                items.Insert(0, path);

                if (items.Count > _max)
                    items = items.Take(_max).ToList();

                Save(items);
            }

            /// <summary>
            /// Removes every entry equal to `path` without regard to case and then writes the rest
            /// back in their existing order.
            /// </summary>
            public void Remove(string path)
            {
                if (string.IsNullOrWhiteSpace(path))
                    return;

                List<string> items = Load();
                items.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                Save(items);
            }

            /// <summary>
            /// Deletes the file instead of writing an empty one; a file that is already missing is
            /// not an error.
            /// </summary>
            public void Clear()
            {
                try
                {
                    string p = GetStorePath();
                    if (File.Exists(p))
                        File.Delete(p);
                }
                catch
                {
                    // keep silent
                }
            }

            /// <summary>
            /// The path is rebuilt on each call from the current user's ApplicationData folder plus
            /// the folder and file names fixed in the constructor.
            /// </summary>
            private string GetStorePath()
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, _folderName, _fileName);
            }

            private static void EnsureFolderExists(string folder)
            {
                if (string.IsNullOrWhiteSpace(folder))
                    return;

                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// When built with the parameterless constructor, any property that is never assigned keeps
        /// the initial value set here. Nullable flags let a reader tell a value that was never
        /// stored apart from false or zero.
        /// </summary>
        private sealed class FemBeamProjectDto
        {
            public int? AutoCombinationMode { get; set; }
            /// <summary>
            /// A freshly created DTO carries version 12 unless a loaded value overwrites it.
            /// </summary>
            public int SchemaVersion { get; set; } = 12;
            /// <summary>
            /// Set when the object is constructed, so it records creation time unless the caller
            /// overwrites it.
            /// </summary>
            public DateTime SavedUtc { get; set; } = DateTime.UtcNow;

            public List<SpanProfileRow> SpanProfiles { get; set; } = new List<SpanProfileRow>();
            public double MaxElementLength { get; set; } = 0.5;

            public List<SupportInput> Supports { get; set; } = new List<SupportInput>();
            public List<PointLoadInput> PointLoads { get; set; } = new List<PointLoadInput>();
            public List<DistLoadInput> DistLoads { get; set; } = new List<DistLoadInput>();
            public List<SimpleUdlInput> SimpleUdls { get; set; } = new List<SimpleUdlInput>();
            public List<FloorLoads.FloorSlabModel> FloorSlabs { get; set; } = new List<FloorLoads.FloorSlabModel>();
            public List<FloorLoads.TransverseBeamModel> FloorTransverseBeams { get; set; } = new List<FloorLoads.TransverseBeamModel>();
            public List<FloorLoads.FloorPointLoadModel> FloorPointLoads { get; set; } = new List<FloorLoads.FloorPointLoadModel>();
            public List<FloorLoads.FloorLineLoadModel> FloorLineLoads { get; set; } = new List<FloorLoads.FloorLineLoadModel>();
            public List<FloorLoads.FloorAreaLoadModel> FloorAreaLoads { get; set; } = new List<FloorLoads.FloorAreaLoadModel>();
            public List<FloorLoads.FloorLoadSet> FloorLoadSets { get; set; } = new List<FloorLoads.FloorLoadSet>();
            public List<FloorLoads.SlabProp> SlabProps { get; set; } = new List<FloorLoads.SlabProp>();
            public List<FemBeam.CoreModel.LoadCase> LoadCases { get; set; } = new List<FemBeam.CoreModel.LoadCase>();
            public List<FemBeam.CoreModel.LoadCombination> LoadCombinations { get; set; } = new List<FemBeam.CoreModel.LoadCombination>();
            public List<FemBeam.CoreModel.LcmwCustomPresetDefinition> LcmwCustomPresets { get; set; } = new List<FemBeam.CoreModel.LcmwCustomPresetDefinition>();
            public List<StoredCombinationSet> StoredCombinationSets { get; set; } = new List<StoredCombinationSet>();
            public bool? LockCombinationsFromAutoUpdate { get; set; }
            public FemBeam.Preferences.DesignBasisSettings DesignBasis { get; set; }
            public bool IncludeSelfWeightFromMaterialSections { get; set; }
            public string BeamSolver { get; set; }
            public bool? FloorEditorReplaceExistingLoads { get; set; }
            public bool? FloorEditorShowEquivalentLoads { get; set; }
            public string ActiveStoredCombinationSetName { get; set; }
            public MaterialStateDto Materials { get; set; } = new MaterialStateDto();
            public double SlsLimit_L_over_delta { get; set; } = 300.0;
            public MainWindow.SlsDeflectionSituation SlsSituation { get; set; }

            public MainWindow.PersistenceExtrasDto Extras { get; set; }

            public AdvancedDesignComputeSettingsSnapshot AdvancedDesignComputeSettings { get; set; } = new AdvancedDesignComputeSettingsSnapshot();
            public bool? AdvancedDesignTopFlangeRestrainedSaggingNoLtb { get; set; }
            public List<AdvancedDesignReportRow> AdvancedDesignRows { get; set; } = new List<AdvancedDesignReportRow>();
            public List<AdvancedDesignSpanLtbInputSnapshot> AdvancedDesignSpanLtb { get; set; } = new List<AdvancedDesignSpanLtbInputSnapshot>();
            /// <summary>
            /// Defaults to `DateTime.MinValue`, so a fresh DTO's cache stamp is earlier than any
            /// real timestamp it is compared with.
            /// </summary>
            public DateTime AdvancedDesignCacheUtc { get; set; } = DateTime.MinValue;
            public List<UlsPerSpanCacheRow> UlsPerSpanCacheRows { get; set; } = new List<UlsPerSpanCacheRow>();
            /// <summary>
            /// Same `DateTime.MinValue` default as `AdvancedDesignCacheUtc`, paired here with
            /// `UlsPerSpanCacheRows`.
            /// </summary>
            public DateTime UlsPerSpanCacheUtc { get; set; } = DateTime.MinValue;
            public string UlsPerSpanGoverningInfo { get; set; }
            public List<ReportMetaField> ReportMetaFields { get; set; } = new List<ReportMetaField>();
            public string ReportLogoPath { get; set; }
            public bool ReportShowCombinationBestEffortNote { get; set; } = true;
            public bool ReportNewPagePerChapter { get; set; } = false;
            public bool ReportIncludeZeroFactorTermsInExpressions { get; set; } = false;
            public bool? ReportIncludeJointDesignSummary { get; set; }
            public bool? ReportIncludeDetailedJointCalculations { get; set; }
            public string ReportCombinationNameStyle { get; set; }
            public string ReportDetailLevel { get; set; }
            public string ReportSummaryVisualPreference { get; set; }
            /// <summary>
            /// Keys compare with `StringComparer.Ordinal`, so they are case-sensitive, and `JToken`
            /// values can hold any JSON shape.
            /// </summary>
            public Dictionary<string, JToken> ReportCoverProps { get; set; } = new Dictionary<string, JToken>(StringComparer.Ordinal);

            public List<SteelProfile> ReferencedProfiles { get; set; } = new List<SteelProfile>();
            public List<SteelProfile> CustomHattProfiles { get; set; } = new List<SteelProfile>();

            public List<SteelProfile> CustomProfiles { get; set; } = new List<SteelProfile>();

            public TeklaImportSessionDto TeklaImportSession { get; set; }

            /// <summary>
            /// Starts as a new, empty joint state, so the property is not null until something
            /// assigns null to it.
            /// </summary>
            public FemBeam.Design.JointDesignProjectState Joints { get; set; }
                = new FemBeam.Design.JointDesignProjectState();

        }

        /// <summary>
        /// Small serializable snapshot of one calculated ULS row (per span profile).
        /// Enough to repopulate the grid immediately without forcing a summary re-run.
        /// </summary>
        public sealed class UlsPerSpanCacheRow
        {
            public int SpanIndex { get; set; }
            public string ProfileName { get; set; }
            public string CombinationName { get; set; }
            /// <summary>
            /// Results are nullable, so a row can show a missing value instead of a misleading
            /// zero.
            /// </summary>
            public double? MEd_kNm { get; set; }
            public double? MRd_kNm { get; set; }
            public double? MbRd_kNm { get; set; }
            public double? EtaM { get; set; }
            public double? EtaLT { get; set; }
            public double? VEd_kN { get; set; }
            public double? VRd_kN { get; set; }
            public double? EtaV { get; set; }
            public double? EtaMax { get; set; }
            public string ResultState { get; set; }
            public string ResultText { get; set; }
            public string ResultToolTip { get; set; }
        }

        /// <summary>
        /// The partial factors default to 1.0 here, whereas `MaterialLibraryDto` starts at 1.05,
        /// 1.05 and 1.25.
        /// </summary>
        private sealed class MaterialStateDto
        {
            public List<SteelMaterial> MaterialOptions { get; set; } = new List<SteelMaterial>();
            public string SelectedMaterialName { get; set; }
            public double DesignGammaM0 { get; set; } = 1.0;
            public double DesignGammaM1 { get; set; } = 1.0;
            public double DesignGammaM2 { get; set; } = 1.0;
        }

        /// <summary>Shared user material library (project and application scope).</summary>
        public sealed class MaterialLibraryDto
        {
            public List<SteelMaterial> Materials { get; set; } = new List<SteelMaterial>();
            public string SelectedMaterialName { get; set; }
            public double GammaM0 { get; set; } = 1.05;
            public double GammaM1 { get; set; } = 1.05;
            public double GammaM2 { get; set; } = 1.25;
        }

        // --- Report cover DTOs ---

        public sealed class ReportCoverDto
        {
            public string ProjectNumber { get; set; }
            public string ProjectName { get; set; } 

            // IMPORTANT: use the EXACT XAML property name
            public string CalculationDescription { get; set; }

            public string DesignedBy { get; set; }
            public string ControlledBy { get; set; }

            // ISO string for roundtrip stability (optional)
            public string DateIso { get; set; }

            public string LogoPath { get; set; }

            /// <summary>
            /// Reads the view model only through reflection by property name, so any object type
            /// works and unknown names are simply skipped. A null view model gives an empty DTO.
            /// </summary>
            public static ReportCoverDto FromVm(ReportCoverInfoVm vm)
            {
                if (vm == null) return new ReportCoverDto();

                ReportCoverDto dto = new ReportCoverDto
                {
                    ProjectNumber = GetString(vm, "ProjectNumber"),
                    ProjectName = GetString(vm, "ProjectName"),
                    CalculationDescription = GetString(vm, "CalculationDescription", "Description", "CalcDescription"),
                    DesignedBy = GetString(vm, "DesignedBy"),
                    ControlledBy = GetString(vm, "ControlledBy"),
                    LogoPath = GetString(vm, "LogoPath")

                };

                // A typed date is stored in invariant "yyyy-MM-dd" form. Failing that, the text
                // from `DateText` or `Date` is kept as it is, and a blank value leaves `DateIso`
                // null.
                DateTime? dt = GetDateTime(vm, "Date");
                if (dt != null)
                    dto.DateIso = dt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                else
                {
                    string ds = GetString(vm, "DateText", "Date");
                    if (!string.IsNullOrWhiteSpace(ds))
                        dto.DateIso = ds;
                }

                return dto;

            }

            /// <summary>
            /// `SetString` turns any null field into "", so applying a fresh DTO clears text on the
            /// view model. A blank `DateIso` leaves the date unchanged.
            /// </summary>
            public void ApplyToVm(ReportCoverInfoVm vm)
            {
                if (vm == null) return;

                SetString(vm, ProjectNumber, "ProjectNumber");
                SetString(vm, ProjectName, "ProjectName");

                SetString(vm, CalculationDescription,
                    "CalculationDescription",
                    "Description",
                    "CalcDescription");

                SetString(vm, DesignedBy, "DesignedBy");
                SetString(vm, ControlledBy, "ControlledBy");

                if (!string.IsNullOrWhiteSpace(DateIso))
                {
                    // The text is parsed with the invariant culture. A parsed date goes to a
                    // `DateTime` or `DateTime?` property called `Date` if one can be written.
                    // Otherwise it is stored as text, and text that does not parse is also stored
                    // as text.
                    if (DateTime.TryParse(DateIso, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                    {
                        if (!SetDateTime(vm, dt, "Date"))
                            SetString(vm, DateIso, "DateText", "Date"); // if Date is your string, this works
                    }
                    else
                    {
                        SetString(vm, DateIso, "DateText", "Date");
                    }
                }

                SetString(vm, LogoPath, "LogoPath");
                // Runs after `LogoPath` is set. A blank or missing file yields a null image, so
                // the logo is cleared rather than left stale.
                TrySetLogoImage(vm, LogoPath);
            }

            /// <summary>
            /// Looks for a writable property called `LogoImage`. Any exception, for example from a
            /// property type that cannot take a bitmap, is swallowed and leaves the view model as
            /// it was.
            /// </summary>
            private static void TrySetLogoImage(object vm, string path)
            {
                try
                {
                    System.Windows.Media.Imaging.BitmapSource bmp = LoadBitmapNoLock(path);

                    PropertyInfo p = vm.GetType().GetProperty("LogoImage",
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance);

                    if (p != null && p.CanWrite)
                        p.SetValue(vm, bmp, null);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Returns null for a blank or missing path and on any load error, including a relative
            /// path that the absolute `Uri` rejects.
            /// </summary>
            private static System.Windows.Media.Imaging.BitmapSource LoadBitmapNoLock(string path)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(path)) return null;
                    if (!File.Exists(path)) return null;

                    System.Windows.Media.Imaging.BitmapImage bi = new System.Windows.Media.Imaging.BitmapImage();
                    bi.BeginInit();
                    // `OnLoad` decodes the whole file during `EndInit`, so the file can be
                    // replaced or deleted while the image is shown.
                    bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; // no file lock
                    bi.UriSource = new Uri(path, UriKind.Absolute);
                    bi.EndInit();
                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that created it.
                    bi.Freeze();
                    return bi;
                }
                catch
                {
                    return null;
                }
            }


            /// <summary>
            /// Returns the first property in `names` that exists and is non-null. An empty string
            /// counts as a value and stops the search. Other types go through `Convert.ToString`,
            /// which uses the current culture.
            /// </summary>
            private static string GetString(object obj, params string[] names)
            {
                if (obj == null || names == null) return null;

                Type t = obj.GetType();
                for (int i = 0; i < names.Length; i++)
                {
                    PropertyInfo p = t.GetProperty(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p == null) continue;

                    object v = p.GetValue(obj, null);
                    if (v == null) continue;

                    return (v as string) ?? Convert.ToString(v);
                }
                return null;
            }

            /// <summary>
            /// Writes only the first name that is a writable `string` property and then stops, so
            /// later names are fallbacks, not extra targets.
            /// </summary>
            private static void SetString(object obj, string value, params string[] names)
            {
                if (obj == null || names == null) return;

                Type t = obj.GetType();
                for (int i = 0; i < names.Length; i++)
                {
                    PropertyInfo p = t.GetProperty(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p == null) continue;
                    if (!p.CanWrite) continue;
                    if (p.PropertyType != typeof(string)) continue;

                    p.SetValue(obj, value ?? "", null);
                    return;
                }
            }

            /// <summary>
            /// Accepts a `DateTime`, a `DateTime?` with a value, or a string that parses with the
            /// invariant culture. Properties that are null or cannot be parsed pass the search on
            /// to the next name.
            /// </summary>
            private static DateTime? GetDateTime(object obj, params string[] names)
            {
                if (obj == null || names == null) return null;

                Type t = obj.GetType();
                for (int i = 0; i < names.Length; i++)
                {
                    PropertyInfo p = t.GetProperty(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p == null) continue;

                    object v = p.GetValue(obj, null);
                    if (v == null) continue;

                    if (v is DateTime) return (DateTime)v;

                    if (v is DateTime?)
                    {
                        DateTime? dt = (DateTime?)v;
                        if (dt != null) return dt.Value;
                    }

                    string s = v as string;
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        DateTime parsed;
                        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                            return parsed;
                    }
                }
                return null;
            }

            /// <summary>
            /// Returns true only when it has written a `DateTime` or `DateTime?` property.
            /// `ApplyToVm` uses a false result to fall back to storing the date as text.
            /// </summary>
            private static bool SetDateTime(object obj, DateTime value, params string[] names)
            {
                if (obj == null || names == null) return false;

                Type t = obj.GetType();
                for (int i = 0; i < names.Length; i++)
                {
                    PropertyInfo p = t.GetProperty(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p == null) continue;
                    if (!p.CanWrite) continue;

                    if (p.PropertyType == typeof(DateTime))
                    {
                        p.SetValue(obj, value, null);
                        return true;
                    }

                    if (p.PropertyType == typeof(DateTime?))
                    {
                        p.SetValue(obj, value, null);
                        return true;
                    }
                }
                return false;
            }

        }

        public sealed class SlsSettingsDto
        {
            /// <summary>
            /// These defaults apply when the object is created; the project DTO's own
            /// `SlsLimit_L_over_delta` starts at 300 instead.
            /// </summary>
            public string Situation { get; set; } = "QuasiPermanent";
            public double Limit_L_over_delta { get; set; } = 250.0;
            public bool UseCamber { get; set; } = false;
        }

        /// <summary>
        /// Each part of the matrix defaults to the identity, so a DTO with no values set gives an
        /// untransformed view.
        /// </summary>
        public sealed class CanvasMatrixDto
        {
            public double M11 { get; set; } = 1.0;
            public double M12 { get; set; }
            public double M21 { get; set; }
            public double M22 { get; set; } = 1.0;
            public double OffsetX { get; set; }
            public double OffsetY { get; set; }

            /// <summary>
            /// Any NaN or infinite part is stored as its identity value: 1 for the diagonal, 0 for
            /// shear and offsets.
            /// </summary>
            public static CanvasMatrixDto FromMatrix(Matrix m)
            {
                return new CanvasMatrixDto
                {
                    M11 = SafeFinite(m.M11, 1.0),
                    M12 = SafeFinite(m.M12, 0.0),
                    M21 = SafeFinite(m.M21, 0.0),
                    M22 = SafeFinite(m.M22, 1.0),
                    OffsetX = SafeFinite(m.OffsetX, 0.0),
                    OffsetY = SafeFinite(m.OffsetY, 0.0)
                };
            }

            /// <summary>
            /// Cleans non-finite parts again and also resets a diagonal scale below 1e-9 to 1. For
            /// example, an `M11` of 5e-10 comes back as 1.0, so a saved zoom of zero does not
            /// collapse the view.
            /// </summary>
            public Matrix ToMatrix()
            {
                double m11 = SafeFinite(M11, 1.0);
                double m22 = SafeFinite(M22, 1.0);
                if (Math.Abs(m11) < 1e-9) m11 = 1.0;
                if (Math.Abs(m22) < 1e-9) m22 = 1.0;

                return new Matrix(
                    m11,
                    SafeFinite(M12, 0.0),
                    SafeFinite(M21, 0.0),
                    m22,
                    SafeFinite(OffsetX, 0.0),
                    SafeFinite(OffsetY, 0.0));
            }

            private static double SafeFinite(double value, double fallback)
            {
                return (double.IsNaN(value) || double.IsInfinity(value)) ? fallback : value;
            }
        }

        public sealed class MainCanvasStateDto
        {
            /// <summary>
            /// Nullable, so a DTO may carry no saved transform at all.
            /// </summary>
            public CanvasMatrixDto PlotMatrix { get; set; }
            public double? SketchOverlayLeft { get; set; }
            public double? SketchOverlayTop { get; set; }
            public bool DisplayOptionsCollapsed { get; set; }
            public string ShearMaxLegendVerticalMode { get; set; }
            public string MomentMaxLegendVerticalMode { get; set; }
            public double? ShearMaxLegendOffsetX { get; set; }
            public double? ShearMaxLegendOffsetY { get; set; }
            public double? MomentMaxLegendOffsetX { get; set; }
            public double? MomentMaxLegendOffsetY { get; set; }
            /// <summary>
            /// Keys compare with `StringComparer.Ordinal`, so they match only with exactly the same
            /// case.
            /// </summary>
            public Dictionary<string, double> LoadObjectVerticalOffsets { get; set; } = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Almost every member is nullable, so a reader can tell a setting that was never saved
        /// apart from a real zero or false.
        /// </summary>
        public sealed class FloorLayoutCanvasStateDto
        {
            public CanvasMatrixDto ViewMatrix { get; set; }
            public double? ViewXMin_m { get; set; }
            public double? ViewYMin_m { get; set; }
            public double? ViewXMax_m { get; set; }
            public double? ViewYMax_m { get; set; }
            public double? FittedViewYMax_m { get; set; }
            public double? Scale { get; set; }
            public double? OffsetX { get; set; }
            public double? OffsetY { get; set; }
            public double? CanvasWidth { get; set; }
            public double? CanvasHeight { get; set; }
            public string SelectedObjectKind { get; set; }
            public string SelectedObjectId { get; set; }

            public string GridDisplayMode { get; set; }
            public string SlabColorMode { get; set; }
            public string EquivalentLoadGroupingMode { get; set; }
            public bool? EquivalentLoadsPanelExpanded { get; set; }

            public bool? ShowEquivalentLoads { get; set; }
            public bool? ShowSlabInfoText { get; set; }

            public bool? ReplaceExistingLoads { get; set; }
            public bool? ApplyLoadSetToSlabs { get; set; }
            public bool? ApplySlabPropToSlabs { get; set; }

            public string SelectedLoadSetName { get; set; }
            public string SelectedExistingSlabLoadSetName { get; set; }
            public string SelectedSlabPropName { get; set; }

            public bool? NewSlabFillSpan { get; set; }
            public bool? NewSlabIsRectangular { get; set; }
            public string NewSlabTransferMode { get; set; }

            public double? NewSlabB_m { get; set; }
            public double? NewSlabL_m { get; set; }
            public double? NewSlabL1_m { get; set; }
            public double? NewSlabL2_m { get; set; }

            public double? NewSlabGk_kNpm2 { get; set; }
            public double? NewSlabQk_kNpm2 { get; set; }
            public double? NewSlabSk_kNpm2 { get; set; }
            public double? NewSlabShareToMain { get; set; }

            public double? NewPointLoadG_kN { get; set; }
            public double? NewPointLoadQ_kN { get; set; }
            public double? NewPointLoadS_kN { get; set; }
            public double? NewPointLoadDistributionFactor { get; set; }

            public double? NewLineLoadGStart_kN { get; set; }
            public double? NewLineLoadQStart_kN { get; set; }
            public double? NewLineLoadSStart_kN { get; set; }
            public double? NewLineLoadGEnd_kN { get; set; }
            public double? NewLineLoadQEnd_kN { get; set; }
            public double? NewLineLoadSEnd_kN { get; set; }
            public double? NewLineLoadDistributionFactor { get; set; }

            public bool? NewAreaLoadUseSlabGeometry { get; set; }
            public double? NewAreaLoadDistributionFactor { get; set; }
            public bool? NewAreaLoadLockPlanePointsToFirstThreeVertices { get; set; }

            public double? NewAreaP1G_kNpm2 { get; set; }
            public double? NewAreaP1Q_kNpm2 { get; set; }
            public double? NewAreaP1S_kNpm2 { get; set; }

            public double? NewAreaP2G_kNpm2 { get; set; }
            public double? NewAreaP2Q_kNpm2 { get; set; }
            public double? NewAreaP2S_kNpm2 { get; set; }

            public double? NewAreaP3G_kNpm2 { get; set; }
            public double? NewAreaP3Q_kNpm2 { get; set; }
            public double? NewAreaP3S_kNpm2 { get; set; }
        }
    }
}
