/*
 * Gathers project extras from the window into a PersistenceExtrasDto and writes them back when a
 * project is loaded. The extras are materials and partial factors, SLS settings, project-local
 * steel profiles, main and floor-layout canvas view state, load cases and combinations, and the
 * temporary-structure session. Capture first flushes any open temporary-structure window into
 * TemporaryStructureSessionState, so unsaved edits there are included. Apply handles each DTO
 * section only when it is non-null and finishes with named refresh calls. Many steps use
 * reflection inside empty catch blocks, so a failing step is skipped silently and the rest still
 * run. Main canvas state is applied at once and again at Loaded dispatcher priority, and stays
 * pending until a renderer exists.
 */
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.FrameEngine;
using FemBeam.Import;
using FemBeam.Rendering;
using FemBeam.TemporaryStructures.Input;
using FemBeam.TemporaryStructures.Results;
using FemBeam.TemporaryStructuresUi;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Point = System.Windows.Point;
using FE = FemBeam.FrameEngine;

namespace FemBeam
{
    public partial class MainWindow : Window, FemBeam.Design.IJointsShearProvider
    {
        /// <summary>
        /// Canvas state waiting to be applied. ApplyMainCanvasState sets it, and it is cleared only
        /// after an apply pass runs with _renderer non-null, so TryApplyPendingMainCanvasState can
        /// apply it again later.
        /// </summary>
        private MainCanvasStateDto _pendingMainCanvasState;
        /// <summary>
        /// Last stored floor-layout canvas state. Capture falls back to it when no live state comes
        /// from an open floor-to-beam-loads window.
        /// </summary>
        private FloorLayoutCanvasStateDto _persistedFloorLayoutCanvasState;
        /// <summary>
        /// Collapsed state of the display-options panel. Capture saves it, and
        /// ApplyMainCanvasStateCore restores it before the layout helpers run.
        /// </summary>
        private bool _displayOptionsCollapsed;
        #region Fields

        /// <summary>
        /// While this is null, every renderer-related step in capture and apply is skipped and
        /// pending canvas state is kept.
        /// </summary>
        private readonly BeamRenderer _renderer;
        /// <summary>
        /// Project-local profiles, kept unique by Profilnr through RegisterCustomProfile and saved
        /// as the CustomProfiles section.
        /// </summary>
        private readonly List<SteelProfile> _customProfiles = new List<SteelProfile>();

        /// <summary>
        /// View transform of the main plot. It is saved as PlotMatrix, and identity is the fallback
        /// when conversion fails.
        /// </summary>
        private Matrix _canvasMatrix = Matrix.Identity;

        #endregion

        // =========================
        //  LOAD CASES / COMBINATIONS / MATERIAL / SLS
        // =========================

        public SlsDeflectionSituation SlsSituation { get; set; } = SlsDeflectionSituation.QuasiPermanent;
        /// <summary>
        /// Span-to-deflection ratio. With the default 250, a 5000 mm span allows 5000 / 250 = 20 mm
        /// deflection.
        /// </summary>
        public double SlsLimit_L_over_delta { get; set; } = 250.0;

        #region Persistence helpers

