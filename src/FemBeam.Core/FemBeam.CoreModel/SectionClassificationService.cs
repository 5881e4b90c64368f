/*
 * Classifies a steel section to EN 1993-1-1 for major-axis bending in both directions and returns
 * flange, web and combined classes for M+ and M-. Calculate checks the section, its material type
 * and fy, then resolves a topology: the library value first, then reflected Opp_Type and Series
 * strings. It then dispatches to one routine per shape. Each routine reads dimensions by
 * reflection from ordered lists of candidate member names and compares c/t ratios with limits
 * scaled by epsilon = sqrt(235/fy). Missing or invalid inputs come back as a result whose classes
 * are all Unknown, with a note.
 */
using System;
using System.Globalization;
using System.Reflection;
using FemBeam.BeamGeometry;
using ZennoDor.SectionLibrary;

namespace FemBeam.CoreModel
{
    /// <summary>
    /// Calculates EN 1993-1-1 section class values from a selected section and yield strength.
    /// M+ is checked with the top flange in compression and M- with the bottom flange in compression.
    /// </summary>
    public static class SectionClassificationService
    {
        /// <summary>
        /// Entry point. It returns a SectionClassificationCalculation in every handled case instead
        /// of throwing for bad input. materialName is only copied, trimmed, into the result.
        /// </summary>
        public static SectionClassificationCalculation Calculate(SteelProfile section, double fy_MPa, string materialName = null)
        {
            if (section == null)
            {
                return Unavailable(materialName, fy_MPa, "No section was supplied.");
            }

            // Only Steel and StainlessSteel pass. If reading MaterialType throws, the check is
            // skipped and classification goes on.
            try
            {
                SectionMaterialType materialType = section.MaterialType;
                if (materialType != SectionMaterialType.Steel && materialType != SectionMaterialType.StainlessSteel)
                {
                    // fy is passed as null here, so the result carries no yield strength for a
                    // non-steel material.
                    return Unavailable(section.MaterialType.ToString(), null, "EC3 steel classification is not applicable to material type " + section.MaterialType.ToString() + ".");
                }
            }
            catch
            {
                // Older section objects are treated as steel by the normal library path.
            }

            // The negated comparison rejects zero, negatives and NaN, because any comparison with
            // NaN is false. Positive infinity would pass it, so it is checked separately.
            if (!(fy_MPa > 1e-9) || double.IsNaN(fy_MPa) || double.IsInfinity(fy_MPa))
            {
                return Unavailable(materialName, null, "A positive yield strength is required.");
            }

            // IBeam and WeldedBeam share one routine and differ only in whether the root radius is
            // deducted from clear widths.
            SectionTopology topology = ResolveTopology(section);
            switch (topology)
            {
                case SectionTopology.IBeam:
                    return CalculateISection(section, fy_MPa, materialName, true);
                case SectionTopology.WeldedBeam:
                    return CalculateISection(section, fy_MPa, materialName, false);
                case SectionTopology.RectangularTube:
                case SectionTopology.Box:
                    return CalculateRectangularHollow(section, fy_MPa, materialName);
                case SectionTopology.RoundTube:
                    return CalculateCircularHollow(section, fy_MPa, materialName);
                case SectionTopology.HkSection:
                    return CalculateHk(section, fy_MPa, materialName);
                case SectionTopology.Hatt:
                    return CalculateHatt(section, fy_MPa, materialName);
                case SectionTopology.FlatBar:
                case SectionTopology.RoundBar:
                case SectionTopology.Plate:
                    // The topology name is passed through so that it appears in the Method text.
                    return SolidSection(materialName, fy_MPa, topology.ToString());
                default:
                    // This catches topologies the switch does not handle, including ones the
                    // library reports directly, whose series still marks them as hat sections.
                    if (LooksLikeHatt(section))
                    {
                        return CalculateHatt(section, fy_MPa, materialName);
                    }

                    return Unavailable(materialName, fy_MPa, "Automatic M+/M- classification is not implemented for topology " + topology.ToString() + ". A user override may still be supplied.");
            }
        }

