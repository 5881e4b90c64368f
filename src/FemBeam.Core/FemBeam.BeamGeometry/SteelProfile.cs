/*
 * Holds one cross-section and turns its stored data into section values for design. For welded and
 * HATT sections, TryCalcOppsveist and TryCalcHatt build the outline from rectangles, pass them to
 * PolygonSectionMath.Calculate for area, centroid, inertia and moduli, then add closed-form
 * torsion, warping and shear-area values. The Try…Props methods copy that result out in m-units,
 * while the TryMaterialize… methods write it back into the catalogue fields, so the unit readers
 * return it afterwards. Section class overrides travel between a span's classification assignment
 * and this section through Capture/ApplySectionClassOverrides. TryCalcHattSectionClass reuses the
 * HATT validation and then classifies each plate by its c/t ratio.
 */
using System;
using System.Collections.Generic;
using FemBeam.CoreModel;
using Newtonsoft.Json;
using ZennoDor.SectionLibrary;

namespace FemBeam.BeamGeometry
{
    /// <summary>
    /// One section of the profile list: a catalogue section (ZennoDorSections.json), a welded
    /// "Oppsveist" section (Opp_Type I, BOX, HK or PLATE with the Opp_* dimensions) or a HATT/HSQ hat
    /// section (Bt, Ttf, H, D, Ts1, Ts2, C1, C2, Bb, Tbf). Dimensions are in mm. Section values are
    /// kept in the catalogue units (Ax10_2_mm2 = cm², Iy10_4_mm4 = cm⁴, Wy10_3_mm3 = cm³,
    /// Iw10_6_mm6 = cm⁶) and read in m-units (Ax_m2, Iy_m4, Wy_m3 …) or mm-units (Iy_mm4 …);
    /// those readers give a property override (m-units) first.
    /// </summary>
    public class SteelProfile
    {
        /// <summary>
        /// The numbers 1–4 are relied on: Max compares classes by this ordering, and the HATT
        /// status text casts them to int.
        /// </summary>
        public enum Ec3SectionClass
        {
            Class1 = 1,
            Class2 = 2,
            Class3 = 3,
            Class4 = 4
        }

        /// <summary>Section values of a welded section, m-units; Zbar_m from the underside.</summary>
        public sealed class OppProps
        {
            public double A_m2 { get; set; }
            public double Zbar_m { get; set; }
            public double Iy_m4 { get; set; }
            public double Wy_m3 { get; set; }
            public double Wpy_m3 { get; set; }
            public double Iz_m4 { get; set; }
            public double Wz_m3 { get; set; }
            public double Wpz_m3 { get; set; }
            public double It_m4 { get; set; }
            public double Iw_m6 { get; set; }
            public double Az_m2 { get; set; }
        }

        /// <summary>Section values of a HATT section about y, m-units; Zbar_m from the underside.</summary>
        public sealed class HattYProps
        {
            public double A_m2 { get; set; }
            public double Zbar_m { get; set; }
            public double Iy_m4 { get; set; }
            public double We_m3 { get; set; }
            public double Wp_m3 { get; set; }
            public double Iz_m4 { get; set; }
            public double Wz_m3 { get; set; }
            public double Wpz_m3 { get; set; }
            public double It_m4 { get; set; }
            public double Az_m2 { get; set; }
        }

        /// <summary>Section class overrides kept with the section and applied to every span using it.</summary>
        public sealed class ClassOverrides
        {
            /// <summary>
            /// Either side may be null; ApplySectionClassOverrides then leaves that side of the
            /// assignment untouched.
            /// </summary>
            public SectionClassOverride MPlus { get; set; }
            public SectionClassOverride MMinus { get; set; }
        }

        public int Profilnr { get; set; }
        public string Profile { get; set; }
        public string Series { get; set; }
        public string Dim { get; set; }
        public string LibrarySectionId { get; set; }
        public bool IsManualProfileName { get; set; }
        /// <summary>
        /// A section whose stored data never set MaterialType stays Steel.
        /// </summary>
        public SectionMaterialType MaterialType { get; set; } = SectionMaterialType.Steel;
        public SectionTopology SectionTopology { get; set; }
        /// <summary>
        /// A null DesignSupport counts as supported in CanUseForSteelCrossSectionDesign.
        /// </summary>
        public SectionDesignSupport DesignSupport { get; set; }

