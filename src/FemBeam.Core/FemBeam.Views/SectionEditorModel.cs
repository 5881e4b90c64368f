/*
 * Each edit runs one fixed cycle. The constructor clones the source, or starts a blank HATT
 * profile, then picks the kind, builds the fields from the profile, recalculates once and
 * snapshots the state. Recalculate writes the fields into the working profile: by reflection for
 * custom kinds, or as SI-unit PropertyOverrides for catalogue sections. It then materializes the
 * section, lists its values, reads the fields back and classifies it. The snapshot string drives
 * change detection, and BuildResult hands out a fresh clone carrying the classification overrides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using Newtonsoft.Json;
using ZennoDor.SectionLibrary;

namespace FemBeam.Views
{
    /// <summary>
    /// The state of the section editors: a working copy of one section, the dimensions (custom welded and
    /// HATT sections) or value overrides (catalogue sections) the user edits, the section values computed
    /// from them through SteelProfile's TryMaterialize*, and the M+/M− classification of
    /// SectionClassificationService with the user's overrides.
    /// </summary>
    public sealed class SectionEditorModel
    {
        /// <summary>
        /// Each entry gives a catalogue-section field and the factor from its shown unit to SI.
        /// SetKind divides a stored override by ToSi and ApplyFields multiplies by it, so 12 cm² is
        /// stored as 12 × 1e-4 = 0.0012 m². The key's ToString also serves as the field's Key.
        /// </summary>
        private static readonly (SectionPropertyKey Key, string Label, string Unit, double ToSi)[] Overrides =
        {
            (SectionPropertyKey.A, "A", "cm²", 1e-4),
            (SectionPropertyKey.Ay, "Ay (shear area y)", "cm²", 1e-4),
            (SectionPropertyKey.Az, "Az (shear area z)", "cm²", 1e-4),
            (SectionPropertyKey.Iy, "Iy", "cm⁴", 1e-8),
            (SectionPropertyKey.Iz, "Iz", "cm⁴", 1e-8),
            (SectionPropertyKey.It, "It", "cm⁴", 1e-8),
            (SectionPropertyKey.Iw, "Iw", "cm⁶", 1e-12),
            (SectionPropertyKey.Wy, "Wel,y", "cm³", 1e-6),
            (SectionPropertyKey.WplY, "Wpl,y", "cm³", 1e-6),
            (SectionPropertyKey.Wz, "Wel,z", "cm³", 1e-6),
            (SectionPropertyKey.WplZ, "Wpl,z", "cm³", 1e-6)
        };

        /// <summary>
        /// When null, the classification reads the working profile itself.
        /// </summary>
        private readonly Func<SteelProfile, SteelProfile> _classificationGeometry;
        /// <summary>
        /// Taken after the constructor's first Recalculate, so derived dimensions filled in by
        /// materializing are already in it and do not show as a change.
        /// </summary>
        private readonly string _initial;

        /// <param name="source">The section to edit; null starts a new custom (HATT) section.</param>
        /// <param name="classificationGeometry">Gives the profile whose dimensions the classification reads
        /// (catalogue sections resolve theirs from the library); null uses the working profile.</param>
        public SectionEditorModel(
            SteelProfile source,
            string materialName,
            double fy_MPa,
            SectionClassificationAssignment assignment,
            Func<SteelProfile, SteelProfile> classificationGeometry)
        {
            Source = source;
            // The JSON round trip keeps edits away from Source. A new profile gets series HATT,
            // and KindOf(null) also yields Hatt.
            Working = source != null ? Clone(source) : new SteelProfile { Series = "HATT" };
            MaterialName = materialName;
            Fy_MPa = fy_MPa;
            Name = source != null ? (source.Profile ?? string.Empty).Trim() : string.Empty;
            Classification = new SectionClassificationEditorModel(assignment);
            _classificationGeometry = classificationGeometry;

            // Order matters: SetKind reads the field values from Working, Recalculate needs
            // Fields, and the snapshot must see the recalculated fields.
            SetKind(KindOf(source));
            Recalculate();
            _initial = Snapshot();
        }

        public SteelProfile Source { get; private set; }

        /// <summary>The edited copy; Recalculate writes the fields and the computed values into it.</summary>
        public SteelProfile Working { get; private set; }

        public string MaterialName { get; private set; }

        public double Fy_MPa { get; private set; }

        public string Name { get; set; }

        public SectionEditorKind Kind { get; private set; }

        public List<SectionEditorField> Fields { get; private set; }

        public SectionClassificationEditorModel Classification { get; private set; }

        /// <summary>Section values of the working profile (label with unit, value) after Recalculate.</summary>
        public List<KeyValuePair<string, string>> ValueRows { get; private set; } = new List<KeyValuePair<string, string>>();

        /// <summary>Method and note of the last classification.</summary>
        public string ClassificationText { get; private set; }

        /// <summary>Why the last Recalculate failed; null when it succeeded.</summary>
        public string Error { get; private set; }

        public bool IsCustom
        {
            get { return Kind != SectionEditorKind.Catalogue; }
        }

        /// <summary>True when the name, the kind or a field differs from the section the editor opened.</summary>
        public bool HasSectionChanges
        {
            // The snapshot holds the kind, the trimmed name and each field value in round-trip
            // format, so any numeric change counts. Classification overrides are not part of it.
            get { return Snapshot() != _initial; }
        }

        /// <summary>
        /// These are the kinds offered for custom sections. Catalogue is absent because ChangeKind
        /// refuses it.
        /// </summary>
        public static IReadOnlyList<SectionEditorKind> CustomKinds { get; } = new[]
        {
            SectionEditorKind.Hatt,
            SectionEditorKind.WeldedI,
            SectionEditorKind.WeldedBox,
            SectionEditorKind.WeldedHk,
            SectionEditorKind.WeldedPlate
        };

        /// <summary>
        /// Also the prefix of default names built by BuildDefaultName.
        /// </summary>
        public static string KindText(SectionEditorKind kind)
        {
            switch (kind)
            {
                case SectionEditorKind.WeldedI: return "Welded I";
                case SectionEditorKind.WeldedBox: return "Welded box";
                case SectionEditorKind.WeldedHk: return "Welded HK";
                case SectionEditorKind.WeldedPlate: return "Plate";
                case SectionEditorKind.Hatt: return "HATT";
                default: return "Catalogue section";
            }
        }

        /// <summary>The kind a section is edited as: its Opp_Type, else its series (HATT/HSQ, Welded/Oppsveist).</summary>
        public static SectionEditorKind KindOf(SteelProfile profile)
        {
            if (profile == null)
                return SectionEditorKind.Hatt;

            // Opp_Type wins over the series and is matched trimmed and case-insensitively, so "
            // box " gives WeldedBox.
            switch ((profile.Opp_Type ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "I": return SectionEditorKind.WeldedI;
                case "BOX": return SectionEditorKind.WeldedBox;
                case "HK": return SectionEditorKind.WeldedHk;
                case "PLATE": return SectionEditorKind.WeldedPlate;
            }

            string series = (profile.Series ?? string.Empty).Trim().ToUpperInvariant();
            if (series == "HATT" || series == "HSQ" || series == "HAT")
                return SectionEditorKind.Hatt;
            // A welded series without an Opp_Type is edited as a welded I.
            if (series == "WELDED" || series == "OPPSVEIST")
                return SectionEditorKind.WeldedI;

            return SectionEditorKind.Catalogue;
        }

        /// <summary>Switches a custom section to another custom kind; dimensions of the same name carry over.</summary>
        public void ChangeKind(SectionEditorKind kind)
        {
            // A catalogue section cannot change kind, and a custom one cannot become catalogue.
            // Picking the same kind returns early so the fields are not rebuilt.
            if (!IsCustom || kind == SectionEditorKind.Catalogue || kind == Kind)
                return;

            ApplyFields();
            SetKind(kind);
        }

        /// <summary>
        /// Writes the name and fields into the working profile, computes its section values and its
        /// classification. False (with Error) when the dimensions do not make a section.
        /// </summary>
        public bool Recalculate()
        {
            ApplyFields();
            // A blank name falls back to a generated one, for example "Welded box 300x200x10".
            Working.Profile = (Name ?? string.Empty).Trim().Length > 0 ? Name.Trim() : BuildDefaultName();

            string error = null;
            bool ok = true;
            // Catalogue sections are not materialized, so ok stays true and their values come from
            // the catalogue columns and the overrides.
            if (Kind == SectionEditorKind.Hatt)
                ok = Working.TryMaterializeHattToJsonFields(out error, true);
            else if (IsCustom)
                ok = Working.TryMaterializeOppsveistToJsonFields(out error, true);

            Error = ok ? null : error;
            ValueRows = ok ? BuildValueRows() : new List<KeyValuePair<string, string>>();

            // Only after success, because failed materializing leaves the stored values
            // unconfirmed.
            if (ok && IsCustom)
            {
                // Derived dimensions (HATT outstands, I flange widths) are shown as stored.
                for (int i = 0; i < Fields.Count; i++)
                    Fields[i].Value = (double?)typeof(SteelProfile).GetProperty(Fields[i].Key).GetValue(Working);
            }

            // On failure the classification service is given null geometry.
            SteelProfile geometry = ok ? (_classificationGeometry != null ? _classificationGeometry(Working) : Working) : null;
            SectionClassificationCalculation calculation = SectionClassificationService.Calculate(geometry, Fy_MPa, MaterialName);
            Classification.ApplyCalculation(calculation);
            // Joins the non-blank parts of Method and Note with ". ", so a missing note leaves
            // just the method.
            ClassificationText = string.Join(". ", new[] { calculation.Method, calculation.Note }.Where(s => !string.IsNullOrWhiteSpace(s)));
            return ok;
        }

        /// <summary>
        /// The edited section to hand back (with the classification overrides captured), or null when
        /// an existing section was not changed and no copy is asked for. Call after a successful Recalculate.
        /// </summary>
        public SteelProfile BuildResult(bool copyRequested)
        {
            // An untouched existing section yields null. Edits to the classification overrides
            // alone do not count, since the snapshot leaves them out.
            if (Source != null && !copyRequested && !HasSectionChanges)
                return null;

            // A fresh clone, so further edits in the editor do not reach the returned profile.
            SteelProfile result = Clone(Working);
            result.CaptureSectionClassOverrides(Classification.Assignment);
            return result;
        }

        private void SetKind(SectionEditorKind kind)
        {
            Kind = kind;
            // A new list on every call, so earlier field objects are dropped, together with any
            // values not yet applied.
            Fields = new List<SectionEditorField>();

            if (kind == SectionEditorKind.Catalogue)
            {
                foreach (var o in Overrides)
                {
                    double v;
                    // An override is shown in catalogue units only when it is stored and positive.
                    // For example, Iy 2.5e-5 m⁴ / 1e-8 gives 2500 cm⁴. Otherwise the field is
                    // null, meaning the catalogue value applies.
                    double? current = Working.PropertyOverrides != null && Working.PropertyOverrides.TryGetValue(o.Key, out v) && v > 0.0
                        ? v / o.ToSi
                        : (double?)null;
                    Fields.Add(new SectionEditorField(o.Key.ToString(), o.Label, o.Unit, current, CatalogueValue(Working, o.Key)));
                }
                return;
            }

            foreach (var d in Dimensions(kind))
            {
                // Each Key must name a public SteelProfile property holding a double or a nullable
                // double.
                double? value = (double?)typeof(SteelProfile).GetProperty(d.Key).GetValue(Working);
                if (kind == SectionEditorKind.WeldedI && (d.Key == "Opp_BTop_mm" || d.Key == "Opp_BBottom_mm") && !value.HasValue)
                    value = Working.Opp_B_mm;
                Fields.Add(new SectionEditorField(d.Key, d.Label, "mm", value, null));
            }
        }

        private void ApplyFields()
        {
            if (Kind == SectionEditorKind.Catalogue)
            {
                // Built from scratch each time: blank, zero, negative, NaN or infinite values drop
                // that override.
                Dictionary<SectionPropertyKey, double> overrides = new Dictionary<SectionPropertyKey, double>();
                foreach (var o in Overrides)
                {
                    // Fields were built from this same table in SetKind, so each key is found.
                    SectionEditorField f = Fields.First(x => x.Key == o.Key.ToString());
                    if (f.Value.HasValue && f.Value.Value > 0.0 && !double.IsInfinity(f.Value.Value))
                        overrides[o.Key] = f.Value.Value * o.ToSi;
                }
                // Null rather than an empty dictionary when no override is left.
                Working.PropertyOverrides = overrides.Count > 0 ? overrides : null;
                return;
            }

            // Null values are written too, so clearing a field clears the property.
            for (int i = 0; i < Fields.Count; i++)
                typeof(SteelProfile).GetProperty(Fields[i].Key).SetValue(Working, Fields[i].Value);

            switch (Kind)
            {
                case SectionEditorKind.WeldedI:
                    Working.Opp_Type = "I";
                    // Opp_B_mm becomes the wider flange, with a missing width counting as 0. For
                    // example, top 200 and bottom 250 give 250.
                    Working.Opp_B_mm = Math.Max(Working.Opp_BTop_mm ?? 0.0, Working.Opp_BBottom_mm ?? 0.0);
                    Working.SectionTopology = SectionTopology.WeldedI;
                    break;
                case SectionEditorKind.WeldedBox:
                    Working.Opp_Type = "BOX";
                    Working.SectionTopology = SectionTopology.WeldedBox;
                    break;
                case SectionEditorKind.WeldedHk:
                    Working.Opp_Type = "HK";
                    Working.SectionTopology = SectionTopology.HkWithCantilever;
                    break;
                case SectionEditorKind.WeldedPlate:
                    Working.Opp_Type = "PLATE";
                    Working.SectionTopology = SectionTopology.Plate;
                    break;
                // Catalogue returned earlier, so this branch serves Hatt only.
                default:
                    Working.Opp_Type = null;
                    Working.SectionTopology = SectionTopology.Hat;
                    break;
            }

            // A welded section keeps the series it came with ("Z (Welded)" …); HATT sections are "HATT".
            bool sourceWelded = Source != null && KindOf(Source) != SectionEditorKind.Catalogue && KindOf(Source) != SectionEditorKind.Hatt;
            // HATT always sets its series. A welded kind gets "Welded" unless the source was
            // welded with a non-blank series, in which case Working.Series is left as it stands.
            if (Kind == SectionEditorKind.Hatt)
                Working.Series = "HATT";
            else if (!sourceWelded || string.IsNullOrWhiteSpace(Source.Series))
                Working.Series = "Welded";
        }

        /// <summary>
        /// The keys are SteelProfile property names read and written by reflection. The array order
        /// is the field order and the order of dimensions in default names.
        /// </summary>
        private static (string Key, string Label)[] Dimensions(SectionEditorKind kind)
        {
            switch (kind)
            {
                case SectionEditorKind.WeldedI:
                    return new[]
                    {
                        ("Opp_H_mm", "H – height"), ("Opp_BTop_mm", "B top – top flange width"),
                        ("Opp_BBottom_mm", "B bottom – bottom flange width"), ("Opp_Tf_mm", "tf – flange thickness"),
                        ("Opp_Tw_mm", "tw – web thickness")
                    };
                case SectionEditorKind.WeldedBox:
                    return new[] { ("Opp_H_mm", "H – height"), ("Opp_B_mm", "B – width"), ("Opp_T_mm", "T – wall thickness") };
                case SectionEditorKind.WeldedHk:
                    return new[]
                    {
                        ("Opp_H_mm", "H – height"), ("Opp_B_mm", "B – flange width"), ("Opp_T_mm", "T – flange thickness"),
                        ("Opp_Tw_mm", "Tw – web thickness"), ("Opp_C_mm", "C – web set-in from the flange edge")
                    };
                case SectionEditorKind.WeldedPlate:
                    // B comes before H, so a default name reads "Plate 200x10".
                    return new[] { ("Opp_B_mm", "B – width"), ("Opp_H_mm", "H – height") };
                default:
                    return new[]
                    {
                        ("Bt_mm", "Bt – width over the webs"), ("H_mm", "H – top face above the bottom plate"),
                        ("D_mm", "D – top of the webs below the top face"), ("Ttf_mm", "Ttf – top plate thickness"),
                        ("Tbf_mm", "Tbf – bottom plate thickness"), ("Ts1_mm", "Ts1 – left web thickness"),
                        ("Ts2_mm", "Ts2 – right web thickness"), ("C1_mm", "C1 – bottom plate outstand, left"),
                        ("C2_mm", "C2 – bottom plate outstand, right")
                    };
            }
        }

        /// <summary>
        /// Gives the catalogue column shown next to each override. The default branch serves WplZ,
        /// the table's last key.
        /// </summary>
        private static double? CatalogueValue(SteelProfile p, SectionPropertyKey key)
        {
            switch (key)
            {
                case SectionPropertyKey.A: return p.Ax10_2_mm2;
                case SectionPropertyKey.Ay: return p.Ay10_2_mm2;
                case SectionPropertyKey.Az: return p.Az10_2_mm2;
                case SectionPropertyKey.Iy: return p.Iy10_4_mm4;
                case SectionPropertyKey.Iz: return p.Iz10_4_mm4;
                case SectionPropertyKey.It: return p.It10_4_mm4;
                case SectionPropertyKey.Iw: return p.Iw10_6_mm6;
                case SectionPropertyKey.Wy: return p.Wy10_3_mm3;
                case SectionPropertyKey.WplY: return p.Wyp10_3_mm3;
                case SectionPropertyKey.Wz: return p.Wz10_3_mm3;
                default: return p.Wzp10_3_mm3;
            }
        }

        /// <summary>
        /// Values stored in metre units are scaled up to cm units, and mm-based ones scaled down.
        /// For example, Iy_m4 8.356e-5 × 1e8 = 8356 cm⁴, and Wyp_mm3 500000 × 1e-3 = 500 cm³.
        /// </summary>
        private List<KeyValuePair<string, string>> BuildValueRows()
        {
            List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
            AddRow(rows, "A [cm²]", Working.Ax_m2 * 1e4);
            AddRow(rows, "Az [cm²]", Working.Az_m2 * 1e4);
            AddRow(rows, "Iy [cm⁴]", Working.Iy_m4 * 1e8);
            AddRow(rows, "Wel,y [cm³]", Working.Wy_m3 * 1e6);
            AddRow(rows, "Wpl,y [cm³]", Working.Wyp_mm3 * 1e-3);
            AddRow(rows, "Iz [cm⁴]", Working.Iz_m4 * 1e8);
            AddRow(rows, "Wel,z [cm³]", Working.Wz_m3 * 1e6);
            AddRow(rows, "It [cm⁴]", Working.It_mm4 * 1e-4);
            AddRow(rows, "Iw [cm⁶]", Working.Iw_mm6 * 1e-6);
            return rows;
        }

        private static void AddRow(List<KeyValuePair<string, string>> rows, string label, double? value)
        {
            // Null, NaN and infinite values are skipped, so the number of rows varies. Up to three
            // decimals in invariant culture, so 8356.04 shows as "8356.04".
            if (value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value))
                rows.Add(new KeyValuePair<string, string>(label, value.Value.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        private string BuildDefaultName()
        {
            // Only positive values, in field order, with one decimal: 300, 200 and 10 give
            // "300x200x10".
            IEnumerable<string> dims = Fields
                .Where(f => f.Value.HasValue && f.Value.Value > 0.0)
                .Select(f => f.Value.Value.ToString("0.#", CultureInfo.InvariantCulture));
            // A catalogue section keeps the name its working profile already carries.
            return IsCustom ? KindText(Kind) + " " + string.Join("x", dims) : Working.Profile;
        }

        private string Snapshot()
        {
            // Null values appear as "-". The round-trip format keeps every bit of a value, so tiny
            // differences still register as changes.
            return Kind + "|" + (Name ?? string.Empty).Trim() + "|" +
                   string.Join(";", Fields.Select(f => f.Value.HasValue ? f.Value.Value.ToString("R", CultureInfo.InvariantCulture) : "-"));
        }

        private static SteelProfile Clone(SteelProfile profile)
        {
            // A deep copy through Json.NET, so only what serializes is copied.
            return JsonConvert.DeserializeObject<SteelProfile>(JsonConvert.SerializeObject(profile));
        }
    }
}