        /// <summary>
        /// Works for singly symmetric sections: top and bottom flanges are read separately. The web
        /// class is found for each moment sign from the elastic neutral axis.
        /// </summary>
        private static SectionClassificationCalculation CalculateISection(SteelProfile section, double fy_MPa, string materialName, bool hotRolled)
        {
            // Each lookup returns the first positive value among the names in order. A result of 0
            // means none was found, which the Positive check below rejects.
            double H = GetDouble(section, "Opp_H_mm", "H_mm", "Height_mm");
            // Bt and Bb, and Tf_top and Tf_bottom below, fall back to the common B and Tf names,
            // so a symmetric profile gets equal top and bottom values.
            double Bt = GetDouble(section, "Opp_BTop_mm", "Opp_B_mm", "B_mm", "Bt_mm", "TopWidth_mm");
            double Bb = GetDouble(section, "Opp_BBottom_mm", "Opp_B_mm", "B_mm", "Bb_mm", "BottomWidth_mm");
            double Tf_top = GetDouble(section, "Opp_TfTop_mm", "Opp_Tf_mm", "Tf_mm", "Ttf_mm", "TopThickness_mm");
            double Tf_bottom = GetDouble(section, "Opp_TfBottom_mm", "Opp_Tf_mm", "Tf_mm", "Tbf_mm", "BottomThickness_mm");
            double tw = GetDouble(section, "Opp_Tw_mm", "Tw_mm", "S_mm", "WebThickness_mm");
            double r = Math.Max(0.0, GetDouble(section, "Opp_R_mm", "R_mm", "RootRadius_mm"));

            if (!Positive(H) || !Positive(Bt) || !Positive(Bb) || !Positive(Tf_top) || !Positive(Tf_bottom) || !Positive(tw))
            {
                return Unavailable(materialName, fy_MPa, "I-section classification requires H, Bt, Bb, flange thicknesses and tw.");
            }

            // Example: fy = 355 gives epsilon = sqrt(235/355) ≈ 0.814, and fy = 235 gives 1.0.
            double epsilon = Math.Sqrt(235.0 / fy_MPa);
            // Welded sections use the plate edges directly, so the radius is forced to 0 even if
            // the profile reports one.
            double rootRadius = hotRolled ? r : 0.0;
            // Outstand c is half the flange width left after the web and two root radii. Example:
            // B = 200, tw = 8, r = 18 gives c = 78; with Tf = 12, c/t = 6.5, which is below 9ε ≈
            // 7.32 at fy 355, so the flange is Class 1.
            double cTopOutstand = 0.5 * Math.Max(0.0, Bt - tw - 2.0 * rootRadius);
            double cBottomOutstand = 0.5 * Math.Max(0.0, Bb - tw - 2.0 * rootRadius);

            // EN 1993-1-1 Table 5.2: outstands of flanges.
            SectionClassValue topFlange = ClassFromCt(cTopOutstand / Tf_top, epsilon, 9.0, 10.0, 14.0);
            // The bottom flange is the compressed one under M-, so it only enters the M- combined
            // class.
            SectionClassValue bottomFlange = ClassFromCt(cBottomOutstand / Tf_bottom, epsilon, 9.0, 10.0, 14.0);

            // EN 1993-1-1 Table 5.2: internal webs under pure bending.
            // Use EN 1993 flange-to-flange depth hw rather than the overall height h.
            double hw = H - Tf_top - Tf_bottom;
            // The clear web depth also drops the two root radii. For welded sections this equals
            // hw.
            double c = hw - 2.0 * rootRadius;
            if (!(c > 1e-9))
            {
                return Unavailable(materialName, fy_MPa, "The I-section clear web depth is not positive.");
            }

            // The section is modelled as three rectangles, with full-width flanges and the web
            // between them only, so no area is counted twice. Root fillets are not included.
            double Af_top = Bt * Tf_top;
            double Af_bottom = Bb * Tf_bottom;
            double Aw = tw * hw;
            double Aref = Af_bottom + Aw + Af_top;
            if (!(Aref > 1e-9))
            {
                return Unavailable(materialName, fy_MPa, "The I-section area is not positive.");
            }

            // Height of the elastic neutral axis above the underside, as the area-weighted
            // centroid of the three rectangles. Equal flanges give exactly H/2.
            double zBottom = (Af_bottom * (0.5 * Tf_bottom)
                            + Aw * (Tf_bottom + 0.5 * hw)
                            + Af_top * (H - 0.5 * Tf_top)) / Aref;
            // These are the ends of the clear web c, which set the stress at each end of the plate
            // being classified.
            double zWebBottom = Tf_bottom + rootRadius;
            double zWebTop = H - Tf_top - rootRadius;

            // The c/t ratio is the same for both signs. Only which end is compressed changes,
            // which matters once the neutral axis is off mid-depth.
            SectionClassValue webMPlus = ClassifyInternalWebForPureBending(c / tw, epsilon, zWebBottom, zWebTop, zBottom, true);
            SectionClassValue webMMinus = ClassifyInternalWebForPureBending(c / tw, epsilon, zWebBottom, zWebTop, zBottom, false);

            // Each combined class is the worse of the compressed flange and the web for that sign.
            return new SectionClassificationCalculation
            {
                TopFlange = topFlange,
                BottomFlange = bottomFlange,
                WebMPlus = webMPlus,
                WebMMinus = webMMinus,
                CalculatedMPlus = MaxClass(topFlange, webMPlus),
                CalculatedMMinus = MaxClass(bottomFlange, webMMinus),
                MaterialName = Normalize(materialName),
                Fy_MPa = fy_MPa,
                Method = hotRolled ? "Hot-rolled I/H, major-axis pure bending" : "Welded I/H, major-axis pure bending",
                Source = "EN 1993-1-1 Table 5.2",
                Note = hotRolled
                    ? "Rolled root radius is included in clear plate widths."
                    : "Welded clear plate widths are used; weld size is not included."
            };
        }

