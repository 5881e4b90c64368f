/*
 * Keeps each span row's material assignment in step with the project default material, works out
 * per-span steel values (E, G, fyk, fuk, design thickness) and Eurocode section class, and scales
 * element stiffness for spans that have an explicit material. It also holds plot-view pan and zoom
 * clamping and reflection helpers for optional UI members. Material normalization runs while the
 * shared _normalizingSpanMaterialAssignment flag is set, so HandleSpanMaterialAssignmentChanged
 * ignores changes made during a pass. Assignments are matched to MaterialOptions by name first,
 * then by the key that BuildMaterialKey derives from a name. The plot helpers share _canvasMatrix
 * and _canvasTransform, and every matrix passes through ClampPlotMatrix before it is applied.
 */
#nullable disable
#pragma warning disable CS8600
#pragma warning disable CS8601
#pragma warning disable CS8602
#pragma warning disable CS8603
#pragma warning disable CS8605
#pragma warning disable CS8618
#pragma warning disable CS8625
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using static FemBeam.Design.Eurocode3;
using FemBeam.FrameEngine;
using FemBeam.Import;
using FemBeam.TemporaryStructures;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZennoDor.SectionLibrary;
namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider, INotifyPropertyChanged
    {
        /// <summary>
        /// Assigns the first resolved material and no separate section-class to every span.
        /// This is the stable default used after load/fallback and before user changes.
        /// </summary>
        public void InitializeSpanAssignmentDefaults(SpanProfileRow row)
        {
            // A null row is left untouched.
            if (row == null) return;

            // The default is the selected material, or the first option when none is selected; it
            // may be null, and then the key and name written below are null too.
            SteelMaterial defaultMaterial = GetProjectDefaultMaterial();

            // A row with no assignment gets a fresh project-default one, and the else branch runs
            // only for an existing assignment.
            if (row.MaterialAssignment == null)
            {
                row.MaterialAssignment = CreateProjectDefaultMaterialAssignment();
            }
            else if (row.MaterialAssignment.UseProjectDefault)
            {
                string defaultMaterialKey = defaultMaterial != null ? BuildMaterialKey(defaultMaterial.Name) : null;
                string defaultMaterialName = defaultMaterial != null ? defaultMaterial.Name : null;
                // SetProjectDefault is called only when the key (compared case-insensitively) or
                // the name (compared exactly) differs, so an unchanged row is not rewritten.
                if (!string.Equals(row.MaterialAssignment.MaterialKey, defaultMaterialKey, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(row.MaterialAssignment.MaterialName, defaultMaterialName, StringComparison.Ordinal))
                {
                    row.MaterialAssignment.SetProjectDefault(defaultMaterialKey, defaultMaterialName);
                }
            }

            // A missing section-class assignment is replaced by a new empty one before the
            // migration step reads it.
            if (row.SectionClassification == null)
            {
                row.SectionClassification = new SectionClassificationAssignment();
            }

            // Migrate old explicit beam section-class values into the span-level independent column.
            MigrateLegacySectionClassIfNeeded(row);
        }

        /// <summary>
        /// Re-points every project-default span to the current default material and creates a
        /// default assignment for rows that lack one.
        /// </summary>
        private void RefreshProjectDefaultMaterialAssignments()
        {
            // Returns at once if a normalization pass is already running, so nested change
            // handling does not recurse.
            if (_normalizingSpanMaterialAssignment) return;

            try
            {
                // The flag is set before any assignment is written and cleared in finally, so it
                // is reset even if a write throws.
                _normalizingSpanMaterialAssignment = true;
                SteelMaterial defaultMaterial = GetProjectDefaultMaterial();
                string defaultMaterialKey = defaultMaterial != null ? BuildMaterialKey(defaultMaterial.Name) : null;
                string defaultMaterialName = defaultMaterial != null ? defaultMaterial.Name : null;

                if (SpanProfiles != null)
                {
                    for (int i = 0; i < SpanProfiles.Count; i++)
                    {
                        SpanProfileRow row = SpanProfiles[i];
                        if (row == null) continue;

                        SpanMaterialAssignment assignment = row.MaterialAssignment;
                        if (assignment == null)
                        {
                            row.MaterialAssignment = CreateProjectDefaultMaterialAssignment();
                            continue;
                        }

                        // Rows with an explicit material are skipped, because only project-default
                        // rows follow the default.
                        if (!assignment.UseProjectDefault) continue;

                        assignment.SetProjectDefault(defaultMaterialKey, defaultMaterialName);
                    }
                }
            }
            finally
            {
                _normalizingSpanMaterialAssignment = false;
            }

            // Notification runs after the flag is cleared and outside the try, so listeners see
            // the final state.
            NotifyActiveSpanMaterialChanged();
        }

        /// <summary>
        /// Returns the class the row reports for the given moment side, or Auto when no row has
        /// that span number.
        /// </summary>
        public SectionClassValue GetEffectiveDirectionalSectionClassForSpan(int spanNo1Based, MomentSide momentSide)
        {
            SpanProfileRow row = FindSpanProfileRow(spanNo1Based);
            return row != null ? row.GetUsedSectionClass(momentSide) : SectionClassValue.Auto;
        }

        /// <summary>
        /// On any failure the outputs stay at Class4 and "Unavailable" and the method returns
        /// false.
        /// </summary>
        public bool TryGetEffectiveSectionClassForSpan(int spanNo1Based, MomentSide momentSide,
            out SectionClass sectionClass, out string source)
        {
            sectionClass = SectionClass.Class4;
            source = "Unavailable";

            SpanProfileRow row = FindSpanProfileRow(spanNo1Based);
            if (row == null)
            {
                return false;
            }

            SectionClassValue classValue;
            if (!row.TryGetUsedSectionClass(momentSide, out classValue, out source))
            {
                return false;
            }

            // The row's SectionClassValue is mapped to the Eurocode enum, and any value other than
            // Class1, Class3 or Class4 becomes Class2.
            sectionClass = ToEurocodeSectionClass(classValue);
            return true;
        }

        /// <summary>
        /// Works like TryGetEffectiveSectionClassForSpan, but returns Class4 instead of reporting
        /// failure and drops the source text.
        /// </summary>
        public SectionClass GetEffectiveSectionClassForSpan(int spanNo1Based, MomentSide momentSide)
        {
            SectionClass sectionClass;
            string source;
            if (TryGetEffectiveSectionClassForSpan(spanNo1Based, momentSide, out sectionClass, out source))
            {
                return sectionClass;
            }
            return SectionClass.Class4;
        }

        public static MomentSide GetMomentSide(double mEd_kNm)
        {
            // Only moments below -1e-9 kNm count as negative, so zero and tiny values such as
            // -1e-12 give Positive and rounding noise around zero does not flip the side.
            return mEd_kNm < -1e-9 ? MomentSide.Negative : MomentSide.Positive;
        }

        // Assigns or clears a material for one 1-based span row. A null material means Project default.
        public void AssignMaterialToSpan(int spanNo1Based, SteelMaterial material)
        {
            SpanProfileRow row = FindSpanProfileRow(spanNo1Based);
            if (row == null) return;
            if (material == null)
            {
                UseProjectDefaultMaterialForSpan(spanNo1Based);
                return;
            }

            // The key is built from the name, so "S355 JR" gives key "material.s355-jr" and the
            // two stay consistent for explicit assignments set here.
            row.SetExplicitMaterial(BuildMaterialKey(material.Name), material.Name);
        }

        /// <summary>
        /// Marks the span as following the project default and stores the current default's key and
        /// name, which are null when no default material exists.
        /// </summary>
        public void UseProjectDefaultMaterialForSpan(int spanNo1Based)
        {
            SpanProfileRow row = FindSpanProfileRow(spanNo1Based);
            if (row == null) return;
            SteelMaterial defaultMaterial = GetProjectDefaultMaterial();
            row.SetProjectDefaultMaterial(defaultMaterial != null ? BuildMaterialKey(defaultMaterial.Name) : null,
                                          defaultMaterial != null ? defaultMaterial.Name : null);
        }

        /// <summary>
        /// Normalizes one row after its material assignment changed, then refreshes its section
        /// class, notifies bindings, marks the project and design dirty and queues a span-system
        /// refresh.
        /// </summary>
        private void HandleSpanMaterialAssignmentChanged(SpanProfileRow row)
        {
            if (row == null || _normalizingSpanMaterialAssignment) return;

            try
            {
                _normalizingSpanMaterialAssignment = true;
                // A null assignment is replaced by a project-default one, which is written back to
                // the row only when it is a new object.
                SpanMaterialAssignment assignment = row.MaterialAssignment ?? CreateProjectDefaultMaterialAssignment();
                if (!ReferenceEquals(row.MaterialAssignment, assignment)) row.MaterialAssignment = assignment;

                if (assignment.UseProjectDefault)
                {
                    SteelMaterial defaultMaterial = GetProjectDefaultMaterial();
                    assignment.SetProjectDefault(
                        defaultMaterial != null ? BuildMaterialKey(defaultMaterial.Name) : null,
                        defaultMaterial != null ? defaultMaterial.Name : null);
                }
                else
                {
                    // An explicit assignment is resolved against MaterialOptions; if both key and
                    // name are blank it falls back to the default material but is still stored as
                    // explicit.
                    SteelMaterial material = ResolveMaterialAssignment(assignment);
                    if (material == null && string.IsNullOrWhiteSpace(assignment.MaterialKey) && string.IsNullOrWhiteSpace(assignment.MaterialName))
                    {
                        material = GetProjectDefaultMaterial();
                    }
                    // When resolution succeeds, the key and name are rewritten from the resolved
                    // material's own name, so a name stored as "s355" takes the option's spelling;
                    // an unresolvable non-blank assignment is kept as it is.
                    if (material != null)
                        assignment.SetExplicit(BuildMaterialKey(material.Name), material.Name);
                }
            }
            finally
            {
                _normalizingSpanMaterialAssignment = false;
            }

            // Each follow-up step has its own try block, so a failure in one does not stop the
            // later ones.
            try { RefreshSpanSectionClassification(row.SpanNo); }
            catch { }

            NotifyActiveSpanMaterialChanged();
            try { MarkProjectDirty(); } catch { }
            try { MarkDesignDirty(true); } catch { }
            try { TryQueueSpanSystemRefresh(true, false); } catch { }
        }

        /// <summary>
        /// Raises change notifications for the three active-span material properties, then
        /// regenerates self-weight loads with argument false; errors in either block are swallowed
        /// separately.
        /// </summary>
        private void NotifyActiveSpanMaterialChanged()
        {
            try
            {
                NotifyPropChanged("ActiveSpanMaterialName");
                NotifyPropChanged("ActiveSpanUsesProjectDefaultMaterial");
                NotifyPropChanged("MaterialSectionCompatibilityWarning");
            }
            catch { }

            try
            {
                RefreshSelfWeightGeneratedLoads(false);
            }
            catch { }
        }

        /// <summary>
        /// Matches the four span-row property names that describe a material assignment, compared
        /// case-sensitively.
        /// </summary>
        private static bool IsSpanMaterialProperty(string propertyName)
{
    return string.Equals(propertyName, "MaterialAssignment", StringComparison.Ordinal) ||
           string.Equals(propertyName, "UseProjectDefaultMaterial", StringComparison.Ordinal) ||
           string.Equals(propertyName, "AssignedMaterialName", StringComparison.Ordinal) ||
           string.Equals(propertyName, "AssignedMaterialKey", StringComparison.Ordinal);
}

/// <summary>
/// Commits any pending cell edit and then the row edit in SpansGrid into the bound rows, so values
/// typed but not yet committed are read by later steps; errors are ignored.
/// </summary>
private void CommitSpanMaterialGridEditsSafe()
{
    try
    {
        if (SpansGrid == null)
            return;

        SpansGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SpansGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }
    catch { }
}

/// <summary>
/// Rebuilds explicit span-material assignments after project load.
/// </summary>
public void RefreshRestoredSpanMaterialAssignments()
{
    if (SpanProfiles == null) return;

    try
    {
        // The flag covers the whole loop and is cleared in finally, so change handling ignores the
        // writes made here.
        _normalizingSpanMaterialAssignment = true;

        foreach (SpanProfileRow row in SpanProfiles)
        {
            if (row == null) continue;

            if (row.MaterialAssignment == null)
            {
                row.MaterialAssignment = CreateProjectDefaultMaterialAssignment();
            }
            // Migration for old files:
            // explicit assignment with empty key/name becomes Project default.
            else if (!row.MaterialAssignment.UseProjectDefault &&
                string.IsNullOrWhiteSpace(row.MaterialAssignment.MaterialKey) &&
                string.IsNullOrWhiteSpace(row.MaterialAssignment.MaterialName))
            {
                SteelMaterial defaultMaterial = GetProjectDefaultMaterial();
                row.MaterialAssignment.SetProjectDefault(
                    defaultMaterial != null ? BuildMaterialKey(defaultMaterial.Name) : null,
                    defaultMaterial != null ? defaultMaterial.Name : null);
            }
            else if (row.MaterialAssignment.UseProjectDefault)
            {
                // Project-default rows are re-pointed to the current default, which may differ
                // from the key and name the row carried in.
                SteelMaterial defaultMaterial = GetProjectDefaultMaterial();
                row.MaterialAssignment.SetProjectDefault(
                    defaultMaterial != null ? BuildMaterialKey(defaultMaterial.Name) : null,
                    defaultMaterial != null ? defaultMaterial.Name : null);
            }
            else
            {
                // Explicit rows that match no option keep their stored key and name, so an unknown
                // material is kept rather than dropped.
                SteelMaterial material = ResolveMaterialAssignment(row.MaterialAssignment);
                if (material != null)
                {
                    row.MaterialAssignment.SetExplicit(
                        BuildMaterialKey(material.Name),
                        material.Name);
                }
            }

            if (row.SectionClassification == null)
            {
                row.SectionClassification = new SectionClassificationAssignment();
            }
        }
    }
    finally
    {
        _normalizingSpanMaterialAssignment = false;
    }

    try
    {
        // Section classes are recomputed once, after every row has been normalized; failures are
        // ignored.
        RefreshAllSpanSectionClassifications();
    }
    catch { }

    NotifyActiveSpanMaterialChanged();
}

/// <summary>
/// True only for an explicit assignment that resolves to a material in MaterialOptions;
/// project-default rows, missing rows and unresolvable names give false.
/// </summary>
public bool IsExplicitMaterialAssignmentForSpan(int spanNo1Based)
{
    SpanProfileRow row = FindSpanProfileRow(spanNo1Based);
    if (row == null || row.MaterialAssignment == null) return false;
    if (row.MaterialAssignment.UseProjectDefault) return false;
    return ResolveMaterialAssignment(row.MaterialAssignment) != null;
}

/// <summary>
/// Returns the explicit material's E for explicitly assigned spans and the normalized reference E
/// otherwise. For example, a reference of 210000000 kN/m² with an explicit E of 70000000 returns
/// 70000000, while a NaN or non-positive explicit E returns the reference.
/// </summary>
public double GetEffectiveAnalysisE_kNpm2ForSpan(int spanNo1Based, double projectReferenceE_kNpm2)
{
    double referenceE = NormalizeReferenceSolverE(projectReferenceE_kNpm2);
    if (!IsExplicitMaterialAssignmentForSpan(spanNo1Based)) return referenceE;
    SteelMaterial material = GetEffectiveMaterialForSpan(spanNo1Based);
    if (material == null) return referenceE;
    double explicitE = material.E_kNpm2;
    if (!SpanMaterialRuntime_IsFinitePositive(explicitE)) return referenceE;
    return explicitE;
}

/// <summary>
/// Applies span-material stiffness as a beam-element scaling around the current project reference solver E.
/// The multiplicative pass preserves section-derived stiffness and changes only the material ratio.
/// </summary>
public double[] ApplySpanMaterialStiffnessScaling(double[] nodeX, IList<double> spans, double[] elementI_m4, double referenceE_kNpm2)
{
    if (elementI_m4 == null) return null;
    // Grid edits are committed first, so each span's assignment is read as it is currently shown.
    CommitSpanMaterialGridEditsSafe();
    // The input array is cloned and never modified, and elements beyond the node range keep their
    // original values in the copy.
    double[] result = (double[])elementI_m4.Clone();
    if (nodeX == null || spans == null || spans.Count == 0) return result;
    double solverReferenceE = NormalizeReferenceSolverE(referenceE_kNpm2);
    int n = Math.Min(result.Length, Math.Max(0, nodeX.Length - 1));
    for (int i = 0; i < n; i++)
    {
        double x0 = nodeX[i];
        double x1 = nodeX[i + 1];
        // The midpoint is used because a node lying exactly on a support would match the earlier
        // span under the boundary tolerance of SpanMaterialRuntime_FindSpanNoAtX.
        double xMid = 0.5 * (x0 + x1);
        int spanNo = SpanMaterialRuntime_FindSpanNoAtX(xMid, spans);
        double effectiveE = GetEffectiveAnalysisE_kNpm2ForSpan(spanNo, solverReferenceE);
        // For example, a reference of 210000000 kN/m² and an explicit E of 70000000 give a factor
        // of 1/3, so I = 3e-4 m⁴ becomes 1e-4 m⁴ and the reference-E solver sees the span's own
        // E·I.
        double factor = effectiveE / solverReferenceE;
        if (!SpanMaterialRuntime_IsFinitePositive(factor)) factor = 1.0;
        double currentI = result[i];
        if (!SpanMaterialRuntime_IsFinitePositive(currentI)) currentI = 1e-20;
        double scaledI = currentI * factor;
        // If the product is not finite and positive, the unscaled I (after any replacement) is
        // kept.
        result[i] = SpanMaterialRuntime_IsFinitePositive(scaledI) ? scaledI : currentI;
    }
    return result;
}

/// <summary>
/// Falls back from the given value to the default material's E and then to 210000000 kN/m², so the
/// result is always finite and positive and can serve as the divisor of the scaling factor.
/// </summary>
public double NormalizeReferenceSolverE(double value_kNpm2)
{
    if (SpanMaterialRuntime_IsFinitePositive(value_kNpm2)) return value_kNpm2;
    SteelMaterial fallback = GetProjectDefaultMaterial();
    if (fallback != null && SpanMaterialRuntime_IsFinitePositive(fallback.E_kNpm2)) return fallback.E_kNpm2;
    return 210000000.0;
}

/// <summary>
/// A non-steel material returns 0, not the fallback. A missing material, a thrown lookup or a
/// non-positive value return the fallback, which is 355 MPa when the given one is not finite and
/// positive.
/// </summary>
public double GetEffectiveFykForSpan(int spanNo1Based, SteelProfile profile, double fallback_MPa)
{
    double fallback = SpanMaterialRuntime_IsFinitePositive(fallback_MPa) ? fallback_MPa : 355.0;
    SteelMaterial material = GetEffectiveMaterialForSpan(spanNo1Based);
    if (material == null) return fallback;
    if (material.Kind != BeamMaterialKind.Steel) return 0.0;
    try
    {
        double value = material.GetFyk_MPa(GetSpanMaterialDesignThickness_mm(profile));
        if (SpanMaterialRuntime_IsFinitePositive(value)) return value;
    }
    catch { }
    return fallback;
}

/// <summary>
/// Mirrors GetEffectiveFykForSpan for ultimate strength, with 490 MPa as the last fallback.
/// </summary>
public double GetEffectiveFukForSpan(int spanNo1Based, SteelProfile profile, double fallback_MPa)
{
    double fallback = SpanMaterialRuntime_IsFinitePositive(fallback_MPa) ? fallback_MPa : 490.0;
    SteelMaterial material = GetEffectiveMaterialForSpan(spanNo1Based);
    if (material == null) return fallback;
    if (material.Kind != BeamMaterialKind.Steel) return 0.0;
    try
    {
        double value = material.GetFuk_MPa(GetSpanMaterialDesignThickness_mm(profile));
        if (SpanMaterialRuntime_IsFinitePositive(value)) return value;
    }
    catch { }
    return fallback;
}

/// <summary>
/// E is stored in kN/m², so multiplying by 0.001 gives MPa; for example, 210000000 kN/m² becomes
/// 210000 MPa.
/// </summary>
public double GetEffectiveMaterialE_MPaForSpan(int spanNo1Based, double fallback_MPa)
{
    SteelMaterial material = GetEffectiveMaterialForSpan(spanNo1Based);
    if (material != null)
    {
        double value = material.E_kNpm2 * 0.001;
        if (SpanMaterialRuntime_IsFinitePositive(value)) return value;
    }
    return SpanMaterialRuntime_IsFinitePositive(fallback_MPa) ? fallback_MPa : 210000.0;
}

/// <summary>
/// Computes G = E / (2(1 + ν)), replacing a non-finite Poisson's ratio, or one outside (-0.99,
/// 0.4999), with 0.30. With E = 210000 MPa and ν = 0.30 this gives G = 210000 / 2.6 ≈ 80769 MPa,
/// the same as the last fallback.
/// </summary>
public double GetEffectiveMaterialG_MPaForSpan(int spanNo1Based, double fallback_MPa)
{
    SteelMaterial material = GetEffectiveMaterialForSpan(spanNo1Based);
    if (material != null)
    {
        double eMPa = material.E_kNpm2 * 0.001;
        double nu = material.Nu;
        if (!SpanMaterialRuntime_IsFinite(nu) || nu <= -0.99 || nu >= 0.4999) nu = 0.30;
        double g = eMPa / (2.0 * (1.0 + nu));
        if (SpanMaterialRuntime_IsFinitePositive(g)) return g;
    }
    return SpanMaterialRuntime_IsFinitePositive(fallback_MPa) ? fallback_MPa : 80769.0;
}

public double GetSpanMaterialDesignThickness_mm(SteelProfile profile)
{
    // Eurocode 3 class thresholds for steel must use the conservative governing
    // plate thickness, not the lightest/minimum plate segment. For I-sections
    // this is the flange thickness (or the larger of both flanges for segmented
    // sections). The web is kept in the comparison as a fallback for
    // unusual/asymmetric profile data.
    double governingThickness_mm = 0.0;
    // Each name is read by reflection, so profile types that lack some of these properties still
    // work; absent or non-positive values read as 0 and never become the maximum.
    string[] thicknessProperties =
    {
        "T_mm", "Tf_mm", "Ttf_mm", "Tbf_mm", "Opp_Tf_mm",
        "Tw_mm", "Opp_Tw_mm"
    };

    for (int i = 0; i < thicknessProperties.Length; i++)
    {
        double value = SpanMaterialRuntime_TryReadPositiveDoubleProperty(profile, thicknessProperties[i]);
        if (value > governingThickness_mm) governingThickness_mm = value;
    }

    if (SpanMaterialRuntime_IsFinitePositive(governingThickness_mm)) return governingThickness_mm;
    try
    {
        // When no profile thickness is found, the window's DesignThickness_mm is tried, and 16 mm
        // is used after that.
        if (SpanMaterialRuntime_IsFinitePositive(DesignThickness_mm)) return DesignThickness_mm;
    }
    catch { }
    return 16.0;
}

/// <summary>
/// Walks the cumulative span lengths and returns the first 1-based span whose end is at or past x,
/// within 1e-9. Points beyond the total length land in the last span, and NaN or negative lengths
/// count as 0. For example, spans of 4 and 6 give span 2 for x = 5 and span 1 for x = 4.
/// </summary>
private static int SpanMaterialRuntime_FindSpanNoAtX(double x, IList<double> spans)
{
    if (spans == null || spans.Count == 0) return 1;
    double start = 0.0;
    for (int i = 0; i < spans.Count; i++)
    {
        double len = spans[i];
        if (!SpanMaterialRuntime_IsFinite(len) || len < 0.0) len = 0.0;
        double end = start + len;
        if (x <= end + 1e-9 || i == spans.Count - 1) return i + 1;
        start = end;
    }
    return spans.Count;
}

/// <summary>
/// Reads a public or non-public property by case-insensitive name and converts it with invariant
/// culture; a missing property, null, conversion error or value not above 1e-12 gives 0.
/// </summary>
private static double SpanMaterialRuntime_TryReadPositiveDoubleProperty(object target, string propertyName)
{
    if (target == null || string.IsNullOrWhiteSpace(propertyName)) return 0.0;
    try
    {
        PropertyInfo pi = target.GetType().GetProperty(propertyName,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
        if (pi == null) return 0.0;
        object raw = pi.GetValue(target, null);
        if (raw == null) return 0.0;
        double value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
        return SpanMaterialRuntime_IsFinitePositive(value) ? value : 0.0;
    }
    catch { return 0.0; }
}

/// <summary>
/// Positive here means above 1e-12, so tiny positive values are treated like zero.
/// </summary>
private static bool SpanMaterialRuntime_IsFinitePositive(double value)
{
    return SpanMaterialRuntime_IsFinite(value) && value > 1e-12;
}

private static bool SpanMaterialRuntime_IsFinite(double value)
{
    return !double.IsNaN(value) && !double.IsInfinity(value);
}
/// <summary>
/// Trims and lowercases the name, keeps letters and digits, and joins each run of other characters
/// between them into one hyphen after a "material." prefix. For example, " S235 / JR " gives
/// "material.s235-jr", and a name with no letters or digits gives null.
/// </summary>
public static string BuildMaterialKey(string materialName)
{
    string normalized = (materialName ?? string.Empty).Trim().ToLowerInvariant();
    if (normalized.Length == 0) return null;

    var builder = new StringBuilder(normalized.Length + 9);
    builder.Append("material.");
    bool lastWasSeparator = false;
    for (int i = 0; i < normalized.Length; i++)
    {
        char ch = normalized[i];
        if (char.IsLetterOrDigit(ch))
        {
            // No hyphen is added directly after the prefix, so leading separators disappear.
            if (lastWasSeparator && builder[builder.Length - 1] != '.') builder.Append('-');
            builder.Append(ch);
            lastWasSeparator = false;
        }
        else
        {
            lastWasSeparator = true;
        }
    }
    while (builder.Length > 0 && builder[builder.Length - 1] == '-') builder.Length--;
    return builder.Length > "material.".Length ? builder.ToString() : null;
}

/// <summary>
/// Uses the selected material first, then the first option, and returns null when neither exists.
/// </summary>
private SteelMaterial GetProjectDefaultMaterial()
{
    SteelMaterial material = SelectedMaterial;
    if (material == null && MaterialOptions != null) material = MaterialOptions.FirstOrDefault();
    return material;
}

/// <summary>
/// Span numbers are 1-based, so 0 or a negative number returns null; if several rows share a
/// SpanNo, the first one wins.
/// </summary>
private SpanProfileRow FindSpanProfileRow(int spanNo1Based)
{
    if (spanNo1Based < 1 || SpanProfiles == null) return null;
    return SpanProfiles.FirstOrDefault(row => row != null && row.SpanNo == spanNo1Based);
}

/// <summary>
/// Name is tried before key, both case-insensitively, so a stale name that matches no option still
/// lets a matching key resolve. Returns null when both miss or MaterialOptions is null.
/// </summary>
private SteelMaterial ResolveMaterialAssignment(SpanMaterialAssignment assignment)
{
    if (assignment == null || MaterialOptions == null) return null;
    string key = assignment.MaterialKey;
    string name = assignment.MaterialName;

    if (!string.IsNullOrWhiteSpace(name))
    {
        SteelMaterial byName = MaterialOptions.FirstOrDefault(material =>
            material != null && string.Equals(material.Name, name, StringComparison.OrdinalIgnoreCase));
        if (byName != null) return byName;
    }

    if (!string.IsNullOrWhiteSpace(key))
    {
        SteelMaterial byKey = MaterialOptions.FirstOrDefault(material =>
            material != null && string.Equals(BuildMaterialKey(material.Name), key, StringComparison.OrdinalIgnoreCase));
        if (byKey != null) return byKey;
    }

    return null;
}

/// <summary>
/// Auto and any other value not listed below map to Class2.
/// </summary>
private static SectionClass ToEurocodeSectionClass(SectionClassValue value)
{
    switch (value)
    {
        case SectionClassValue.Class1: return SectionClass.Class1;
        case SectionClassValue.Class3: return SectionClass.Class3;
        case SectionClassValue.Class4: return SectionClass.Class4;
        default: return SectionClass.Class2;
    }
}

        private void RedrawIfNeeded()
        {
            ApplyDiagramSettingsFromUI();
        }

        /// <summary>
        /// Panning is hosted by the canvas's visual parent when that is a FrameworkElement, and by
        /// the canvas itself otherwise.
        /// </summary>
        private System.Windows.FrameworkElement GetPlotPanHost()
        {
            if (PlotCanvas == null) return null;
            return VisualTreeHelper.GetParent(PlotCanvas) as System.Windows.FrameworkElement ?? PlotCanvas;
        }

        private static double ClampDouble(double v, double min, double max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// Keeps the zoomed plot in view. On each axis, a plot no larger than the canvas is
        /// centred, and a larger one can be dragged only until a 60 px margin shows at either edge.
        /// For example, width 800 at scale 2 gives a zoomed width of 1600, so OffsetX is held in
        /// [-860, 60].
        /// </summary>
        private Matrix ClampPlotMatrix(Matrix m)
        {
            if (PlotCanvas == null) return m;

            double w = PlotCanvas.ActualWidth;
            double h = PlotCanvas.ActualHeight;
            // Before layout the size is at most 1, so the matrix is returned unchanged.
            if (w <= 1 || h <= 1) return m;

            double sx = Math.Abs(m.M11);
            double sy = Math.Abs(m.M22);
            // A near-zero scale is treated as 1 so the zoomed extent does not collapse.
            if (sx < 1e-9) sx = 1.0;
            if (sy < 1e-9) sy = 1.0;

            double zw = w * sx;
            double zh = h * sy;

            if (zw <= w)
            {
                m.OffsetX = 0.5 * (w - zw);
            }
            else
            {
                double minX = w - zw - 60.0;
                double maxX = 60.0;
                m.OffsetX = ClampDouble(m.OffsetX, minX, maxX);
            }

            if (zh <= h)
            {
                m.OffsetY = 0.5 * (h - zh);
            }
            else
            {
                double minY = h - zh - 60.0;
                double maxY = 60.0;
                m.OffsetY = ClampDouble(m.OffsetY, minY, maxY);
            }

            return m;
        }

        /// <summary>
        /// Each matrix is clamped, stored in _canvasMatrix and pushed to the transform before
        /// stroke widths and text are updated for the new zoom.
        /// </summary>
        private void ApplyCanvasMatrix(Matrix m)
        {
            _canvasMatrix = ClampPlotMatrix(m);
            _canvasTransform.Matrix = _canvasMatrix;
            UpdateNonScalingStrokeThickness();
            UpdateNonScalingTextCrisp();
        }

        private void ResetPlotView()
        {
            _canvasMatrix = Matrix.Identity;
            ApplyCanvasMatrix(_canvasMatrix);
        }

        private static bool IsCtrlKeyDownNow()
        {
            return (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        }

        /// <summary>
        /// The scale on each axis is the length of a matrix row vector, so rotation or skew does
        /// not hide zoom; the larger one is returned, or 1 when the result is invalid.
        /// </summary>
        private double GetPlotZoomScale()
        {
            double sx = 1.0;
            double sy = 1.0;

            try
            {
                sx = Math.Sqrt(_canvasMatrix.M11 * _canvasMatrix.M11 + _canvasMatrix.M12 * _canvasMatrix.M12);
                sy = Math.Sqrt(_canvasMatrix.M21 * _canvasMatrix.M21 + _canvasMatrix.M22 * _canvasMatrix.M22);
            }
            catch
            {
                return 1.0;
            }

            double scale = Math.Max(sx, sy);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 1e-9) return 1.0;
            return scale;
        }

        private static bool IsFiniteCanvasPoint(System.Windows.Point p)
        {
            return !double.IsNaN(p.X) && !double.IsInfinity(p.X) &&
                   !double.IsNaN(p.Y) && !double.IsInfinity(p.Y);
        }

        /// <summary>
        /// Maps the mouse position from window coordinates through the inverse of the
        /// canvas-to-window transform to get the point in the canvas's own coordinates; returns
        /// false when the result is unavailable or not finite.
        /// </summary>
        private bool TryGetPlotCanvasLogicalMousePoint(MouseEventArgs e, out System.Windows.Point pCanvas)
        {
            pCanvas = new System.Windows.Point(0, 0);
            if (e == null || PlotCanvas == null) return false;

            try
            {
                System.Windows.Point pEvent = e.GetPosition(this);

                var toWindow = PlotCanvas.TransformToAncestor(this);
                var fromWindowToCanvas = toWindow != null ? toWindow.Inverse : null;
                if (fromWindowToCanvas == null) return false;

                pCanvas = fromWindowToCanvas.Transform(pEvent);
                return IsFiniteCanvasPoint(pCanvas);
            }
            catch
            {
                try
                {
                    // Fallback for no-scale/no-offset cases.
                    pCanvas = e.GetPosition(PlotCanvas);
                    return IsFiniteCanvasPoint(pCanvas);
                }
                catch
                {
                    pCanvas = new System.Windows.Point(0, 0);
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads a property of this window by exact name, then a field with that name. Only double,
        /// float, int and decimal values are used, so any other type or any error gives the
        /// fallback.
        /// </summary>
        private double ReadOptionalDoubleMember(string memberName, double fallback)
        {
            if (string.IsNullOrWhiteSpace(memberName)) return fallback;

            try
            {
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

                PropertyInfo pi = this.GetType().GetProperty(memberName, flags);
                if (pi != null && pi.CanRead)
                {
                    object raw = pi.GetValue(this, null);
                    if (raw is double) return (double)raw;
                    if (raw is float) return (float)raw;
                    if (raw is int) return (int)raw;
                    if (raw is decimal) return (double)(decimal)raw;
                }

                FieldInfo fi = this.GetType().GetField(memberName, flags);
                if (fi != null)
                {
                    object raw = fi.GetValue(this);
                    if (raw is double) return (double)raw;
                    if (raw is float) return (float)raw;
                    if (raw is int) return (int)raw;
                    if (raw is decimal) return (double)(decimal)raw;
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Invariant culture is tried before the current culture, so "1.5" parses as 1.5 everywhere
        /// while "1,5" falls through to the current culture; NaN and infinity are rejected.
        /// </summary>
        private bool TryParseOptionalRendererDouble(string text, out double value)
        {
            value = 0.0;

            if (string.IsNullOrWhiteSpace(text)) return false;

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return !(double.IsNaN(value) || double.IsInfinity(value));

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return !(double.IsNaN(value) || double.IsInfinity(value));

            return false;
        }

        /// <summary>
        /// Looks up a named TextBox in this window's namescope; a missing box or text that does not
        /// parse gives the fallback.
        /// </summary>
        private double ReadOptionalDoubleTextBox(string textBoxName, double fallback)
        {
            if (string.IsNullOrWhiteSpace(textBoxName)) return fallback;

            try
            {
                TextBox tb = this.FindName(textBoxName) as TextBox;
                if (tb == null) return fallback;

                double value;
                if (TryParseOptionalRendererDouble(tb.Text, out value)) return value;
            }
            catch
            {
            }

            return fallback;
        }


        /// <summary>
        /// An unchecked or indeterminate box counts as false; only a missing box or an error
        /// returns the fallback.
        /// </summary>
        private bool IsOptionalCheckBoxChecked(string checkBoxName, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(checkBoxName)) return fallback;

            try
            {
                CheckBox cb = this.FindName(checkBoxName) as CheckBox;
                if (cb != null) return cb.IsChecked == true;
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Units are shown unless the checkbox exists and is not checked.
        /// </summary>
        private bool ShouldShowSectionLabelUnits()
        {
            return IsOptionalCheckBoxChecked("SectionLabelUnitsCheck", true);
        }

        /// <summary>
        /// Beam section labels are shown unless the checkbox exists and is not checked.
        /// </summary>
        private bool ShouldShowBeamSectionLabels()
        {
            return IsOptionalCheckBoxChecked("BeamSectionLabelsCheck", true);
        }

        /// <summary>
        /// Sets a writable renderer property by name. A nullable property uses its underlying type.
        /// A value of a different type is converted: strings parse to enums case-insensitively,
        /// numbers convert to enums, and other types go through Convert.ChangeType with invariant
        /// culture. Any failure leaves the property unchanged.
        /// </summary>
        private static void TrySetRendererPropOn(object renderer, string propName, object value)
        {
            if (renderer == null || string.IsNullOrWhiteSpace(propName)) return;

            try
            {
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                PropertyInfo pi = renderer.GetType().GetProperty(propName, flags);
                if (pi == null || !pi.CanWrite) return;

                object converted = value;
                Type targetType = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;

                // Use a value that already has the target type as it is;
                // convert or parse only otherwise.
                if (value != null && !targetType.IsInstanceOfType(value))
                {
                    if (targetType.IsEnum)
                    {
                        if (value is string s)
                            converted = Enum.Parse(targetType, s, true);
                        else
                            converted = Enum.ToObject(targetType, value);
                    }
                    else
                    {
                        converted = Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
                    }
                }

                pi.SetValue(renderer, converted, null);
            }
            catch
            {
            }
        }

    }

#pragma warning restore CS8600
#pragma warning restore CS8601
#pragma warning restore CS8602
#pragma warning restore CS8603
#pragma warning restore CS8605
#pragma warning restore CS8618
#pragma warning restore CS8625
}
