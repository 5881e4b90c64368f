using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;

namespace FemBeam
{
    /// <summary>MainWindow: load patterns and types, the self-weight UDLs, user options.</summary>
    public partial class MainWindow
    {
        /// <summary>Acceleration of gravity for the self-weight of the sections [m/s²].</summary>
        private const double GravityAcceleration = 9.81;

        /// <summary>The UDL rows RefreshSelfWeightGeneratedLoads made (one a span); they are not saved.</summary>
        private readonly HashSet<SimpleUdlInput> _selfWeightGeneratedUdls = new HashSet<SimpleUdlInput>();

        // ---------------------------------------------------------------------
        // Patterns and load types
        // ---------------------------------------------------------------------

        /// <summary>Base pattern of a case key (G2 → G, Q1 → Q); "All" stays "All"; empty gives G.</summary>
        private static string NormalizeBasePatternKey(string key)
        {
            string k = (key ?? string.Empty).Trim();
            if (k.Length == 0)
                return "G";
            if (string.Equals(k, "All", StringComparison.OrdinalIgnoreCase))
                return "All";

            string pattern = PatternOf(k).Trim();
            if (pattern.Length == 0)
                return "G";

            // The built-in patterns are single upper-case letters.
            return pattern.Length == 1 ? pattern.ToUpperInvariant() : pattern;
        }

        /// <summary>Load type of a pattern: the type of the defined pattern, else G/Q/S by letter, else Other.</summary>
        private LoadType LoadTypeFromPatternKey(string patternKey)
        {
            string key = NormalizeBasePatternKey(patternKey);

            LoadPattern defined = _patterns?.FirstOrDefault(p => p != null &&
                string.Equals((p.Key ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase));
            if (defined != null)
                return defined.Type;

            switch (key.ToUpperInvariant())
            {
                case "G": return LoadType.G;
                case "Q": return LoadType.Q;
                case "S": return LoadType.S;
                default: return LoadType.Other;
            }
        }

        /// <summary>
        /// The Loads tab follows the active case: its load-type combo shows the case's pattern (new rows
        /// get that type) and the per-row case lists are refreshed.
        /// </summary>
        private void SyncCaseTypeComboToActiveCase()
        {
            string active = ActiveCaseCombo_LoadsTab?.SelectedValue as string;
            if (string.IsNullOrWhiteSpace(active))
                active = _activeCaseKey;

            try { RefreshLoadCasesSpanCollection(); } catch { }

            if (LoadTypeCombo_LoadsTab == null || string.IsNullOrWhiteSpace(active)
                || string.Equals(active.Trim(), "All", StringComparison.OrdinalIgnoreCase))
                return;

            string pattern = NormalizeBasePatternKey(active);
            if (string.Equals(GetSelectedLoadTypeKey(), pattern, StringComparison.OrdinalIgnoreCase))
                return;

            bool was = _isSyncingCaseCombSelectors;
            _isSyncingCaseCombSelectors = true;
            try
            {
                LoadTypeCombo_LoadsTab.SelectedValue = pattern;
            }
            catch
            {
            }
            finally
            {
                _isSyncingCaseCombSelectors = was;
            }
        }

        // ---------------------------------------------------------------------
        // Self-weight of the sections
        // ---------------------------------------------------------------------

        private bool IsSelfWeightGeneratedSimpleUdl(SimpleUdlInput row)
        {
            return row != null && _selfWeightGeneratedUdls.Contains(row);
        }

        /// <summary>
        /// Keeps one permanent UDL a span equal to the self-weight of the span's section,
        /// g = A·ρ·9.81 [kN/m] (A in m², ρ in t/m³ of the span's material), while
        /// IncludeSelfWeightFromMaterialSections is on; removes them when it is off.
        /// </summary>
        /// <param name="force">Replace the rows even when their values did not change.</param>
        /// <param name="silent">Do not refresh the views and the analysis afterwards.</param>
        private void RefreshSelfWeightGeneratedLoads(bool force = false, bool silent = true)
        {
            if (_simpleUdlInputs == null)
                return;

            var wanted = new List<SimpleUdlInput>();
            if (IncludeSelfWeightFromMaterialSections)
            {
                List<double> spans = GetSpanLengths() ?? new List<double>();
                for (int span = 1; span <= spans.Count; span++)
                {
                    double q = GetSpanSelfWeight_kNpm(span);
                    if (q <= 1e-9)
                        continue;

                    var row = new SimpleUdlInput { Beam = span, Type = "G", WholeBeam = false, QkNpm = q };
                    row.CaseKey = LoadCase.BuildLegacyKey("G", span);
                    wanted.Add(row);
                }
            }

            List<SimpleUdlInput> current = _simpleUdlInputs.Where(IsSelfWeightGeneratedSimpleUdl).ToList();
            bool same = current.Count == wanted.Count
                && current.Zip(wanted, (a, b) => a.Beam == b.Beam && Math.Abs(a.QkNpm - b.QkNpm) <= 1e-9).All(x => x);
            if (same && !force)
                return;

            foreach (SimpleUdlInput old in current)
                _simpleUdlInputs.Remove(old);
            _selfWeightGeneratedUdls.Clear();

            foreach (SimpleUdlInput row in wanted)
            {
                _selfWeightGeneratedUdls.Add(row);
                _simpleUdlInputs.Add(row);
            }

            if (silent)
                return;

            try { ApplyLoadsFilterNowOrDefer(); } catch { }
            try { RedrawBeamSketch(); } catch { }
            RequestAutoRecalc(redrawIfAllowed: true);
        }

        /// <summary>Self-weight of span <paramref name="spanNo"/> [kN/m]; 0 without area or density.</summary>
        private double GetSpanSelfWeight_kNpm(int spanNo)
        {
            SteelProfile profile = null;
            try { profile = GetEffectiveDesignProfileForSpan(spanNo); } catch { }

            SteelMaterial material = null;
            try { material = GetEffectiveMaterialForSpan(spanNo); } catch { }
            if (material == null)
                material = SelectedMaterial;

            double area = profile?.Ax_m2 ?? 0.0;
            double rho = material?.Rho_tpm3 ?? 0.0;
            if (!IsFinitePositive(area) || !IsFinitePositive(rho))
                return 0.0;

            return area * rho * GravityAcceleration;
        }

        // ---------------------------------------------------------------------
        // User options
        // ---------------------------------------------------------------------

        /// <summary>The user's saved options (factory defaults when the file is missing or unreadable).</summary>
        private static FemBeam.Preferences.UserOptionsSettings LoadUserOptionsSettingsSafe()
        {
            try
            {
                return FemBeam.Preferences.UserOptionsSettings.LoadOrDefault(FemBeam.Preferences.UserOptionsSettings.DefaultPath);
            }
            catch
            {
                return FemBeam.Preferences.UserOptionsSettings.CreateFactoryDefaults();
            }
        }
    }
}