        // Catalogue and HATT dimensions (mm).
        public double? H_mm { get; set; }
        public double? B_mm { get; set; }
        public double? T_mm { get; set; }
        public double? D_mm { get; set; }
        public double? Bt_mm { get; set; }
        public double? Ttf_mm { get; set; }
        public double? Ts1_mm { get; set; }
        public double? Ts2_mm { get; set; }
        public double? C1_mm { get; set; }
        public double? C2_mm { get; set; }
        public double? Bb_mm { get; set; }
        public double? Tbf_mm { get; set; }

        // Welded ("Oppsveist") dimensions (mm).
        public string Opp_Type { get; set; }
        public double? Opp_H_mm { get; set; }
        public double? Opp_B_mm { get; set; }
        public double? Opp_BTop_mm { get; set; }
        public double? Opp_BBottom_mm { get; set; }
        public double? Opp_Tf_mm { get; set; }
        public double? Opp_Tw_mm { get; set; }
        public double? Opp_T_mm { get; set; }
        public double? Opp_C_mm { get; set; }
        public double? Opp_R_mm { get; set; }

        // Section values in the catalogue units.
        public double? Ax10_2_mm2 { get; set; }
        public double? Ay10_2_mm2 { get; set; }
        public double? Az10_2_mm2 { get; set; }
        public double? Iy10_4_mm4 { get; set; }
        public double? Iz10_4_mm4 { get; set; }
        public double? It10_4_mm4 { get; set; }
        public double? Iw10_6_mm6 { get; set; }
        public double? Wy10_3_mm3 { get; set; }
        public double? Wz10_3_mm3 { get; set; }
        public double? Wyp10_3_mm3 { get; set; }
        public double? Wzp10_3_mm3 { get; set; }
        public string Y_Y { get; set; }
        public string Z_Z { get; set; }

        /// <summary>User values that replace catalogue values, m-units (m², m⁴, m⁶, m³).</summary>
        public Dictionary<SectionPropertyKey, double> PropertyOverrides { get; set; }

        /// <summary>
        /// Stays null until CaptureSectionClassOverrides is called with a non-null assignment.
        /// </summary>
        public ClassOverrides SectionClassOverrides { get; set; }

        /// <summary>
        /// Example: Ax10_2_mm2 = 53.8 (cm²) with no override gives 53.8 × 1e-4 = 0.00538 m², and a
        /// null catalogue value gives null.
        /// </summary>
        [JsonIgnore] public double? Ax_m2 => Value(SectionPropertyKey.A, Ax10_2_mm2, 1e-4);
        [JsonIgnore] public double? Ay_m2 => Value(SectionPropertyKey.Ay, Ay10_2_mm2, 1e-4);
        [JsonIgnore] public double? Az_m2 => Value(SectionPropertyKey.Az, Az10_2_mm2, 1e-4);
        [JsonIgnore] public double? Iy_m4 => Value(SectionPropertyKey.Iy, Iy10_4_mm4, 1e-8);
        [JsonIgnore] public double? Iz_m4 => Value(SectionPropertyKey.Iz, Iz10_4_mm4, 1e-8);
        [JsonIgnore] public double? Wy_m3 => Value(SectionPropertyKey.Wy, Wy10_3_mm3, 1e-6);
        [JsonIgnore] public double? Wz_m3 => Value(SectionPropertyKey.Wz, Wz10_3_mm3, 1e-6);

        /// <summary>
        /// The mm readers scale the m-unit results, so they inherit any override. Example:
        /// Iy10_4_mm4 = 8356 gives 8.356e-5 m⁴, then 8.356e7 mm⁴.
        /// </summary>
        [JsonIgnore] public double? Iy_mm4 => Iy_m4 * 1e12;
        [JsonIgnore] public double? Iz_mm4 => Iz_m4 * 1e12;
        /// <summary>
        /// It and Iw go through Value directly. The factors 1e-8·1e12 and 1e-12·1e18 convert cm⁴ to
        /// mm⁴ and cm⁶ to mm⁶ via m-units.
        /// </summary>
        [JsonIgnore] public double? It_mm4 => Value(SectionPropertyKey.It, It10_4_mm4, 1e-8) * 1e12;
        [JsonIgnore] public double? Iw_mm6 => Value(SectionPropertyKey.Iw, Iw10_6_mm6, 1e-12) * 1e18;
        [JsonIgnore] public double? Wy_mm3 => Wy_m3 * 1e9;
        [JsonIgnore] public double? Wyp_mm3 => Value(SectionPropertyKey.WplY, Wyp10_3_mm3, 1e-6) * 1e9;