        /// <summary>
        /// Corner radii are ignored, so clear widths are the outer size minus two wall thicknesses.
        /// The section is symmetric, so M+ and M- give the same classes.
        /// </summary>
        private static SectionClassificationCalculation CalculateRectangularHollow(SteelProfile section, double fy_MPa, string materialName)
        {
            double H = GetDouble(section, "Opp_H_mm", "H_mm", "Height_mm");
            double B = GetDouble(section, "Opp_B_mm", "B_mm", "Width_mm");
            double t = GetDouble(section, "Opp_T_mm", "T_mm", "WallThickness_mm");
            if (!Positive(H) || !Positive(B) || !Positive(t))
            {
                return Unavailable(materialName, fy_MPa, "RHS/SHS/box classification requires H, B and t.");
            }

            double epsilon = Math.Sqrt(235.0 / fy_MPa);
            // The width-B plate uses the internal-compression factors 33/38/42 and fills both
            // flange slots. The depth-H plates use the pure-bending factors 72/83/124 and fill
            // both web slots. Example: B = 100, t = 5 gives (100 - 10)/5 = 18, which is Class 1 at
            // epsilon 1.
            SectionClassValue webClass = ClassFromCt(Math.Max(0.0, B - 2.0 * t) / t, epsilon, 33.0, 38.0, 42.0);
            SectionClassValue flangeClass = ClassFromCt(Math.Max(0.0, H - 2.0 * t) / t, epsilon, 72.0, 83.0, 124.0);
            return Result(webClass, webClass, flangeClass, flangeClass, materialName, fy_MPa, "Rectangular hollow/closed box, major-axis pure bending", "Corner radii are not deducted in this first implementation.");
        }

        private static SectionClassificationCalculation CalculateCircularHollow(SteelProfile section, double fy_MPa, string materialName)
        {
            double D = GetDouble(section, "D_mm", "Diameter_mm", "B_mm", "H_mm");
            double t = GetDouble(section, "T_mm", "Opp_T_mm", "WallThickness_mm");
            if (!Positive(D) || !Positive(t))
            {
                return Unavailable(materialName, fy_MPa, "CHS classification requires D and t.");
            }

            // CHS limits scale with epsilon squared, that is 235/fy itself. Example: D = 168.3, t
            // = 4 gives D/t ≈ 42.1. At fy 355, eps2 ≈ 0.662, so 50ε² ≈ 33.1 and 70ε² ≈ 46.3, and
            // the section is Class 2.
            double eps2 = 235.0 / fy_MPa;
            double d_t = D / t;
            int cls = d_t <= 50.0 * eps2 + 1e-12 ? 1
                    : d_t <= 70.0 * eps2 + 1e-12 ? 2
                    : d_t <= 90.0 * eps2 + 1e-12 ? 3
                    : 4;
            // The int cast works because SectionClassValue values equal the class numbers 1 to 4.
            return Result((SectionClassValue)cls, (SectionClassValue)cls, (SectionClassValue)cls, (SectionClassValue)cls, materialName, fy_MPa, "Circular hollow section", "D/t classification is independent of bending direction.");
        }