        /// <summary>
        /// Refills DesignUlsSpanChecks from cached rows without knowing the row type at compile
        /// time. The collection is cleared first, even when rows is null or empty, so an empty
        /// cache leaves an empty grid.
        /// </summary>
        private void RestoreUlsPerSpanCacheRows_BestEffort(List<UlsPerSpanCacheRow> rows)
        {
            var options = DesignUlsSpanChecks;
            if (options == null) return;

            // If Clear throws, nothing is restored. This avoids appending cached rows to stale
            // ones.
            try { options.Clear(); } catch { return; }

            if (rows == null || rows.Count == 0) return;

            var optionsType = options.GetType();
            Type rowType = null;

            try
            {
                if (optionsType.IsGenericType)
                {
                    var args = optionsType.GetGenericArguments();
                    // The row type is the first generic argument of the collection type. A
                    // non-generic collection leaves rowType null and the method stops.
                    rowType = args[0];
                }
            }
            catch { }

            if (rowType == null) return;

            // Add is looked up by name. If several public Add overloads exist, GetMethod throws an
            // AmbiguousMatchException, which the method does not catch.
            var addMethod = optionsType.GetMethod("Add");
            if (addMethod == null) return;

            foreach (var r in rows)
            {
                if (r == null) continue;

                object item = null;
                // The row type needs a parameterless constructor. Rows that cannot be created are
                // skipped one by one, and the loop goes on.
                try { item = Activator.CreateInstance(rowType); } catch { item = null; }
                if (item == null) continue;

                // Each field is copied by name. A property the row type lacks, or one whose value
                // cannot be converted, is left at its default while the other fields are still
                // set.
                TrySetProp(item, "SpanIndex", r.SpanIndex);
                TrySetProp(item, "ProfileName", r.ProfileName);
                TrySetProp(item, "CombinationName", r.CombinationName);
                TrySetProp(item, "MEd_kNm", r.MEd_kNm);
                TrySetProp(item, "MRd_kNm", r.MRd_kNm);
                TrySetProp(item, "MbRd_kNm", r.MbRd_kNm);
                TrySetProp(item, "EtaM", r.EtaM);
                TrySetProp(item, "EtaLT", r.EtaLT);
                TrySetProp(item, "VEd_kN", r.VEd_kN);
                TrySetProp(item, "VRd_kN", r.VRd_kN);
                TrySetProp(item, "EtaV", r.EtaV);
                TrySetProp(item, "EtaMax", r.EtaMax);
                TrySetProp(item, "ResultState", r.ResultState);
                TrySetProp(item, "ResultText", r.ResultText);
                TrySetProp(item, "ResultToolTip", r.ResultToolTip);

                try
                {
                    // A failing Add drops only this row. The remaining rows are still added.
                    addMethod.Invoke(options, new object[] { item });
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Sets a property by name, including non-public ones. A value that already fits the
        /// property type is assigned as is. Otherwise an IConvertible value is converted with
        /// invariant culture to the type, or to its underlying type for nullables: an int 3 written
        /// to a double? property becomes 3.0. Read-only or missing properties, non-convertible
        /// values and conversion errors are ignored.
        /// </summary>
        private static void TrySetProp(object obj, string prop, object value)
        {
            if (obj == null) return;
            try
            {
                var pi = obj.GetType().GetProperty(prop, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi == null || !pi.CanWrite) return;
                if (value == null)
                {
                    pi.SetValue(obj, null, null);
                    return;
                }

                var target = pi.PropertyType;
                if (target.IsInstanceOfType(value))
                {
                    pi.SetValue(obj, value, null);
                    return;
                }

                var underlying = Nullable.GetUnderlyingType(target) ?? target;
                if (value is IConvertible)
                {
                    var conv = Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
                    pi.SetValue(obj, conv, null);
                }
            }
            catch
            {
            }
        }

        #region ULS/Utilisation cache helpers

        /// <summary>
        /// Finds the object bound to the per-span ULS grid by trying candidate member names in
        /// order. For each name it checks a property, then a field with a leading underscore, then
        /// a field with the bare name. The first non-null value wins, so earlier names take
        /// priority.
        /// </summary>
        private object TryGetUlsPerSpanGridItemsSource_BestEffort()
        {
            var names = new[]
            {
                "DesignUlsSpanChecks",
                "UlsPerSpanRows",
                "UlsPerSpanChecks",
                "UlsPerSpanDesignRows",
                "UlsDesignPerSpanRows",
                "UlsDesignRows_PerSpan",
                "UlsPerSpanUtilizationRows",
                "UlsPerSpanUtilization",
                "UlsPerSpanGridRows",
                "DesignUlsPerSpanRows"
            };

            try
            {
                var t = this.GetType();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                foreach (var n in names)
                {
                    var p = t.GetProperty(n, flags);
                    if (p != null)
                    {
                        var v = p.GetValue(this, null);
                        if (v != null) return v;
                    }

                    var f = t.GetField("_" + n, flags) ?? t.GetField(n, flags);
                    if (f != null)
                    {
                        var v = f.GetValue(this);
                        if (v != null) return v;
                    }
                }
            }
            catch
            {
            }

            // Null when no candidate exists, every candidate is null, or reflection throws partway
            // through the search.
            return null;
        }

        /// <summary>
        /// Adapts any object to a sequence of objects. Null and non-IEnumerable input give an empty
        /// sequence, and a string input yields its characters.
        /// </summary>
        private static IEnumerable<object> EnumerateObjects(object enumerable)
        {
            if (enumerable == null) yield break;
            var ie = enumerable as IEnumerable;
            if (ie == null) yield break;

            foreach (var x in ie)
                yield return x;
        }

        /// <summary>
        /// Reads the first usable int from a list of candidate property names. Non-int values are
        /// formatted with invariant culture and parsed: a long 5 gives 5, but a double 2.5 gives
        /// "2.5", which fails to parse, so the next name is tried.
        /// </summary>
        private static int? ReadIntProp(object obj, params string[] names)
        {
            if (obj == null) return null;
            try
            {
                var t = obj.GetType();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                foreach (var n in names)
                {
                    var pi = t.GetProperty(n, flags);
                    if (pi == null) continue;
                    var v = pi.GetValue(obj, null);
                    if (v == null) continue;

                    if (v is int i) return i;

                    int parsed;
                    // NumberStyles.Integer allows surrounding whitespace and a leading sign, but
                    // no decimal point or thousands separator.
                    if (int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                        return parsed;
                }
            }
            catch
            {
            }
            // Null also results when any getter throws, because the single try around the loop
            // ends the whole search.
            return null;
        }

        /// <summary>
        /// Reads the first usable double from candidate property names. double, float and decimal
        /// are widened directly. Other values, such as an int 7, are formatted and parsed with
        /// invariant culture to 7.0, and values that do not parse fall through to the next name.
        /// </summary>
        private static double? ReadDoubleProp(object obj, params string[] names)
        {
            if (obj == null) return null;
            try
            {
                var t = obj.GetType();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                foreach (var n in names)
                {
                    var pi = t.GetProperty(n, flags);
                    if (pi == null) continue;
                    var v = pi.GetValue(obj, null);
                    if (v == null) continue;

                    if (v is double d) return d;
                    if (v is float f) return (double)f;
                    if (v is decimal m) return (double)m;

                    double parsed;
                    if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                        return parsed;
                }
            }
            catch
            {
            }
            return null;
        }


        /// <summary>
        /// Unlike the int and double readers, this returns on the first non-null value found and
        /// does not try later names. Non-strings are formatted with invariant culture, so an int 12
        /// gives "12".
        /// </summary>
        private static string ReadStringProp(object obj, params string[] names)
        {
            if (obj == null) return null;
            try
            {
                var t = obj.GetType();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                foreach (var n in names)
                {
                    var pi = t.GetProperty(n, flags);
                    if (pi == null) continue;
                    var v = pi.GetValue(obj, null);
                    if (v == null) continue;

                    var s = v as string;
                    if (s != null) return s;

                    return Convert.ToString(v, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }
            return null;
        }


        /// <summary>
        /// Same assignment and conversion rules as TrySetProp, but a blank property name is
        /// rejected before any reflection.
        /// </summary>
        private static void WritePropIfExists(object obj, string name, object value)
        {
            if (obj == null || string.IsNullOrWhiteSpace(name)) return;
            try
            {
                var t = obj.GetType();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var pi = t.GetProperty(name, flags);
                if (pi == null || !pi.CanWrite) return;

                if (value == null)
                {
                    pi.SetValue(obj, null, null);
                    return;
                }

                var target = pi.PropertyType;
                if (target.IsInstanceOfType(value))
                {
                    pi.SetValue(obj, value, null);
                    return;
                }

                var underlying = Nullable.GetUnderlyingType(target) ?? target;
                if (value is IConvertible)
                {
                    var conv = Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
                    pi.SetValue(obj, conv, null);
                }
            }
            catch
            {
            }
        }

        #endregion


        /// <summary>
        /// Hands the floor-layout window the output of CloneFloorLayoutCanvasState rather than the
        /// stored field itself.
        /// </summary>
        internal FloorLayoutCanvasStateDto GetFloorLayoutCanvasStateForWindow()
        {
            return CloneFloorLayoutCanvasState(_persistedFloorLayoutCanvasState);
        }

        /// <summary>
        /// Stores the window's state through CloneFloorLayoutCanvasState instead of keeping the
        /// caller's instance.
        /// </summary>
        internal void UpdateFloorLayoutCanvasStateFromWindow(FloorLayoutCanvasStateDto state)
        {
            _persistedFloorLayoutCanvasState = CloneFloorLayoutCanvasState(state);
        }



        /// <summary>
        /// A null profile is ignored, and a second profile with an already registered Profilnr is
        /// not added.
        /// </summary>
        private void RegisterCustomProfile(SteelProfile p)
        {
            if (p == null) return;
            // nur projektlokale Katalogeinträge merken, ohne das globale SteelProfile-Katalogmodell zu verändern
            if (_customProfiles.Any(x => x != null && x.Profilnr == p.Profilnr)) return;
            _customProfiles.Add(p);
        }

        /// <summary>
        /// Builds the extras DTO from the current window state. Partial factors default to 1.0 when
        /// GetPropDoubleOrNull gives no value and then pass through SafeGamma. SLS values fall back
        /// to "QuasiPermanent" and 250. Null materials, load cases and combinations are dropped.
        /// </summary>
        private PersistenceExtrasDto CapturePersistenceExtras()
        {
            var ex = new PersistenceExtrasDto
            {
                Materials = new MaterialLibraryDto
                {
                    Materials = (MaterialOptions ?? new ObservableCollection<SteelMaterial>())
                        .Where(m => m != null)
                        .Select(m => m.Clone())
                        .ToList(),
                    SelectedMaterialName = SelectedMaterial != null ? SelectedMaterial.Name : null,
                    GammaM0 = SafeGamma(GetPropDoubleOrNull("DesignGammaM0").GetValueOrDefault(1.0)),
                    GammaM1 = SafeGamma(GetPropDoubleOrNull("DesignGammaM1").GetValueOrDefault(1.0)),
                    GammaM2 = SafeGamma(GetPropDoubleOrNull("DesignGammaM2").GetValueOrDefault(1.0))
                },
                ReportCover = ReportCoverDto.FromVm(ReportCoverVm)
            };

            // UseSlsCamber is read as a string and parsed. A null or non-boolean string leaves
            // useCamber false.
            bool useCamber = false;
            bool.TryParse(GetPropEnumOrString("UseSlsCamber"), out useCamber);

            ex.Sls = new SlsSettingsDto
            {
                Situation = GetPropEnumOrString("SlsSituation") ?? "QuasiPermanent",
                Limit_L_over_delta = GetPropDoubleOrNull("SlsLimit_L_over_delta").GetValueOrDefault(250.0),
                UseCamber = useCamber
            };

            ex.CustomProfiles = new CustomProfilesDto
            {
                Profiles = _customProfiles.Where(p => p != null).ToList()
            };

            // Main canvas plot state + overlay placement for recurring structures.
            ex.MainCanvas = CaptureMainCanvasState();
            // Live state from an open floor-layout window takes priority over the stored field, so
            // edits not yet pushed back through UpdateFloorLayoutCanvasStateFromWindow are still
            // saved.
            var liveFloorLayoutCanvasState = TryCaptureOpenFloorToBeamLoadsCanvasState();
            ex.FloorLayoutCanvas = CloneFloorLayoutCanvasState(liveFloorLayoutCanvasState ?? _persistedFloorLayoutCanvasState);

            ex.LoadCases = (LoadCases ?? new ObservableCollection<LoadCase>()).Where(c => c != null).ToList();
            // Combinations pass through CloneCombination, and nulls are filtered both before and
            // after it, so a null result from CloneCombination is not saved.
            ex.LoadCombinations = (LoadCombinations ?? new ObservableCollection<LoadCombination>())
                .Where(c => c != null)
                .Select(CloneCombination)
                .Where(c => c != null)
                .ToList();

            // Null when the temporary-structure session holds no input, no display options and no
            // label offsets.
            ex.TemporaryStructures = CaptureTemporaryStructurePersistence();

            return ex;
        }

        /// <summary>
        /// Applies a loaded extras DTO. A missing section leaves that part of the window unchanged,
        /// except the profiles section, which must also be non-empty. Refresh methods are invoked
        /// by name at the end, after all sections are in place.
        /// </summary>
        private void ApplyPersistenceExtras(PersistenceExtrasDto ex)
        {
            if (ex == null) return;

            // Materials
            if (ex.Materials != null)
            {
                // Replaces the materials collection with a new instance built from the stored
                // list, without null entries.
                MaterialOptions = new ObservableCollection<SteelMaterial>(
                    (ex.Materials.Materials ?? new List<SteelMaterial>()).Where(m => m != null).Select(m => m.Clone()));

                // The stored name is matched case-insensitively. A name with no match selects
                // null, while a blank name selects the first material, or null when the list is
                // empty.
                SelectedMaterial = (!string.IsNullOrWhiteSpace(ex.Materials.SelectedMaterialName))
                    ? MaterialOptions.FirstOrDefault(m => string.Equals(m.Name, ex.Materials.SelectedMaterialName, StringComparison.OrdinalIgnoreCase))
                    : MaterialOptions.FirstOrDefault();

                // partial gammas if MainWindow has them (best-effort)
                TrySetPropIfExists("DesignGammaM0", ex.Materials.GammaM0);
                // Gamma values are written by property name, so a window without these properties
                // keeps working.
                TrySetPropIfExists("DesignGammaM1", ex.Materials.GammaM1);
                TrySetPropIfExists("DesignGammaM2", ex.Materials.GammaM2);
            }

            if (ex.ReportCover != null)
            {
                ex.ReportCover.ApplyToVm(ReportCoverVm);
            }

            // SLS
            if (ex.Sls != null)
            {
                // Situation is stored as a string, so how it reaches the SlsSituation enum
                // property depends on TrySetPropIfExists.
                TrySetPropIfExists("SlsSituation", ex.Sls.Situation);
                TrySetPropIfExists("SlsLimit_L_over_delta", ex.Sls.Limit_L_over_delta);
                TrySetPropIfExists("UseSlsCamber", ex.Sls.UseCamber);

                // recompute serviceability checks
                TryInvokeIfExists("RecomputeServiceabilityChecks");
            }

            // project-local custom profiles
            if (ex.CustomProfiles != null && ex.CustomProfiles.Profiles != null && ex.CustomProfiles.Profiles.Count > 0)
            {
                // Each stored profile is merged into SteelProfiles only when no entry with the
                // same Profilnr exists. It is then registered as project-local, so the next save
                // writes it out again.
                foreach (var p in ex.CustomProfiles.Profiles)
                {
                    if (p == null) continue;

                    // merge into SteelProfiles catalog if missing
                    if (SteelProfiles != null && !SteelProfiles.Any(x => x != null && x.Profilnr == p.Profilnr))
                        SteelProfiles.Add(p);

                    RegisterCustomProfile(p);
                }
            }

            // Main canvas plot state + overlay placement
            if (ex.MainCanvas != null)
            {
                // Delegates to ApplyMainCanvasState, which applies immediately and once more after
                // loading.
                ApplyMainCanvasState(ex.MainCanvas);
            }

            if (ex.FloorLayoutCanvas != null)
            {
                // Only stored here. The floor-layout window reads it through
                // GetFloorLayoutCanvasStateForWindow.
                _persistedFloorLayoutCanvasState = CloneFloorLayoutCanvasState(ex.FloorLayoutCanvas);
            }

            // load cases / combinations
            if (ex.LoadCases != null && LoadCases != null)
            {
                // Cleared and refilled in place, so the existing collection instance is kept
                // rather than replaced. The section is skipped when LoadCases itself is null.
                LoadCases.Clear();
                foreach (var c in ex.LoadCases.Where(x => x != null))
                    LoadCases.Add(c);
            }

            if (ex.LoadCombinations != null && LoadCombinations != null)
            {
                // Each stored combination is added through CloneCombination, not as the
                // deserialized instance.
                LoadCombinations.Clear();
                foreach (var c0 in ex.LoadCombinations.Where(x => x != null))
                    LoadCombinations.Add(CloneCombination(c0));
            }
            if (ex.TemporaryStructures != null)
            {
                ApplyTemporaryStructurePersistence(ex.TemporaryStructures);
            }

            // best-effort refresh
            TryInvokeIfExists("RebuildLoadCasesWithAll");
            // Runs after load cases and combinations are restored, so the recalculation sees the
            // loaded set.
            TryInvokeIfExists("RequestRecalcAndDesignRefresh");
        }

        /// <summary>
        /// Flushes any open temporary-structure window first, then reads input, display options and
        /// label offsets from TemporaryStructureSessionState. Each read is guarded separately, so
        /// one failure nulls only that part.
        /// </summary>
        private TemporaryStructurePersistenceDto CaptureTemporaryStructurePersistence()
        {
            try { TryFlushOpenTemporaryStructureWindowToSession(); } catch { }

            TemporaryStructureInput input = null;
            TemporaryStructureDisplayOptions displayOptions = null;
            Dictionary<string, Point> labelOffsets = null;

            try { input = TemporaryStructureSessionState.GetLastInput(); } catch { }
            try { displayOptions = TemporaryStructureSessionState.GetLastDisplayOptions(); } catch { }
            try { labelOffsets = TemporaryStructureSessionState.GetLastLabelOffsets(); } catch { }

            bool hasLabelOffsets = labelOffsets != null && labelOffsets.Count > 0;
            // When the session holds nothing, null is returned and the section is left out of the
            // file.
            if (input == null && displayOptions == null && !hasLabelOffsets)
                return null;

            // LastCombinationName and SummaryText are read outside the try blocks and trimmed,
            // with blank text becoming null.
            var dto = new TemporaryStructurePersistenceDto
            {
                Input = input,
                DisplayOptions = displayOptions,
                LastCombinationName = SafeTrimToNull(TemporaryStructureSessionState.LastCombinationName),
                SummaryText = SafeTrimToNull(TemporaryStructureSessionState.SummaryText)
            };

            if (labelOffsets != null)
            {
                foreach (var kv in labelOffsets)
                {
                    // Offsets with a blank key are not saved.
                    if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                    dto.LabelOffsets.Add(new TemporaryStructureLabelOffsetDto
                    {
                        Key = kv.Key,
                        X = kv.Value.X,
                        Y = kv.Value.Y
                    });
                }
            }

            return dto;
        }

        /// <summary>
        /// Writes a loaded temporary-structure section back into TemporaryStructureSessionState.
        /// Session data and label offsets go in separate try blocks, so a failure in one does not
        /// stop the other.
        /// </summary>
        private void ApplyTemporaryStructurePersistence(TemporaryStructurePersistenceDto dto)
        {
            if (dto == null)
                return;

            try
            {
                // The stored summary becomes a single-element line array, or null when blank.
                var summaryLines = string.IsNullOrWhiteSpace(dto.SummaryText)
                    ? null
                    : new[] { dto.SummaryText };

                TemporaryStructureSessionState.Save(
                    dto.Input,
                    dto.LastCombinationName,
                    null,
                    summaryLines,
                    dto.DisplayOptions);
            }
            catch { }

            try
            {
                // When a key appears twice, the later entry overwrites the earlier one. An empty
                // dictionary is still passed to SaveLabelOffsets when the DTO has no offsets.
                var dict = new Dictionary<string, Point>();
                if (dto.LabelOffsets != null)
                {
                    foreach (var item in dto.LabelOffsets)
                    {
                        if (item == null || string.IsNullOrWhiteSpace(item.Key)) continue;
                        dict[item.Key] = new Point(item.X, item.Y);
                    }
                }

                TemporaryStructureSessionState.SaveLabelOffsets(dict);
            }
            catch { }

            // Refreshes the summary shown on the tab, if a method with this name exists.
            try { TryInvokeIfExists("UpdateTemporaryStructureTabSummary"); } catch { }
        }

        /// <summary>
        /// Pushes unsaved state from every open TemporaryStructureWindow into the session. It
        /// matches windows by full type name and reaches private members by name: it calls
        /// SaveSessionState on the _viewModel field, then saves the _labelOffsets dictionary. With
        /// several such windows, the last one's offsets are saved last.
        /// </summary>
        private void TryFlushOpenTemporaryStructureWindowToSession()
        {
            try
            {
                var app = Application.Current;
                if (app == null || app.Windows == null)
                    return;

                foreach (Window w in app.Windows)
                {
                    if (w == null)
                        continue;

                    if (!string.Equals(w.GetType().FullName, "FemBeam.TemporaryStructuresUi.TemporaryStructureWindow", StringComparison.Ordinal))
                        continue;

                    try
                    {
                        // A missing field, a missing method or a throwing call skips only the
                        // view-model step. The label-offset step below still runs.
                        var vmField = w.GetType().GetField("_viewModel", BindingFlags.Instance | BindingFlags.NonPublic);
                        var vm = vmField != null ? vmField.GetValue(w) : null;
                        if (vm != null)
                        {
                            var save = vm.GetType().GetMethod("SaveSessionState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (save != null)
                                save.Invoke(vm, null);
                        }
                    }
                    catch { }

                    try
                    {
                        var offsetsField = w.GetType().GetField("_labelOffsets", BindingFlags.Instance | BindingFlags.NonPublic);
                        // Fields of any type other than Dictionary<string, Point> yield null and
                        // are not saved.
                        var offsets = offsetsField != null ? offsetsField.GetValue(w) as Dictionary<string, Point> : null;
                        if (offsets != null)
                            TemporaryStructureSessionState.SaveLabelOffsets(offsets);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns whitespace-only or null text into null and trims the rest, so "  B1 " gives "B1".
        /// </summary>
        private static string SafeTrimToNull(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return value.Trim();
        }

        /// <summary>
        /// Snapshot of the main canvas view. A matrix that fails conversion is saved as identity.
        /// Without a renderer, the renderer fields keep the DTO defaults.
        /// </summary>
        private MainCanvasStateDto CaptureMainCanvasState()
        {
            MainCanvasStateDto result = new MainCanvasStateDto();

            try
            {
                result.PlotMatrix = CanvasMatrixDto.FromMatrix(_canvasMatrix);
            }
            catch
            {
                result.PlotMatrix = CanvasMatrixDto.FromMatrix(Matrix.Identity);
            }

            // Overlay position is read per axis through GetCanvasCoordinateOrNull, so each axis
            // can be absent on its own.
            result.SketchOverlayLeft = GetCanvasCoordinateOrNull(SketchOverlayPanel, left: true);
            result.SketchOverlayTop = GetCanvasCoordinateOrNull(SketchOverlayPanel, left: false);
            result.DisplayOptionsCollapsed = _displayOptionsCollapsed;

            try
            {
                if (_renderer != null)
                {
                    result.LoadObjectVerticalOffsets = _renderer.GetLoadObjectVerticalOffsetsSnapshot();
                    // Legend modes are stored as enum names, and ApplyMainCanvasStateCore parses
                    // them back case-insensitively.
                    result.ShearMaxLegendVerticalMode = _renderer.ShearMaxLegendVerticalMode.ToString();
                    result.MomentMaxLegendVerticalMode = _renderer.MomentMaxLegendVerticalMode.ToString();
                    Vector shearManualOffset = _renderer.GetShearMaxLegendManualOffsetSnapshot();
                    Vector momentManualOffset = _renderer.GetMomentMaxLegendManualOffsetSnapshot();
                    // Manual legend offsets pass through SafeNullableFinite before they are
                    // stored.
                    result.ShearMaxLegendOffsetX = SafeNullableFinite(shearManualOffset.X);
                    result.ShearMaxLegendOffsetY = SafeNullableFinite(shearManualOffset.Y);
                    result.MomentMaxLegendOffsetX = SafeNullableFinite(momentManualOffset.X);
                    result.MomentMaxLegendOffsetY = SafeNullableFinite(momentManualOffset.Y);
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Records the DTO as pending and applies it twice: once now and once at Loaded priority,
        /// after the dispatcher finishes layout and loading work. Values the first pass could not
        /// apply get a second chance. Pending state is cleared only when a pass ran with a
        /// renderer.
        /// </summary>
        private void ApplyMainCanvasState(MainCanvasStateDto dto)
        {
            if (dto == null)
                return;

            _pendingMainCanvasState = dto;
            ApplyMainCanvasStateCore(dto);
            try
            {
                // If BeginInvoke throws, the DTO stays pending for TryApplyPendingMainCanvasState.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ApplyMainCanvasStateCore(dto);
                    if (_renderer != null)
                        _pendingMainCanvasState = null;
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch { }
        }

        /// <summary>
        /// Re-applies the pending canvas state, if any. It clears the pending state only when a
        /// renderer now exists, so the call is repeatable until it succeeds.
        /// </summary>
        private void TryApplyPendingMainCanvasState()
        {
            if (_pendingMainCanvasState == null)
                return;

            MainCanvasStateDto dto = _pendingMainCanvasState;
            ApplyMainCanvasStateCore(dto);
            if (_renderer != null)
                _pendingMainCanvasState = null;
        }

        /// <summary>
        /// Applies canvas state in three independent guarded blocks: renderer settings, plot
        /// matrix, then overlay position and panel layout. An exception in one block does not stop
        /// the later ones.
        /// </summary>
        private void ApplyMainCanvasStateCore(MainCanvasStateDto dto)
        {
            if (dto == null)
                return;

            try
            {
                if (_renderer != null)
                {
                    if (dto.LoadObjectVerticalOffsets != null)
                        _renderer.ApplyLoadObjectVerticalOffsetsSnapshot(dto.LoadObjectVerticalOffsets);

                    BeamRenderer.MaxDiagramLegendVerticalMode shearMode;
                    // Legend mode names that are blank or unknown leave the renderer's current
                    // mode unchanged.
                    if (!string.IsNullOrWhiteSpace(dto.ShearMaxLegendVerticalMode)
                        && Enum.TryParse(dto.ShearMaxLegendVerticalMode, true, out shearMode))
                    {
                        _renderer.ShearMaxLegendVerticalMode = shearMode;
                    }

                    BeamRenderer.MaxDiagramLegendVerticalMode momentMode;
                    if (!string.IsNullOrWhiteSpace(dto.MomentMaxLegendVerticalMode)
                        && Enum.TryParse(dto.MomentMaxLegendVerticalMode, true, out momentMode))
                    {
                        _renderer.MomentMaxLegendVerticalMode = momentMode;
                    }

                    // The offset is applied when either axis passes HasFiniteValue. A missing axis
                    // then becomes 0: X = 12 with Y null gives (12, 0).
                    if (HasFiniteValue(dto.ShearMaxLegendOffsetX) || HasFiniteValue(dto.ShearMaxLegendOffsetY))
                        _renderer.SetShearMaxLegendManualOffsetSnapshot(dto.ShearMaxLegendOffsetX.GetValueOrDefault(), dto.ShearMaxLegendOffsetY.GetValueOrDefault());

                    if (HasFiniteValue(dto.MomentMaxLegendOffsetX) || HasFiniteValue(dto.MomentMaxLegendOffsetY))
                        _renderer.SetMomentMaxLegendManualOffsetSnapshot(dto.MomentMaxLegendOffsetX.GetValueOrDefault(), dto.MomentMaxLegendOffsetY.GetValueOrDefault());
                }
            }
            catch { }

            try
            {
                if (dto.PlotMatrix != null)
                    ApplyCanvasMatrix(dto.PlotMatrix.ToMatrix());
            }
            catch { }

            try
            {
                if (SketchOverlayPanel != null)
                {
                    // Left and top are restored independently, so one missing coordinate keeps the
                    // panel's current value on that axis.
                    if (HasFiniteValue(dto.SketchOverlayLeft))
                        Canvas.SetLeft(SketchOverlayPanel, dto.SketchOverlayLeft.Value);
                    if (HasFiniteValue(dto.SketchOverlayTop))
                        Canvas.SetTop(SketchOverlayPanel, dto.SketchOverlayTop.Value);
                }

                // The collapsed flag is set before the Ensure and Apply helpers, so they see the
                // restored value. The panel is kept in bounds before the collapse button and top
                // info are positioned relative to the layout.
                _displayOptionsCollapsed = dto.DisplayOptionsCollapsed;
                EnsureFixedTopInfoHost();
                EnsureDisplayOptionsCollapseButton();
                ApplyDisplayOptionsCollapsedState();
                KeepSketchOverlayPanelInBounds();
                PositionDisplayOptionsCollapseButton();
                PositionFixedTopInfoBelowDisplay();
            }
            catch { }
        }

        #endregion

    }
}