        [JsonIgnore]
        public bool HasActivePropertyOverrides
        {
            get
            {
                // Applies the same test Value uses, so an entry Value would ignore does not count
                // as active. Zero, negative, NaN (which fails v > 0) and infinite entries are not
                // active.
                if (PropertyOverrides == null) return false;
                foreach (double v in PropertyOverrides.Values)
                {
                    if (v > 0.0 && !double.IsInfinity(v)) return true;
                }

                return false;
            }
        }

        [JsonIgnore] public string MaterialTypeText => MaterialType.ToString();

        /// <summary>Steel sections the catalogue does not mark as unsupported for cross-section design.</summary>
        [JsonIgnore]
        public bool CanUseForSteelCrossSectionDesign =>
            MaterialType == SectionMaterialType.Steel &&
            (DesignSupport == null || DesignSupport.SupportsSteelCrossSection);

        /// <summary>
        /// An override is returned as stored, without toSi, so overrides must already be in
        /// m-units. Otherwise the catalogue value is scaled, and a null catalogue value stays null
        /// through the lifted multiply.
        /// </summary>
        private double? Value(SectionPropertyKey key, double? catalogueValue, double toSi)
        {
            double v;
            if (PropertyOverrides != null && PropertyOverrides.TryGetValue(key, out v) && v > 0.0 && !double.IsInfinity(v))
                return v;

            return catalogueValue * toSi;
        }

        // ------------------------------------------------------------------
        // Section class overrides
        // ------------------------------------------------------------------

        /// <summary>Keeps the M+/M− overrides of an edited classification with this section.</summary>
        public void CaptureSectionClassOverrides(SectionClassificationAssignment assignment)
        {
            // A null assignment leaves any previously captured overrides in place.
            if (assignment == null)
                return;

            // Both sides are replaced. A side the assignment lacks becomes a new default
            // SectionClassOverride, so after a capture MPlus and MMinus are both non-null.
            SectionClassOverrides = new ClassOverrides
            {
                MPlus = assignment.MPlusOverride?.Clone() ?? new SectionClassOverride(),
                MMinus = assignment.MMinusOverride?.Clone() ?? new SectionClassOverride()
            };
        }

        /// <summary>Writes this section's captured M+/M− overrides into a span's classification.</summary>
        public void ApplySectionClassOverrides(SectionClassificationAssignment assignment)
        {
            // Sides left null here are skipped, keeping whatever the assignment already had.
            if (assignment == null || SectionClassOverrides == null)
                return;

            if (SectionClassOverrides.MPlus != null)
                assignment.MPlusOverride = SectionClassOverrides.MPlus.Clone();
            if (SectionClassOverrides.MMinus != null)
                assignment.MMinusOverride = SectionClassOverrides.MMinus.Clone();
        }

        // ------------------------------------------------------------------
        // Welded ("Oppsveist") sections
        // ------------------------------------------------------------------

        /// <summary>
        /// Section values of the welded section Opp_Type describes: I (Opp_H, Opp_BTop/Opp_BBottom or
        /// Opp_B, Opp_Tf, Opp_Tw), BOX (Opp_H, Opp_B, Opp_T), HK (Opp_H, Opp_B, flange Opp_T, webs Opp_Tw
        /// set in by Opp_C) or PLATE (Opp_B wide, Opp_H high).
        /// </summary>
        public bool TryCalcOppsveist_Props(out OppProps props, out string error)
        {
            props = null;
            SectionProperties p;
            if (!TryCalcOppsveist(out p, out error))
                return false;

            props = new OppProps
            {
                A_m2 = p.AreaMm2 * 1e-6,
                Zbar_m = (p.CentroidYmm - p.MinYmm) * 1e-3,
                Iy_m4 = p.IyMm4 * 1e-12,
                Wy_m3 = p.WyMm3 * 1e-9,
                Wpy_m3 = (p.WpyMm3 ?? 0.0) * 1e-9,
                Iz_m4 = p.IzMm4 * 1e-12,
                Wz_m3 = p.WzMm3 * 1e-9,
                Wpz_m3 = (p.WpzMm3 ?? 0.0) * 1e-9,
                It_m4 = (p.ItMm4 ?? 0.0) * 1e-12,
                Iw_m6 = (p.IwMm6 ?? 0.0) * 1e-18,
                Az_m2 = (p.AzMm2 ?? 0.0) * 1e-6
            };
            return true;
        }