        /// <summary>
        /// Both flanges share the thickness T, so top and bottom classes are equal and M+ matches
        /// M-. The C value is the flange projection beyond each web.
        /// </summary>
        private static SectionClassificationCalculation CalculateHk(SteelProfile section, double fy_MPa, string materialName)
        {
            double H = GetDouble(section, "Opp_H_mm", "H_mm");
            double B = GetDouble(section, "Opp_B_mm", "B_mm");
            double T = GetDouble(section, "Opp_T_mm", "T_mm", "Tf_mm");
            double tw = GetDouble(section, "Opp_Tw_mm", "Tw_mm", "S_mm");
            double c = Math.Max(0.0, GetDouble(section, "Opp_C_mm", "C_mm"));
            if (!Positive(H) || !Positive(B) || !Positive(T) || !Positive(tw))
            {
                return Unavailable(materialName, fy_MPa, "HK classification requires H, B, T and S.");
            }

            double epsilon = Math.Sqrt(235.0 / fy_MPa);
            // The internal flange plate spans between the webs: B minus two projections and two
            // web thicknesses. It is checked as an internal part in compression.
            SectionClassValue internalFlangeClass = ClassFromCt(Math.Max(0.0, B - 2.0 * c - 2.0 * tw) / T, epsilon, 33.0, 38.0, 42.0);
            // With no projection there is no outstand to check, so that part counts as Class 1 and
            // only the internal plate governs.
            SectionClassValue outstandFlangeClass = c <= 1e-9 ? SectionClassValue.Class1 : ClassFromCt(c / T, epsilon, 9.0, 10.0, 14.0);
            SectionClassValue flangeClass = MaxClass(internalFlangeClass, outstandFlangeClass);
            // The web clear depth is the height minus both flange thicknesses, checked with the
            // pure-bending factors.
            SectionClassValue webClass = ClassFromCt(Math.Max(0.0, H - 2.0 * T) / tw, epsilon, 72.0, 83.0, 124.0);
            return Result(flangeClass, flangeClass, webClass, webClass, materialName, fy_MPa, "Welded HK/closed built-up section", "The governing flange class is the worse of the internal plate and cantilever.");
        }