        /// <summary>
        /// Calculates the welded section and writes its values to the catalogue fields; with
        /// persistDerivedFlangeWidths an I section's missing top/bottom widths are set to Opp_B.
        /// </summary>
        public bool TryMaterializeOppsveistToJsonFields(out string error, bool persistDerivedFlangeWidths)
        {
            SectionProperties p;
            if (!TryCalcOppsveist(out p, out error))
                return false;

            // Runs only after the calculation succeeded. Storing Opp_B in the missing widths makes
            // the fields match the widths the calculation already fell back to.
            if (persistDerivedFlangeWidths && OppType() == "I")
            {
                if (!Positive(Opp_BTop_mm)) Opp_BTop_mm = Opp_B_mm;
                if (!Positive(Opp_BBottom_mm)) Opp_BBottom_mm = Opp_B_mm;
            }

            // Overwrites the catalogue fields, so Ax_m2 and the other readers return these values
            // from now on unless an override exists.
            WriteFields(p);
            return true;
        }

        private string OppType()
        {
            // A null type becomes empty, and trimming plus upper-casing lets " box " match "BOX".
            return (Opp_Type ?? string.Empty).Trim().ToUpperInvariant();
        }

        private bool TryCalcOppsveist(out SectionProperties p, out string error)
        {
            p = null;
            error = null;
            string type = OppType();
            // Missing H or B become 0, which fails the positive checks in every branch.
            double h = Opp_H_mm ?? 0.0;
            double b = Opp_B_mm ?? 0.0;

            if (type == "I")
            {
                // A missing or non-positive top or bottom width falls back to Opp_B. Example:
                // Opp_B = 200 with Opp_BTop null gives bt = 200.
                double bt = Positive(Opp_BTop_mm) ? Opp_BTop_mm.Value : b;
                double bb = Positive(Opp_BBottom_mm) ? Opp_BBottom_mm.Value : b;
                double tf = Opp_Tf_mm ?? 0.0;
                double tw = Opp_Tw_mm ?? 0.0;
                // The flanges must not meet (2·Tf < H), and the web may not be wider than the
                // narrower flange.
                if (h <= 0 || bt <= 0 || bb <= 0 || tf <= 0 || tw <= 0 || 2.0 * tf >= h || tw > Math.Min(bt, bb))
                {
                    error = "Welded I needs H > 2·Tf, flange widths ≥ Tw and positive Tf, Tw.";
                    return false;
                }

                double hw = h - 2.0 * tf;
                // The coordinates have y = 0 at the underside and x centred on the web: bottom
                // flange from 0 to tf, web from tf to h − tf, top flange from h − tf to h.
                p = Calculate(
                    Rect(-0.5 * bb, 0.0, 0.5 * bb, tf, 1),
                    Rect(-0.5 * tw, tf, 0.5 * tw, h - tf, 1),
                    Rect(-0.5 * bt, h - tf, 0.5 * bt, h, 1));
                double izTop = tf * bt * bt * bt / 12.0;
                double izBottom = tf * bb * bb * bb / 12.0;
                // It is the open-section sum of b·t³/3 over both flanges and the clear web hw.
                // Example: h = 400, bt = bb = 200, tf = 20, tw = 10 gives hw = 360 and It =
                // (400·8000 + 360·1000)/3 ≈ 1,186,667 mm⁴.
                p.ItMm4 = ((bt + bb) * tf * tf * tf + hw * tw * tw * tw) / 3.0;
                // The two flange Iz values are combined as a series pair and multiplied by the
                // squared distance between the flange midplanes. Example continued: izTop =
                // izBottom = 13,333,333, so Iw = 6,666,667 · 380² ≈ 9.63e11 mm⁶.
                p.IwMm6 = izTop * izBottom / (izTop + izBottom) * (h - tf) * (h - tf);
                // The shear area is the clear web height times the web thickness.
                p.AzMm2 = hw * tw;
                return true;
            }

            if (type == "BOX")
            {
                double t = Opp_T_mm ?? 0.0;
                if (h <= 0 || b <= 0 || t <= 0 || 2.0 * t >= h || 2.0 * t >= b)
                {
                    error = "Welded BOX needs H and B greater than 2·T.";
                    return false;
                }

                // The outer rectangle carries sign +1 and the inner hole −1, so the hole is taken
                // out of the outer area.
                p = Calculate(
                    Rect(-0.5 * b, 0.0, 0.5 * b, h, 1),
                    Rect(-0.5 * b + t, t, 0.5 * b - t, h - t, -1));
                // Uses the midline cell (b − t) × (h − t) with uniform walls. Example: b = h =
                // 200, t = 10 gives area 36,100, Σs/t = 76 and It = 4·36,100²/76 = 68,590,000 mm⁴.
                p.ItMm4 = Bredt(b - t, h - t, t, t, t, t);
                p.IwMm6 = 0.0;
                // The shear area counts the two side walls over the clear height h − 2t.
                p.AzMm2 = 2.0 * t * (h - 2.0 * t);
                return true;
            }

            if (type == "HK")
            {
                double t = Opp_T_mm ?? 0.0;
                double tw = Opp_Tw_mm ?? 0.0;
                // A negative C is clamped to 0, which puts the webs flush with the flange edges.
                double c = Math.Max(0.0, Opp_C_mm ?? 0.0);
                // inner is the clear gap between the webs and must stay positive for a cell to
                // exist.
                double inner = b - 2.0 * c - 2.0 * tw;
                if (h <= 0 || b <= 0 || t <= 0 || tw <= 0 || 2.0 * t >= h || inner <= 0)
                {
                    error = "Welded HK needs H > 2·T and B > 2·(C + Tw).";
                    return false;
                }

                // x0 and x1 are the outer faces of the webs, each set in by c from the flange
                // edges.
                double x0 = -0.5 * b + c;
                double x1 = 0.5 * b - c;
                p = Calculate(
                    Rect(-0.5 * b, 0.0, 0.5 * b, t, 1),
                    Rect(-0.5 * b, h - t, 0.5 * b, h, 1),
                    Rect(x0, t, x0 + tw, h - t, 1),
                    Rect(x1 - tw, t, x1, h - t, 1));
                // This is the distance between the web midlines, (x1 − tw/2) − (x0 + tw/2), used
                // with the midline height h − t.
                double cell = x1 - x0 - tw;
                // The four flange overhangs of length c outside the cell are added as open strips,
                // each contributing c·t³/3.
                p.ItMm4 = Bredt(cell, h - t, t, t, tw, tw) + 4.0 * c * t * t * t / 3.0;
                p.IwMm6 = 0.0;
                p.AzMm2 = 2.0 * tw * (h - 2.0 * t);
                return true;
            }

            if (type == "PLATE")
            {
                if (h <= 0 || b <= 0)
                {
                    error = "PLATE needs positive H and B.";
                    return false;
                }

                p = Calculate(Rect(-0.5 * b, 0.0, 0.5 * b, h, 1));
                // The rectangle torsion constant uses the long side and the short side, so ratio
                // is at most 1. Example: b = 200, h = 20 gives ratio 0.1, factor ≈ 0.3123 and It ≈
                // 0.3123·200·8000 ≈ 499,700 mm⁴.
                double thick = Math.Max(b, h);
                double thin = Math.Min(b, h);
                double ratio = thin / thick;
                p.ItMm4 = Math.Max(0.0, 1.0 / 3.0 - 0.21 * ratio * (1.0 - Math.Pow(ratio, 4.0) / 12.0)) * thick * thin * thin * thin;
                p.IwMm6 = 0.0;
                // The shear area of a plate is its whole area.
                p.AzMm2 = b * h;
                return true;
            }

            // An empty type and an unknown type get different messages, and the unknown one quotes
            // Opp_Type as entered.
            error = string.IsNullOrWhiteSpace(type)
                ? "The welded profile has no Opp_Type (I, BOX, HK or PLATE)."
                : "Unsupported welded profile type '" + Opp_Type + "'. Supported types are I, BOX, HK and PLATE.";
            return false;
        }