        /// <summary>
        /// Classification is delegated to the section library. This method only maps its classes
        /// and turns a false return or an exception into an Unavailable result.
        /// </summary>
        private static SectionClassificationCalculation CalculateHatt(SteelProfile section, double fy_MPa, string materialName)
        {
            try
            {
                SteelProfile.Ec3SectionClass top;
                SteelProfile.Ec3SectionClass bottom;
                SteelProfile.Ec3SectionClass web;
                SteelProfile.Ec3SectionClass combinedPlus;
                SteelProfile.Ec3SectionClass combinedMinus;
                string statusMessage;
                // The library supplies a single web class, which is copied into both the M+ and M-
                // web slots. Its combined classes are used as returned rather than recomputed with
                // MaxClass.
                if (section.TryCalcHattSectionClass(fy_MPa, out top, out bottom, out web, out combinedPlus, out combinedMinus, out statusMessage))
                {
                    return new SectionClassificationCalculation
                    {
                        TopFlange = FromHattClass(top),
                        BottomFlange = FromHattClass(bottom),
                        WebMPlus = FromHattClass(web),
                        WebMMinus = FromHattClass(web),
                        CalculatedMPlus = FromHattClass(combinedPlus),
                        CalculatedMMinus = FromHattClass(combinedMinus),
                        MaterialName = Normalize(materialName),
                        Fy_MPa = fy_MPa,
                        Method = "Hat/HATT built-up section",
                        Source = "EN 1993-1-1 Table 5.2",
                        Note = "The current HATT method uses the same web class for M+ and M-."
                    };
                }

                // The library's status message becomes the note, trimmed, or null if blank.
                return Unavailable(materialName, fy_MPa, statusMessage);
            }
            catch (Exception ex)
            {
                return Unavailable(materialName, fy_MPa, "HATT classification failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared builder for symmetric shapes. Combined M+ is the worse of top flange and M+ web,
        /// and combined M- is the worse of bottom flange and M- web.
        /// </summary>
        private static SectionClassificationCalculation Result(
            SectionClassValue top,
            SectionClassValue bottom,
            SectionClassValue webPlus,
            SectionClassValue webMinus,
            string materialName,
            double fy_MPa,
            string method,
            string note)
        {
            return new SectionClassificationCalculation
            {
                TopFlange = top,
                BottomFlange = bottom,
                WebMPlus = webPlus,
                WebMMinus = webMinus,
                CalculatedMPlus = MaxClass(top, webPlus),
                CalculatedMMinus = MaxClass(bottom, webMinus),
                MaterialName = Normalize(materialName),
                Fy_MPa = fy_MPa,
                Method = method,
                Source = "EN 1993-1-1 Table 5.2",
                Note = note
            };
        }

        /// <summary>
        /// Solid shapes have no slender plates to check, so every slot is set to Class 1.
        /// </summary>
        private static SectionClassificationCalculation SolidSection(string materialName, double fy_MPa, string topology)
        {
            return Result(SectionClassValue.Class1, SectionClassValue.Class1, SectionClassValue.Class1, SectionClassValue.Class1, materialName, fy_MPa, topology + " solid section", "Solid section treated as Class 1 for this workflow.");
        }

        /// <summary>
        /// Web class for linear bending stress. Distances are signed so that the compressed end is
        /// positive. Alpha, the compressed fraction of the web, and psi, the stress ratio, are
        /// taken from the same elastic neutral axis.
        /// </summary>
        private static SectionClassValue ClassifyInternalWebForPureBending(double cOverT, double epsilon, double zBottom, double zTop, double neutralAxis, bool topInCompression)
        {
            // The negated test also returns Unknown for a NaN ratio.
            if (!(cOverT >= 0.0) || !(zTop > zBottom))
            {
                return SectionClassValue.Unknown;
            }

            // For M+ the top end is compressed, so its distance above the axis is positive and the
            // bottom end's is negative; M- flips both signs.
            double distToTop = topInCompression ? zTop - neutralAxis : neutralAxis - zTop;
            double distToBottom = topInCompression ? zBottom - neutralAxis : neutralAxis - zBottom;
            double maxDist = Math.Max(distToTop, distToBottom);
            double minDist = Math.Min(distToTop, distToBottom);
            // A non-positive largest distance means no part of the web is compressed, so the web
            // cannot buckle and is Class 1.
            if (maxDist <= 1e-12)
            {
                return SectionClassValue.Class1;
            }

            // psi is the stress at the less compressed end divided by the stress at the more
            // compressed end, -1 for a web centred on the neutral axis.
            double psi = minDist / maxDist;
            // With both ends compressed the whole web is in compression (alpha 1). Otherwise alpha
            // is the compressed length over the total length between the two ends.
            double alphaCore = minDist >= 0.0 ? 1.0 : maxDist / Math.Max(1e-12, maxDist - minDist);
            // The clamp keeps alpha in (0, 1] so the divisions below stay finite.
            alphaCore = Math.Max(1e-6, Math.Min(1.0, alphaCore));

            // Worked case: ends at 30 and 370 with the axis at 200 give distances 170 and -170,
            // psi = -1 and alpha = 0.5. limit1 = 36ε/0.5 = 72ε and limit2 = 41.5ε/0.5 = 83ε, the
            // pure-bending values.
            double limit1 = alphaCore <= 0.5 ? 36.0 * epsilon / alphaCore : 396.0 * epsilon / (13.0 * alphaCore - 1.0);
            double limit2 = alphaCore <= 0.5 ? 41.5 * epsilon / alphaCore : 456.0 * epsilon / (13.0 * alphaCore - 1.0);
            // For psi = -1 the second branch gives 62ε·2·1 = 124ε. For psi = 1 (uniform
            // compression) the first branch gives 42ε/1 = 42ε.
            double limit3 = psi > -1.0
                ? 42.0 * epsilon / Math.Max(1e-9, 0.67 + 0.33 * psi)
                : 62.0 * epsilon * (1.0 - psi) * Math.Sqrt(Math.Max(0.0, -psi));

            // The 1e-12 tolerance keeps a ratio that equals a limit, up to rounding, in the lower
            // class.
            if (cOverT <= limit1 + 1e-12) return SectionClassValue.Class1;
            if (cOverT <= limit2 + 1e-12) return SectionClassValue.Class2;
            if (cOverT <= limit3 + 1e-12) return SectionClassValue.Class3;
            return SectionClassValue.Class4;
        }

        /// <summary>
        /// The three factors are multiplied by epsilon to give the Class 1, 2 and 3 limits.
        /// Anything above the third limit is Class 4. Negative, NaN or infinite ratios give
        /// Unknown.
        /// </summary>
        private static SectionClassValue ClassFromCt(double cOverT, double epsilon, double factor1, double factor2, double factor3)
        {
            if (double.IsNaN(cOverT) || double.IsInfinity(cOverT) || cOverT < 0.0)
            {
                return SectionClassValue.Unknown;
            }

            if (cOverT <= factor1 * epsilon + 1e-12) return SectionClassValue.Class1;
            if (cOverT <= factor2 * epsilon + 1e-12) return SectionClassValue.Class2;
            if (cOverT <= factor3 * epsilon + 1e-12) return SectionClassValue.Class3;
            return SectionClassValue.Class4;
        }

        /// <summary>
        /// A higher class number is worse, so this picks the governing class. Unknown is ignored
        /// unless both are Unknown. Example: (Class1, Class3) gives Class3, and (Unknown, Class2)
        /// gives Class2.
        /// </summary>
        private static SectionClassValue MaxClass(SectionClassValue a, SectionClassValue b)
        {
            if (a == SectionClassValue.Unknown) return b;
            if (b == SectionClassValue.Unknown) return a;
            return a >= b ? a : b;
        }

        /// <summary>
        /// Library values other than Class1 to Class4 map to Unknown.
        /// </summary>
        private static SectionClassValue FromHattClass(SteelProfile.Ec3SectionClass value)
        {
            switch (value)
            {
                case SteelProfile.Ec3SectionClass.Class1: return SectionClassValue.Class1;
                case SteelProfile.Ec3SectionClass.Class2: return SectionClassValue.Class2;
                case SteelProfile.Ec3SectionClass.Class3: return SectionClassValue.Class3;
                case SteelProfile.Ec3SectionClass.Class4: return SectionClassValue.Class4;
                default: return SectionClassValue.Unknown;
            }
        }

        /// <summary>
        /// The library's topology wins unless it is Unknown or its getter throws. Only then are
        /// Opp_Type and Series read by reflection.
        /// </summary>
        private static SectionTopology ResolveTopology(SteelProfile section)
        {
            try
            {
                if (section.SectionTopology != SectionTopology.Unknown)
                {
                    return section.SectionTopology;
                }
            }
            catch
            {
                // Fall back to reflected dimensions and series names below.
            }

            string opp = GetString(section, "Opp_Type");
            // Opp_Type "I" maps to WeldedBeam, so such sections are classified without a root
            // radius. Opp_Type is checked before Series.
            if (string.Equals(opp, "I", StringComparison.OrdinalIgnoreCase)) return SectionTopology.WeldedBeam;
            if (string.Equals(opp, "BOX", StringComparison.OrdinalIgnoreCase)) return SectionTopology.Box;
            if (string.Equals(opp, "HK", StringComparison.OrdinalIgnoreCase)) return SectionTopology.HkSection;
            if (string.Equals(opp, "PLATE", StringComparison.OrdinalIgnoreCase)) return SectionTopology.Plate;

            string series = GetString(section, "Series");
            // The hat check runs before the I, RHS and CHS series prefixes.
            if (LooksLikeHatt(section)) return SectionTopology.Hatt;
            if (StartsWithAny(series, "IPE", "HEA", "HEB", "HEM")) return SectionTopology.IBeam;
            if (StartsWithAny(series, "RHS", "SHS")) return SectionTopology.RectangularTube;
            if (StartsWithAny(series, "CHS")) return SectionTopology.RoundTube;
            return SectionTopology.Unknown;
        }

        /// <summary>
        /// "HAT" also matches any "HATT" series. The comparison ignores case and leading or
        /// trailing spaces.
        /// </summary>
        private static bool LooksLikeHatt(SteelProfile section)
        {
            return StartsWithAny(GetString(section, "Series"), "HATT", "HAT", "HSQ");
        }

        /// <summary>
        /// A null value is treated as an empty string and trimmed before the prefix test. A null
        /// prefix array gives false.
        /// </summary>
        private static bool StartsWithAny(string value, params string[] prefixes)
        {
            value = (value ?? string.Empty).Trim();
            if (prefixes == null) return false;
            for (int i = 0; i < prefixes.Length; i++)
            {
                string prefix = prefixes[i] ?? string.Empty;
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// fy is nullable so callers can leave out a yield strength that is meaningless for the
        /// case. Method is set to "Unavailable" so callers can tell this result from a computed
        /// one.
        /// </summary>
        private static SectionClassificationCalculation Unavailable(string materialName, double? fy, string note)
        {
            return new SectionClassificationCalculation
            {
                TopFlange = SectionClassValue.Unknown,
                BottomFlange = SectionClassValue.Unknown,
                WebMPlus = SectionClassValue.Unknown,
                WebMMinus = SectionClassValue.Unknown,
                CalculatedMPlus = SectionClassValue.Unknown,
                CalculatedMMinus = SectionClassValue.Unknown,
                MaterialName = Normalize(materialName),
                Fy_MPa = fy,
                Method = "Unavailable",
                Source = "EN 1993-1-1 Table 5.2",
                Note = Normalize(note)
            };
        }

        /// <summary>
        /// Tries each name in order, property before field, matching public instance members
        /// without regard to case. It returns the first finite value above zero, so zero or
        /// negative entries fall through to later names. 0.0 means nothing usable was found.
        /// </summary>
        private static double GetDouble(object instance, params string[] names)
        {
            if (instance == null || names == null) return 0.0;
            Type type = instance.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                if (string.IsNullOrWhiteSpace(name)) continue;
                try
                {
                    // GetProperty with IgnoreCase throws AmbiguousMatchException when two members
                    // differ only by case. The catch below then moves on to the next name.
                    PropertyInfo prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (prop != null && prop.CanRead)
                    {
                        double d;
                        if (TryConvertDouble(prop.GetValue(instance, null), out d) && d > 0.0) return d;
                    }

                    FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (field != null)
                    {
                        double d;
                        if (TryConvertDouble(field.GetValue(instance), out d) && d > 0.0) return d;
                    }
                }
                catch
                {
                    // Keep trying alternate dimension names.
                }
            }
            return 0.0;
        }

        /// <summary>
        /// Reads properties only, not fields, and returns the first non-blank value, trimmed and
        /// converted with the invariant culture, or null.
        /// </summary>
        private static string GetString(object instance, params string[] names)
        {
            if (instance == null || names == null) return null;
            Type type = instance.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    PropertyInfo prop = type.GetProperty(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (prop != null && prop.CanRead)
                    {
                        string value = Convert.ToString(prop.GetValue(instance, null), CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                    }
                }
                catch
                {
                    // Ignore and continue.
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts numeric types and strings in invariant format, such as "12.5". Values that
        /// cannot be converted, or that convert to NaN or infinity, give false.
        /// </summary>
        private static bool TryConvertDouble(object raw, out double value)
        {
            value = 0.0;
            if (raw == null) return false;
            try
            {
                value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Values at or below 1e-9 count as missing, which matches GetDouble returning 0 for not
        /// found.
        /// </summary>
        private static bool Positive(double value)
        {
            return value > 1e-9 && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Blank or whitespace strings become null, so results never carry empty text.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