        // ------------------------------------------------------------------
        // HATT / HSQ hat sections
        // ------------------------------------------------------------------
        // Bottom plate Bb × Tbf (Bb = Bt + C1 + C2), two webs Ts1 and Ts2 standing on it under the
        // outer edges of Bt, H − D high, and the top plate Bt − Ts1 − Ts2 wide between the webs, its
        // upper face H above the bottom plate.

        /// <summary>
        /// Section values of the HATT section. With allowDerivedTongueFlanges, missing C1/C2 are taken
        /// as (Bb − Bt)/2.
        /// </summary>
        public bool TryCalcHatt_Iy_We_Wp_Yy(out HattYProps props, out string error, bool allowDerivedTongueFlanges)
        {
            props = null;
            double c1;
            double c2;
            SectionProperties p;
            if (!TryCalcHatt(allowDerivedTongueFlanges, out p, out c1, out c2, out error))
                return false;

            props = new HattYProps
            {
                A_m2 = p.AreaMm2 * 1e-6,
                Zbar_m = (p.CentroidYmm - p.MinYmm) * 1e-3,
                Iy_m4 = p.IyMm4 * 1e-12,
                We_m3 = p.WyMm3 * 1e-9,
                Wp_m3 = (p.WpyMm3 ?? 0.0) * 1e-9,
                Iz_m4 = p.IzMm4 * 1e-12,
                Wz_m3 = p.WzMm3 * 1e-9,
                Wpz_m3 = (p.WpzMm3 ?? 0.0) * 1e-9,
                It_m4 = (p.ItMm4 ?? 0.0) * 1e-12,
                Az_m2 = (p.AzMm2 ?? 0.0) * 1e-6
            };
            return true;
        }

        /// <summary>
        /// Calculates the HATT section and writes its values to the catalogue fields; with
        /// persistDerivedTongueFlanges the derived C1/C2 and Bb = Bt + C1 + C2 are stored too.
        /// </summary>
        public bool TryMaterializeHattToJsonFields(out string error, bool persistDerivedTongueFlanges)
        {
            double c1;
            double c2;
            SectionProperties p;
            // Derived C1/C2 are always allowed here; the flag only decides whether they are
            // stored.
            if (!TryCalcHatt(true, out p, out c1, out c2, out error))
                return false;

            if (persistDerivedTongueFlanges)
            {
                C1_mm = c1;
                C2_mm = c2;
                // Bt_mm has a value at this point because TryCalcHatt succeeds only with bt > 0.
                // Example: Bt = 300 and C1 = C2 = 50 give Bb = 400.
                Bb_mm = Bt_mm.Value + c1 + c2;
            }

            WriteFields(p);
            return true;
        }

        private bool TryCalcHatt(bool allowDerivedTongueFlanges, out SectionProperties p, out double c1, out double c2, out string error)
        {
            p = null;
            error = null;
            double bt = Bt_mm ?? 0.0;
            double h = H_mm ?? 0.0;
            double d = D_mm ?? 0.0;
            double ttf = Ttf_mm ?? 0.0;
            double tbf = Tbf_mm ?? 0.0;
            double ts1 = Ts1_mm ?? 0.0;
            double ts2 = Ts2_mm ?? 0.0;
            // -1 marks a missing overhang, so the check below rejects it unless it was derived
            // from Bb.
            c1 = C1_mm ?? -1.0;
            c2 = C2_mm ?? -1.0;

            // Each missing side gets half the excess of Bb over Bt. Example: Bb = 400, Bt = 300
            // gives c = 50. A Bb smaller than Bt yields a negative c, which the overhang check
            // then rejects.
            if (allowDerivedTongueFlanges && (!C1_mm.HasValue || !C2_mm.HasValue) && Positive(Bb_mm))
            {
                double c = 0.5 * (Bb_mm.Value - bt);
                if (!C1_mm.HasValue) c1 = c;
                if (!C2_mm.HasValue) c2 = c;
            }

            // A missing D becomes 0, which is allowed: the webs then run the full height H.
            if (bt <= 0 || h <= 0 || ttf <= 0 || tbf <= 0 || ts1 <= 0 || ts2 <= 0)
            {
                error = "Missing/invalid HATT geometry (Bt, H, Ttf, Tbf, Ts1, Ts2 must be > 0).";
                return false;
            }

            if (c1 < 0 || c2 < 0)
            {
                error = "Invalid HATT overhangs: C1/C2 must be given and >= 0.";
                return false;
            }

            // topWidth is the clear top plate between the webs, and webHeight is H − D.
            double topWidth = bt - ts1 - ts2;
            double webHeight = h - d;
            if (d < 0 || topWidth <= 0 || webHeight <= 0 || ttf >= h)
            {
                error = "Invalid HATT geometry: needs 0 <= D < H, Ttf < H and Bt > Ts1 + Ts2.";
                return false;
            }

            // x is measured from the left edge of the bottom plate, and the webs' outer faces sit
            // at c1 and c1 + Bt.
            double xLeft = c1;
            double xRight = c1 + bt;
            // Bottom plate from 0 to tbf, webs rising webHeight from tbf, and the top plate
            // between the webs with its upper face at tbf + h.
            p = Calculate(
                Rect(0.0, 0.0, bt + c1 + c2, tbf, 1),
                Rect(xLeft, tbf, xLeft + ts1, tbf + webHeight, 1),
                Rect(xRight - ts2, tbf, xRight, tbf + webHeight, 1),
                Rect(xLeft + ts1, tbf + h - ttf, xRight - ts2, tbf + h, 1));

            // The Bredt cell is measured between midlines: web midlines Bt − (Ts1 + Ts2)/2 apart,
            // and from the bottom plate midline at tbf/2 up to the top plate midline at tbf + h −
            // ttf/2.
            double cellWidth = bt - 0.5 * (ts1 + ts2);
            double cellHeight = h - 0.5 * ttf + 0.5 * tbf;
            // The bottom plate overhangs C1 and C2 outside the cell are added as open strips, (c1
            // + c2)·tbf³/3.
            p.ItMm4 = Bredt(cellWidth, cellHeight, ttf, tbf, ts1, ts2) + (c1 + c2) * tbf * tbf * tbf / 3.0;
            // The shear area is both webs times webHeight.
            p.AzMm2 = (ts1 + ts2) * webHeight;
            return true;
        }

        /// <summary>
        /// EN 1993-1-1 Table 5.2 classes of the HATT section: top flange as an internal part between the
        /// webs, bottom flange outstands C1/C2, webs in bending over H − Ttf; M+ compresses the top
        /// flange, M− the bottom flange.
        /// </summary>
        public bool TryCalcHattSectionClass(
            double fy_MPa,
            out Ec3SectionClass topFlange,
            out Ec3SectionClass bottomFlange,
            out Ec3SectionClass web,
            out Ec3SectionClass combinedMPlus,
            out Ec3SectionClass combinedMMinus,
            out string statusMessage)
        {
            // Every output starts at Class4, so a failed call reports the most conservative class.
            topFlange = Ec3SectionClass.Class4;
            bottomFlange = Ec3SectionClass.Class4;
            web = Ec3SectionClass.Class4;
            combinedMPlus = Ec3SectionClass.Class4;
            combinedMMinus = Ec3SectionClass.Class4;

            // Written as !(fy > 0) so that NaN is rejected as well as zero and negative values.
            if (!(fy_MPa > 0.0) || double.IsInfinity(fy_MPa))
            {
                statusMessage = "fy must be > 0.";
                return false;
            }

            SectionProperties unused;
            double c1;
            double c2;
            // This validates the geometry first, so the .Value reads below cannot meet a null.
            if (!TryCalcHatt(true, out unused, out c1, out c2, out statusMessage))
                return false;

            // Example: fy = 355 gives eps = sqrt(235/355) ≈ 0.8136.
            double eps = Math.Sqrt(235.0 / fy_MPa);
            double ttf = Ttf_mm.Value;
            double tbf = Tbf_mm.Value;
            double hw = H_mm.Value - ttf;

            // The top flange uses internal-part limits 33/38/42·ε. Example: Bt = 300, Ts1 = Ts2 =
            // 10, Ttf = 10 gives c/t = 28, which exceeds 26.85 but not 30.92 at ε 0.8136, so it is
            // Class2.
            topFlange = ClassFromCt((Bt_mm.Value - Ts1_mm.Value - Ts2_mm.Value) / ttf, eps, 33.0, 38.0, 42.0);
            // A zero overhang counts as Class1; otherwise outstand limits of 9/10/14·ε apply, and
            // the worse side governs.
            Ec3SectionClass left = c1 <= 1e-9 ? Ec3SectionClass.Class1 : ClassFromCt(c1 / tbf, eps, 9.0, 10.0, 14.0);
            Ec3SectionClass right = c2 <= 1e-9 ? Ec3SectionClass.Class1 : ClassFromCt(c2 / tbf, eps, 9.0, 10.0, 14.0);
            bottomFlange = Max(left, right);
            // Each web is checked in bending over H − Ttf with limits 72/83/124·ε, and the thinner
            // web governs.
            web = Max(ClassFromCt(hw / Ts1_mm.Value, eps, 72.0, 83.0, 124.0), ClassFromCt(hw / Ts2_mm.Value, eps, 72.0, 83.0, 124.0));
            combinedMPlus = Max(topFlange, web);
            combinedMMinus = Max(bottomFlange, web);
            // Example status text: "M+: class 2, M-: class 1."
            statusMessage = "M+: class " + (int)combinedMPlus + ", M-: class " + (int)combinedMMinus + ".";
            return true;
        }

        private static Ec3SectionClass ClassFromCt(double ct, double eps, double limit1, double limit2, double limit3)
        {
            // The 1e-12 margin keeps a ratio lying exactly on a limit in the lower class despite
            // rounding.
            if (ct <= limit1 * eps + 1e-12) return Ec3SectionClass.Class1;
            if (ct <= limit2 * eps + 1e-12) return Ec3SectionClass.Class2;
            if (ct <= limit3 * eps + 1e-12) return Ec3SectionClass.Class3;
            return Ec3SectionClass.Class4;
        }

        /// <summary>
        /// Picks the higher class number, that is, the less favourable class.
        /// </summary>
        private static Ec3SectionClass Max(Ec3SectionClass a, Ec3SectionClass b)
        {
            return a >= b ? a : b;
        }

        // ------------------------------------------------------------------
        // Shared plate-section helpers
        // ------------------------------------------------------------------

        private static PolygonLoop Rect(double x0, double y0, double x1, double y1, int materialSign)
        {
            // The corners are listed counter-clockwise for x0 < x1 and y0 < y1; callers pass −1 as
            // materialSign for the BOX hole.
            return new PolygonLoop(
                new List<Point2D> { new Point2D(x0, y0), new Point2D(x1, y0), new Point2D(x1, y1), new Point2D(x0, y1) },
                materialSign);
        }

        private static SectionProperties Calculate(params PolygonLoop[] loops)
        {
            return PolygonSectionMath.Calculate(new List<PolygonLoop>(loops), new List<string>());
        }

        /// <summary>Bredt torsion constant of a single cell (midline widths, wall thicknesses top, bottom, left, right).</summary>
        private static double Bredt(double width, double height, double tTop, double tBottom, double tLeft, double tRight)
        {
            // area is the midline cell area A, and sum is Σs/t over the four walls, giving It =
            // 4A²/Σ(s/t).
            double area = width * height;
            double sum = width / tTop + width / tBottom + height / tLeft + height / tRight;
            return 4.0 * area * area / sum;
        }

        private void WriteFields(SectionProperties p)
        {
            // Converts mm to the catalogue units, e.g. 5380 mm² becomes 53.8. Nullable results
            // that are null stay null, and Ay10_2_mm2 keeps its previous value.
            Ax10_2_mm2 = p.AreaMm2 / 100.0;
            Az10_2_mm2 = p.AzMm2 / 100.0;
            Iy10_4_mm4 = p.IyMm4 / 10000.0;
            Iz10_4_mm4 = p.IzMm4 / 10000.0;
            It10_4_mm4 = p.ItMm4 / 10000.0;
            Iw10_6_mm6 = p.IwMm6 / 1000000.0;
            Wy10_3_mm3 = p.WyMm3 / 1000.0;
            Wz10_3_mm3 = p.WzMm3 / 1000.0;
            Wyp10_3_mm3 = p.WpyMm3 / 1000.0;
            Wzp10_3_mm3 = p.WpzMm3 / 1000.0;
        }

        private static bool Positive(double? value)
        {
            // Requires a value that is both positive and finite; NaN fails the > 0 test.
            return value.HasValue && value.Value > 0.0 && !double.IsInfinity(value.Value);
        }
    }
}
