/*
 * Checks the fillet welds that join flanges to webs in welded steel sections, and turns the
 * results into text. A profile is first resolved into a small geometry record: Iy, neutral-axis
 * height, flange areas and centroids, and web thicknesses, for HSQ/HATT or for welded I, BOX and
 * HK sections. The single-station check turns the design shear into shear flow at each flange and
 * splits it between the two webs. It then evaluates four weld locations with either the Basic or
 * the Simplified method. The along-beam check clones the input for every valid station, runs the
 * single check on each, and folds the results into an envelope led by the highest utilization. The
 * formatting methods only read finished results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using FemBeam.BeamGeometry;

namespace FemBeam.Design
{
    /// <summary>
    /// Stateless: every member is static and no fields are shared, so the methods can be called in
    /// any order and from several threads on separate inputs.
    /// </summary>
    public static class WeldBetweenPlatesDesign
    {
        /// <summary>
        /// Chooses grade label, fu and beta_w from the yield strength alone, using inclusive upper
        /// bounds. For example, fy = 355 passes 255 and 315, meets 355 &lt;= 390, and yields S355
        /// with fu = 510 and beta_w = 0.90. The given fy is stored as entered, not snapped to the
        /// grade value.
        /// </summary>
        public static WeldMaterialPreset GetRecommendedWeldMaterialPreset(double fy_MPa)
        {
            WeldMaterialPreset preset = new WeldMaterialPreset();
            preset.Fy_MPa = fy_MPa;
            // gamma_M2 is the same 1.25 for every grade. Only fu, beta_w and the label depend on
            // fy.
            preset.GammaM2 = 1.25;

            // Boundaries fall between nominal grades: 255 covers S235, 315 covers S275, and so on.
            // A value exactly on a bound stays in the lower grade.
            if (fy_MPa <= 255.0)
            {
                preset.SteelGradeLabel = "S235";
                preset.Fu_MPa = 360.0;
                preset.BetaW = 0.80;
            }
            else if (fy_MPa <= 315.0)
            {
                preset.SteelGradeLabel = "S275";
                preset.Fu_MPa = 430.0;
                preset.BetaW = 0.85;
            }
            else if (fy_MPa <= 390.0)
            {
                preset.SteelGradeLabel = "S355";
                preset.Fu_MPa = 510.0;
                preset.BetaW = 0.90;
            }
            else if (fy_MPa <= 440.0)
            {
                preset.SteelGradeLabel = "S420";
                preset.Fu_MPa = 520.0;
                preset.BetaW = 1.00;
            }
            else
            {
                // Any fy above 440 ends here, and so does NaN, because every <= comparison with
                // NaN is false.
                preset.SteelGradeLabel = "S460";
                preset.Fu_MPa = 540.0;
                preset.BetaW = 1.00;
            }

            return preset;
        }

        /// <summary>
        /// Runs the single-station check once per usable station and merges the results into one
        /// envelope. Returns false with a message and a null envelope if the input or station list
        /// is null, if no station survives filtering, or if any single station check fails.
        /// </summary>
        public static bool TryCheckHattWebFlangeWeldsAlongBeam(
            HattWebFlangeWeldCheckInput baseInput,
            IEnumerable<JointsShearStation> stations,
            out HattWebFlangeWeldEnvelopeResult envelope,
            out string error)
        {
            envelope = null;
            error = null;

            if (baseInput == null)
            {
                error = "Weld input is null.";
                return false;
            }

            if (stations == null)
            {
                error = "No shear stations are available.";
                return false;
            }

            // Drops null stations and stations whose VEd is NaN or infinite, so one bad station
            // does not fail the whole run. A station with VEd = 0 is kept and checked.
            List<JointsShearStation> validStations = new List<JointsShearStation>();
            foreach (JointsShearStation station in stations)
            {
                if (station == null) continue;
                if (double.IsNaN(station.VEd_kN) || double.IsInfinity(station.VEd_kN)) continue;
                validStations.Add(station);
            }

            // Covers both an empty sequence and one where every station was filtered out.
            if (validStations.Count == 0)
            {
                error = "No valid shear stations are available.";
                return false;
            }

            envelope = new HattWebFlangeWeldEnvelopeResult();
            envelope.Method = baseInput.Method;
            // Starts true and is ANDed with each station's result, so one failing station makes
            // the whole envelope NOT OK.
            envelope.IsOk = true;

            for (int i = 0; i < validStations.Count; i++)
            {
                JointsShearStation station = validStations[i];
                // Each station gets its own input copy carrying that station and its VEd. The
                // shared base input is never modified.
                HattWebFlangeWeldCheckInput input = CloneForStation(baseInput, station);

                HattWebFlangeWeldCheckResult r;
                string localError;
                // The first failing station aborts the loop. Summaries already gathered are
                // discarded with the envelope, and only that station's error is returned.
                if (!TryCheckHattWebFlangeWelds(input, out r, out localError))
                {
                    error = localError;
                    envelope = null;
                    return false;
                }

                // The name comes from the first station. Once any later station uses another name
                // (compared without case), it becomes "Multiple profiles" and stays that way.
                if (i == 0)
                    envelope.ProfileName = r.ProfileName;
                else if (!string.Equals(envelope.ProfileName, r.ProfileName, StringComparison.OrdinalIgnoreCase))
                    envelope.ProfileName = "Multiple profiles";

                HattWebFlangeWeldStationSummary summary = new HattWebFlangeWeldStationSummary();
                summary.X_m = r.X_m;
                summary.VEd_kN = r.VEd_kN;
                summary.StationLabel = r.StationLabel;
                summary.CombinationName = r.CombinationName;
                summary.SourceLabel = r.SourceLabel;
                summary.ProfileName = r.ProfileName;
                summary.TopUtilization = r.TopUtilization;
                summary.BottomUtilization = r.BottomUtilization;
                summary.GoverningUtilization = r.GoverningUtilization;
                summary.TopRequiredThroat_mm = r.TopRequiredThroat_mm;
                summary.BottomRequiredThroat_mm = r.BottomRequiredThroat_mm;
                summary.RequiredThroat_mm = r.RequiredThroat_mm;
                summary.IsOk = r.IsOk;
                summary.Result = r;

                envelope.Stations.Add(summary);

                // Warnings are merged without duplicates, compared by exact text. A warning raised
                // at many stations therefore appears once, in the order first seen.
                if (r.Warnings.Count > 0)
                {
                    for (int k = 0; k < r.Warnings.Count; k++)
                    {
                        if (!ContainsString(envelope.Warnings, r.Warnings[k]))
                            envelope.Warnings.Add(r.Warnings[k]);
                    }
                }

                // Strict greater-than keeps the earliest station when utilizations tie. The
                // governing line is taken from that station's result.
                if (envelope.GoverningResult == null || r.GoverningUtilization > envelope.GoverningUtilization)
                {
                    envelope.GoverningResult = r;
                    envelope.GoverningStation = summary;
                    envelope.GoverningLine = r.GoverningLine;
                    envelope.GoverningUtilization = r.GoverningUtilization;
                }

                // The required throat is the maximum over all stations. It can come from a
                // different station than the governing utilization, because the Simplified and
                // Basic required throats are not tied to utilization one-to-one.
                envelope.RequiredThroat_mm = Math.Max(envelope.RequiredThroat_mm, r.RequiredThroat_mm);
                envelope.IsOk = envelope.IsOk && r.IsOk;
            }

            // Leg length is throat times the square root of 2, for example a = 4 mm gives z ≈
            // 5.657 mm.
            envelope.RequiredLeg_mm = envelope.RequiredThroat_mm * Math.Sqrt(2.0);
            return true;
        }

        /// <summary>
        /// Runs the full geometry resolution, including section-property calculation, and keeps
        /// only the success flag. Any profile the weld check would accept returns true here.
        /// </summary>
        public static bool IsSupportedWeldedSectionProfile(SteelProfile profile)
        {
            WeldedSectionGeometry geometry;
            string error;
            return TryResolveWeldedSectionGeometry(profile, out geometry, out error);
        }

        /// <summary>
        /// Falls back to "Unsupported" whenever resolution fails, whatever the reason.
        /// </summary>
        public static string GetWeldedSectionTopologyLabel(SteelProfile profile)
        {
            WeldedSectionGeometry geometry;
            string error;
            if (TryResolveWeldedSectionGeometry(profile, out geometry, out error))
                return geometry.TopologyLabel;
            return "Unsupported";
        }

        /// <summary>
        /// Geometry in millimetres with z measured upward from the bottom face of the section. The
        /// Hsq fields are set only for HSQ/HATT and stay zero for the welded I, BOX and HK types.
        /// </summary>
        private sealed class WeldedSectionGeometry
        {
            public WeldedSectionWeldTopology Topology;
            public string TopologyLabel;
            public bool ShelfEffectsApplicable;

            public double Iy_mm4;
            public double Zbar_mm;

            public double TopFlangeArea_mm2;
            public double TopFlangeCentroidZ_mm;

            public double BottomFlangeArea_mm2;
            public double BottomFlangeCentroidZ_mm;

            public double LeftWebThickness_mm;
            public double RightWebThickness_mm;

            public double HsqBt_mm;
            public double HsqC1_mm;
            public double HsqC2_mm;
        }

        /// <summary>
        /// Produces the weld geometry for HSQ/HATT, selected by series, or for welded I/BOX/HK,
        /// selected by Opp_Type or by text in the name. Section properties come from the profile's
        /// own calculation methods. This method only adds flange areas and centroids on top of
        /// them.
        /// </summary>
        private static bool TryResolveWeldedSectionGeometry(SteelProfile p, out WeldedSectionGeometry g, out string error)
        {
            g = null;
            error = null;

            if (p == null)
            {
                error = "Select a welded section profile.";
                return false;
            }

            // A null series is treated as empty, so such profiles go to the welded I/BOX/HK path.
            string series = (p.Series ?? "").Trim();

            if (string.Equals(series, "HATT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(series, "HSQ", StringComparison.OrdinalIgnoreCase))
            {
                SteelProfile.HattYProps prof;
                string localError;
                // Iy and the neutral-axis height for HSQ/HATT come from this profile method. Its
                // error text is passed through unchanged.
                if (!p.TryCalcHatt_Iy_We_Wp_Yy(out prof, out localError, false))
                {
                    error = localError;
                    return false;
                }

                // All eight plate dimensions are required even though the section properties
                // already succeeded, because the flange areas and shelf arms below are built from
                // them.
                if (!p.Bt_mm.HasValue || !p.Ttf_mm.HasValue || !p.Tbf_mm.HasValue ||
                    !p.H_mm.HasValue || !p.Ts1_mm.HasValue || !p.Ts2_mm.HasValue ||
                    !p.C1_mm.HasValue || !p.C2_mm.HasValue)
                {
                    error = "HSQ/HATT profile is missing one or more weld geometry dimensions.";
                    return false;
                }

                double Bt = p.Bt_mm.Value;
                double Ttf = p.Ttf_mm.Value;
                double Tbf = p.Tbf_mm.Value;
                double H = p.H_mm.Value;
                double Ts1 = p.Ts1_mm.Value;
                double Ts2 = p.Ts2_mm.Value;
                double C1 = p.C1_mm.Value;
                double C2 = p.C2_mm.Value;

                // Example: Bt = 300, Ts1 = Ts2 = 10 and C1 = C2 = 50 give a bottom width of 400
                // and a top width of 280 mm.
                double botWidth = Bt + C1 + C2;
                double topWidth = Bt - Ts1 - Ts2;

                // C1 and C2 may be zero, meaning no outstand, but every plate thickness and both
                // derived widths must be strictly positive.
                if (Bt <= 0.0 || Ttf <= 0.0 || Tbf <= 0.0 || H <= 0.0 ||
                    Ts1 <= 0.0 || Ts2 <= 0.0 || C1 < 0.0 || C2 < 0.0 ||
                    botWidth <= 0.0 || topWidth <= 0.0)
                {
                    error = "Invalid HSQ/HATT geometry for weld design.";
                    return false;
                }

                // Used as the z of the top face of the top flange: bottom flange thickness plus H.
                double wallMidZ = Tbf + H;

                g = new WeldedSectionGeometry();
                g.Topology = WeldedSectionWeldTopology.HsqHatt;
                g.TopologyLabel = "HSQ/HATT";
                g.ShelfEffectsApplicable = true;

                // The profile methods return metres. Iy is converted by 1e12 (m4 to mm4) and zbar
                // by 1000 (m to mm).
                g.Iy_mm4 = prof.Iy_m4 * 1e12;
                g.Zbar_mm = prof.Zbar_m * 1000.0;

                // Top flange plate is topWidth wide; centroid at wallMidZ - Ttf/2.
                g.TopFlangeArea_mm2 = topWidth * Ttf;
                g.TopFlangeCentroidZ_mm = wallMidZ - 0.5 * Ttf;

                // Bottom braced flange is botWidth wide; centroid at Tbf/2.
                g.BottomFlangeArea_mm2 = botWidth * Tbf;
                g.BottomFlangeCentroidZ_mm = 0.5 * Tbf;

                g.LeftWebThickness_mm = Ts1;
                g.RightWebThickness_mm = Ts2;

                g.HsqBt_mm = Bt;
                g.HsqC1_mm = C1;
                g.HsqC2_mm = C2;

                return true;
            }

            // An explicit Opp_Type takes priority. Only when it is blank is the type inferred from
            // the profile name and dimension text.
            string oppType = (p.Opp_Type ?? "").Trim().ToUpperInvariant();
            if (oppType.Length == 0)
            {
                // Checks run in order I, HK, BOX, so text holding several markers gets the first
                // match. Text with none of them leaves the type empty and is rejected below.
                string marker = (p.Profile + " " + p.Dim).ToUpperInvariant();
                if (marker.IndexOf("OPP-I", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    marker.IndexOf("WELDED I", StringComparison.OrdinalIgnoreCase) >= 0)
                    oppType = "I";
                else if (marker.IndexOf("HK", StringComparison.OrdinalIgnoreCase) >= 0)
                    oppType = "HK";
                else if (marker.IndexOf("BOX", StringComparison.OrdinalIgnoreCase) >= 0)
                    oppType = "BOX";
            }

            // Any type other than I, BOX or HK is rejected, including an explicit Opp_Type with a
            // different value.
            if (oppType != "I" && oppType != "BOX" && oppType != "HK")
            {
                error = "The welded-section weld check supports HSQ/HATT, welded I, welded BOX and welded HK profiles.";
                return false;
            }

            SteelProfile.OppProps oppProps;
            string oppError;
            // Iy for welded sections comes from this profile method. Its error text is passed
            // through unchanged.
            if (!p.TryCalcOppsveist_Props(out oppProps, out oppError))
            {
                error = oppError;
                return false;
            }

            if (!p.Opp_H_mm.HasValue || !p.Opp_B_mm.HasValue)
            {
                error = "The welded profile is missing H or B.";
                return false;
            }

            double H2 = p.Opp_H_mm.Value;
            double B = p.Opp_B_mm.Value;
            if (H2 <= 0.0 || B <= 0.0)
            {
                error = "Invalid welded-section dimensions H or B.";
                return false;
            }

            double topT;
            double botT;
            double leftWebT;
            double rightWebT;
            WeldedSectionWeldTopology topology;
            string label;

            // The top and bottom flanges always get the same thickness in these three types, and
            // both webs get the same thickness.
            if (oppType == "I")
            {
                if (!p.Opp_Tf_mm.HasValue || !p.Opp_Tw_mm.HasValue)
                {
                    error = "Welded I is missing flange or web thickness.";
                    return false;
                }

                topT = p.Opp_Tf_mm.Value;
                botT = p.Opp_Tf_mm.Value;
                leftWebT = p.Opp_Tw_mm.Value;
                rightWebT = p.Opp_Tw_mm.Value;
                topology = WeldedSectionWeldTopology.WeldedI;
                label = "Welded I";
            }
            else if (oppType == "BOX")
            {
                if (!p.Opp_T_mm.HasValue)
                {
                    error = "Welded BOX is missing plate thickness.";
                    return false;
                }

                topT = p.Opp_T_mm.Value;
                botT = p.Opp_T_mm.Value;
                leftWebT = p.Opp_T_mm.Value;
                rightWebT = p.Opp_T_mm.Value;
                topology = WeldedSectionWeldTopology.WeldedBox;
                label = "Welded BOX";
            }
            else
            {
                if (!p.Opp_T_mm.HasValue || !p.Opp_Tw_mm.HasValue)
                {
                    error = "Welded HK is missing flange or web thickness.";
                    return false;
                }

                topT = p.Opp_T_mm.Value;
                botT = p.Opp_T_mm.Value;
                leftWebT = p.Opp_Tw_mm.Value;
                rightWebT = p.Opp_Tw_mm.Value;
                topology = WeldedSectionWeldTopology.WeldedHk;
                label = "Welded HK";
            }

            // Requiring 2*topT < H keeps the two flanges from meeting or overlapping. For example,
            // H = 400 with T = 200 is rejected.
            if (topT <= 0.0 || botT <= 0.0 || leftWebT <= 0.0 || rightWebT <= 0.0 || 2.0 * topT >= H2)
            {
                error = "Invalid welded-section plate thicknesses.";
                return false;
            }

            // With equal flanges the neutral axis lies at mid-height, so zbar is H/2 rather than
            // taken from the computed properties.
            double zbar = 0.5 * H2;

            g = new WeldedSectionGeometry();
            g.Topology = topology;
            g.TopologyLabel = label;
            g.ShelfEffectsApplicable = false;

            g.Iy_mm4 = oppProps.Iy_m4 * 1e12;
            g.Zbar_mm = zbar;

            // The flange area uses the full width B, so for a BOX the corner regions over the webs
            // count as part of the flange.
            g.TopFlangeArea_mm2 = B * topT;
            g.TopFlangeCentroidZ_mm = H2 - 0.5 * topT;

            g.BottomFlangeArea_mm2 = B * botT;
            g.BottomFlangeCentroidZ_mm = 0.5 * botT;

            g.LeftWebThickness_mm = leftWebT;
            g.RightWebThickness_mm = rightWebT;

            return true;
        }

        /// <summary>
        /// Checks the four flange-to-web weld locations at one station, or at manual values when no
        /// station is set. On success it returns a result holding four line results, summaries, the
        /// governing line and warnings. Any invalid input returns false with a message and a null
        /// result.
        /// </summary>
        public static bool TryCheckHattWebFlangeWelds(HattWebFlangeWeldCheckInput input, out HattWebFlangeWeldCheckResult result, out string error)
        {
            result = null;
            error = null;

            if (input == null)
            {
                error = "Weld input is null.";
                return false;
            }

            JointsShearStation station = input.Station;
            // The station's own profile replaces the input profile only if the flag is set and the
            // station actually has one.
            SteelProfile profile = input.UseStationProfileIfAvailable && station != null && station.Profile != null
                ? station.Profile
                : input.Profile;

            WeldedSectionGeometry geometry;
            string geometryError;
            if (!TryResolveWeldedSectionGeometry(profile, out geometry, out geometryError))
            {
                error = geometryError;
                return false;
            }

            double tWebL = geometry.LeftWebThickness_mm;
            double tWebR = geometry.RightWebThickness_mm;

            // Number of weld lines on each web.
            // 1 line  = one top weld + one bottom weld on that web.
            // 2 lines = two top welds + two bottom welds on that web.
            int topLinesL = input.TopWeldLinesPerWeb;
            int topLinesR = input.TopWeldLinesPerWeb;
            int botLinesL = input.BottomWeldLinesPerWeb;
            int botLinesR = input.BottomWeldLinesPerWeb;
            // This check uses the per-web counts before any individual override. They must be at
            // least 1 even when individual counts will replace them.
            if (topLinesL < 1 || topLinesR < 1 || botLinesL < 1 || botLinesR < 1)
            {
                error = "Weld lines per web must be at least 1.";
                return false;
            }

            // The single default throat must also be positive in individual mode. It is still
            // reported as the provided throat in the result.
            double aDefault = input.ProvidedThroat_mm;
            if (aDefault <= 0.0)
            {
                error = "Provided weld throat a must be > 0 mm.";
                return false;
            }

            // Default values. These can be overwritten by the four-location input fields.
            double topAL = aDefault;
            double topAR = aDefault;
            double botAL = aDefault;
            double botAR = aDefault;

            // Individual mode replaces all four throats and all four line counts at once, then
            // validates them the same way.
            if (input.UseDifferentWelds)
            {
                topAL = input.TopLeftProvidedThroat_mm;
                topAR = input.TopRightProvidedThroat_mm;
                botAL = input.BottomLeftProvidedThroat_mm;
                botAR = input.BottomRightProvidedThroat_mm;

                topLinesL = input.TopLeftWeldLines;
                topLinesR = input.TopRightWeldLines;
                botLinesL = input.BottomLeftWeldLines;
                botLinesR = input.BottomRightWeldLines;

                if (topAL <= 0.0 || topAR <= 0.0 || botAL <= 0.0 || botAR <= 0.0)
                {
                    error = "Individual weld throat values for TL, TR, BL and BR must all be > 0 mm.";
                    return false;
                }

                if (topLinesL < 1 || topLinesR < 1 || botLinesL < 1 || botLinesR < 1)
                {
                    error = "Individual weld line counts for TL, TR, BL and BR must all be at least 1.";
                    return false;
                }
            }

            double fu = input.Fu_MPa;
            double betaW = input.BetaW;
            double gammaM2 = input.GammaM2;
            if (fu <= 0.0 || betaW <= 0.0 || gammaM2 <= 0.0)
            {
                error = "fu, beta_w and gamma_M2 must be positive.";
                return false;
            }

            // A station's VEd overrides the input's manual VEd. Only the magnitude is used from
            // here on, in newtons: for example, -100 kN gives 100000 N.
            double VEd_kN = station != null ? station.VEd_kN : input.VEd_kN;
            double absV_N = Math.Abs(VEd_kN) * 1000.0;

            double I = geometry.Iy_mm4;
            double zBar = geometry.Zbar_mm;
            if (I <= 0.0)
            {
                error = "Invalid section property Iy.";
                return false;
            }

            // First moment of each flange about the neutral axis, Q = A * |z_c - zbar|, taken as
            // positive whichever side of the axis the flange lies.
            double q_top_mm3 = Math.Abs(geometry.TopFlangeArea_mm2 * (geometry.TopFlangeCentroidZ_mm - zBar));
            double q_bot_mm3 = Math.Abs(geometry.BottomFlangeArea_mm2 * (zBar - geometry.BottomFlangeCentroidZ_mm));

            // Longitudinal shear flow q = V*Q/I in N/mm. Example: V = 100000 N, Q = 1.2e6 mm3 and
            // I = 6e8 mm4 give q = 200 N/mm for that flange.
            double q_total_top = absV_N * q_top_mm3 / I;
            double q_total_bot = absV_N * q_bot_mm3 / I;

            double shareLeft = 0.5;
            double shareRight = 0.5;
            // By web thickness, the left share is tL/(tL+tR). For example, 8 and 12 mm give 0.4
            // and 0.6. The sum cannot be zero because both thicknesses were checked positive.
            if (input.DistributionMode == WeldShearDistributionMode.ByWebThickness)
            {
                double tSum = tWebL + tWebR;
                shareLeft = tWebL / tSum;
                shareRight = tWebR / tSum;
            }

            // Bottom shelf manual/load model. Force is in kN/m.
            // Top flange is checked as a main-beam flange; shelf effects are not added there.
            double qBottomLeft_kNPerM = 0.0;
            double qBottomRight_kNPerM = 0.0;

            // Computed for every topology but used only for HSQ/HATT. For welded sections the Hsq
            // fields are zero, so these values are meaningless there.
            double shelfNumerator = geometry.HsqBt_mm - 0.5 * (tWebL + tWebR);
            double leftEccentryArm = geometry.HsqC1_mm + 0.5 * tWebL;
            double rightEccentryArm = geometry.HsqC2_mm + 0.5 * tWebR;
            double leftNumeratorArm = shelfNumerator + leftEccentryArm;
            double rightNumeratorArm = shelfNumerator + rightEccentryArm;

            if (input.UseBottomShelfLoadModel && geometry.ShelfEffectsApplicable)
            {
                if (shelfNumerator <= 0.0)
                {
                    error = "Invalid HSQ/HATT bottom shelf geometry: Bt - 0.5*(Ts1+Ts2) must be positive.";
                    return false;
                }

                double P1 = input.BottomShelfLoadLeft_kNPerM;
                double P2 = input.BottomShelfLoadRight_kNPerM;

                // Static split of the two shelf line loads onto the two bottom welds. Example: Bt
                // = 300, Ts = 10, C = 50 give a denominator of 290 and arms of 55. P1 = 10 kN/m
                // with P2 = 0 gives 10*345/290 ≈ 11.90 on the left and -10*55/290 ≈ -1.90 on the
                // right. Since 1 kN/m equals 1 N/mm, these values are later passed on as N/mm
                // unchanged.
                qBottomLeft_kNPerM = P1 * leftNumeratorArm / shelfNumerator - P2 * rightEccentryArm / shelfNumerator;
                qBottomRight_kNPerM = P2 * rightNumeratorArm / shelfNumerator - P1 * leftEccentryArm / shelfNumerator;
            }

            // Example with fu = 510, beta_w = 0.90 and gamma_M2 = 1.25: the basic limit is
            // 510/1.125 ≈ 453.33, fvw,d ≈ 261.73, and the sigma_perp limit is 0.9*510/1.25 = 367.2
            // N/mm2.
            double basicFvw = fu / (Math.Sqrt(3.0) * betaW * gammaM2);
            double basicLimit = fu / (betaW * gammaM2);
            double sigmaPerpLimit = 0.9 * fu / gammaM2;
            if (basicFvw <= 0.0 || basicLimit <= 0.0 || sigmaPerpLimit <= 0.0)
            {
                error = "Invalid weld design strength.";
                return false;
            }

            result = new HattWebFlangeWeldCheckResult();
            // Uses the topology label when the profile has no name. The result's station fields
            // fall back to x = 0 and the "manual" label without a station.
            result.ProfileName = (profile.Profile ?? geometry.TopologyLabel).Trim();
            result.Topology = geometry.Topology;
            result.TopologyLabel = geometry.TopologyLabel;
            result.ShelfEffectsApplicable = geometry.ShelfEffectsApplicable;
            result.Method = input.Method;
            result.X_m = station != null ? station.X_m : 0.0;
            result.VEd_kN = VEd_kN;
            result.StationLabel = station != null ? station.StationLabel : "manual";
            result.CombinationName = station != null ? station.CombinationName : "";
            result.SourceLabel = station != null ? station.SourceLabel : "Manual";
            result.Iy_mm4 = I;
            result.Zbar_mm = zBar;
            result.FvwD_MPa = basicFvw;
            result.BasicLimit_MPa = basicLimit;
            result.SigmaPerpLimit_MPa = sigmaPerpLimit;
            result.UseDifferentWelds = input.UseDifferentWelds;
            result.ProvidedThroat_mm = aDefault;
            result.ProvidedLeg_mm = aDefault * Math.Sqrt(2.0);

            // Top welds never receive shelf load or eccentricity. Zero force, false and zero web
            // thickness are passed for those arguments.
            AddLineResult(result, "Top flange / left web", true, true,
                q_top_mm3, q_total_top, shareLeft, topLinesL, topAL, basicFvw, basicLimit, sigmaPerpLimit,
                input.TopExtraParallel_NPerMm, input.TopExtraTransverse_NPerMm, input.TopExtraNormal_NPerMm,
                0.0, false, 0.0, input.Method);

            AddLineResult(result, "Top flange / right web", true, false,
                q_top_mm3, q_total_top, shareRight, topLinesR, topAR, basicFvw, basicLimit, sigmaPerpLimit,
                input.TopExtraParallel_NPerMm, input.TopExtraTransverse_NPerMm, input.TopExtraNormal_NPerMm,
                0.0, false, 0.0, input.Method);

            // Bottom welds carry the shelf share, the eccentricity flag and their own web
            // thickness, which sets the eccentric lever arm.
            AddLineResult(result, "Bottom flange / left web", false, true,
                q_bot_mm3, q_total_bot, shareLeft, botLinesL, botAL, basicFvw, basicLimit, sigmaPerpLimit,
                input.BottomExtraParallel_NPerMm, input.BottomExtraTransverse_NPerMm, input.BottomExtraNormal_NPerMm,
                qBottomLeft_kNPerM, input.ConsiderBottomShelfEccentricity, tWebL, input.Method);

            AddLineResult(result, "Bottom flange / right web", false, false,
                q_bot_mm3, q_total_bot, shareRight, botLinesR, botAR, basicFvw, basicLimit, sigmaPerpLimit,
                input.BottomExtraParallel_NPerMm, input.BottomExtraTransverse_NPerMm, input.BottomExtraNormal_NPerMm,
                qBottomRight_kNPerM, input.ConsiderBottomShelfEccentricity, tWebR, input.Method);

            double requiredA = 0.0;
            double topRequiredA = 0.0;
            double bottomRequiredA = 0.0;
            double topUtil = 0.0;
            double bottomUtil = 0.0;
            double governingUtil = 0.0;
            HattWebFlangeWeldLineResult governing = null;
            // Takes overall, top and bottom maxima of required throat and utilization across the
            // four lines. Strict greater-than keeps the first of tied lines as governing, in the
            // order top-left, top-right, bottom-left, bottom-right.
            for (int i = 0; i < result.Lines.Count; i++)
            {
                HattWebFlangeWeldLineResult line = result.Lines[i];
                requiredA = Math.Max(requiredA, line.RequiredThroat_mm);
                governingUtil = Math.Max(governingUtil, line.Utilization);

                if (line.IsTopFlange)
                {
                    topRequiredA = Math.Max(topRequiredA, line.RequiredThroat_mm);
                    topUtil = Math.Max(topUtil, line.Utilization);
                }
                else
                {
                    bottomRequiredA = Math.Max(bottomRequiredA, line.RequiredThroat_mm);
                    bottomUtil = Math.Max(bottomUtil, line.Utilization);
                }

                if (governing == null || line.Utilization > governing.Utilization)
                    governing = line;
            }

            result.RequiredThroat_mm = requiredA;
            result.RequiredLeg_mm = requiredA * Math.Sqrt(2.0);
            result.TopRequiredThroat_mm = topRequiredA;
            result.BottomRequiredThroat_mm = bottomRequiredA;
            result.TopUtilization = topUtil;
            result.BottomUtilization = bottomUtil;
            result.GoverningUtilization = governingUtil;
            result.GoverningLine = governing;
            // The small tolerance lets a utilization that is 1.0 up to rounding still pass.
            result.IsOk = governingUtil <= 1.0 + 1e-9;

            // Checks the smallest of the four throats actually used, so in individual mode any
            // single small location triggers the warning.
            double minProvidedThroat = Math.Min(Math.Min(topAL, topAR), Math.Min(botAL, botAR));
            if (minProvidedThroat < 3.0)
            {
                result.Warnings.Add(
                    "At least one provided throat a is below 3 mm. Use this only as a warning until national/detailing rules are confirmed.");
            }

            // Fires whenever the strength need is under 3 mm, including zero load, where the
            // solver returns a throat near zero.
            if (requiredA < 3.0)
            {
                result.Warnings.Add(
                    "Strength gives a required throat below 3 mm; load-carrying fillet welds normally need a detailing minimum, so do not automatically specify less than 3 mm.");
            }

            // Only the equal split warns about unequal webs. The by-thickness mode already
            // accounts for them.
            if (input.DistributionMode == WeldShearDistributionMode.EqualSplit && Math.Abs(tWebL - tWebR) > 1e-9)
            {
                result.Warnings.Add(
                    "Equal split is selected while Ts1 and Ts2 are different. Consider 'by web thickness' distribution or a more detailed shear-flow model.");
            }

            // The normal loads entered are made positive in each line, so a relieving normal load
            // is treated as adverse.
            if (input.Method == WeldCheckMethod.Basic &&
                (Math.Abs(input.TopExtraNormal_NPerMm) + Math.Abs(input.BottomExtraNormal_NPerMm)) > 1e-12)
            {
                result.Warnings.Add("Basic method includes the sigma_perp limit. The sign of manual normal flange load is ignored conservatively.");
            }

            if (input.UseBottomShelfLoadModel && !geometry.ShelfEffectsApplicable)
            {
                result.Warnings.Add("Shelf effects are not applicable to " + geometry.TopologyLabel + ". Manual weld actions are retained.");
            }

            // The formula note is added only when the model is on, applies to this topology, and
            // at least one shelf load is non-zero.
            if (input.UseBottomShelfLoadModel && geometry.ShelfEffectsApplicable &&
                (Math.Abs(input.BottomShelfLoadLeft_kNPerM) + Math.Abs(input.BottomShelfLoadRight_kNPerM)) > 1e-12)
            {
                result.Warnings.Add("Bottom shelf load model is active: F_BL = P1*(C1+0.5*Ts1)/(Bt-0.5*(Ts1+Ts2)) - P2*(C2+0.5*Ts2)/(Bt-0.5*(Ts1+Ts2)); F_BR is the opposite sign.");
                if (input.Method != WeldCheckMethod.Basic && input.ConsiderBottomShelfEccentricity)
                {
                    result.Warnings.Add("Bottom shelf eccentricity is evaluated in the Basic method. In the simplified method the shelf load is included as direct weld force without the local eccentric bending stress.");
                }

                if (input.ConsiderBottomShelfEccentricity)
                {
                    // Uses the final per-location bottom counts, so in individual mode either
                    // bottom location having two or more lines triggers the note.
                    if (botLinesL > 1 || botLinesR > 1)
                    {
                        result.Warnings.Add(
                            "Bottom shelf eccentricity is applied only to bottom weld locations with one weld line. Locations with two or more weld lines use direct throat force only.");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds one weld location's line result from its share of shear flow, extra loads and
        /// shelf force, then appends it to result.Lines. The Basic and Simplified branches fill the
        /// same fields but differ in utilization, capacity and required throat. All forces are per
        /// millimetre of weld run, summed over all weld lines at the location.
        /// </summary>
        private static void AddLineResult(
            HattWebFlangeWeldCheckResult result,
            string name,
            bool isTopFlange,
            bool isLeftWeb,
            double q_mm3,
            double totalShearFlow_NPerMm,
            double share,
            int weldLines,
            double aProvided_mm,
            double fvwD_MPa,
            double basicLimit_MPa,
            double sigmaPerpLimit_MPa,
            double extraParallelTotal_NPerMm,
            double extraTransverseTotal_NPerMm,
            double extraNormalTotal_NPerMm,
            double bottomShelfVertical_NPerMm,
            bool considerBottomShelfEccentricity,
            double webPlateThickness_mm,
            WeldCheckMethod method)
        {
            // Every component is taken as a magnitude, so opposing signs in the totals never
            // reduce the weld action. The extra loads are split between webs with the same share
            // as the shear flow.
            double qParallel = Math.Abs(totalShearFlow_NPerMm * share);
            double qExtraParallel = Math.Abs(extraParallelTotal_NPerMm * share);
            double qExtraTransverse = Math.Abs(extraTransverseTotal_NPerMm * share);
            double qExtraNormal = Math.Abs(extraNormalTotal_NPerMm * share);

            double bottomShelfVertical = Math.Abs(bottomShelfVertical_NPerMm);
            // The shelf force is resolved into two equal components at 45 degrees. One is added to
            // the transverse action and one to the normal action. Example: 11.90 N/mm gives about
            // 8.41 N/mm each.
            double bottomShelfParallel = bottomShelfVertical / Math.Sqrt(2.0);
            double bottomShelfTransverse = bottomShelfVertical / Math.Sqrt(2.0);

            double designParallel = qParallel + qExtraParallel;
            double designTransverse = qExtraTransverse + bottomShelfTransverse;
            double designNormal = qExtraNormal + bottomShelfParallel;

            // Vector resultant of the three actions, used directly by the Simplified method.
            double qEd = Math.Sqrt(designParallel * designParallel + designTransverse * designTransverse + designNormal * designNormal);

            // Basic-method bending/eccentric effect from the shelf vertical force.
            bool applyEccentricity =
                method == WeldCheckMethod.Basic &&
                considerBottomShelfEccentricity && !isTopFlange && weldLines == 1 &&
                bottomShelfVertical > 1e-12 && webPlateThickness_mm > 0.0;

            // The eccentricity applies only in the Basic method, at a bottom location with a
            // single weld line and a positive shelf force. Lever arm e = (t_web + a)/2, and the
            // bending stress is 6*F*e/a^2. Example: F = 1.90 N/mm, t = 10 mm and a = 4 mm give e =
            // 7 mm and about 5.0 N/mm2.
            double e_mm = applyEccentricity ? 0.5 * (webPlateThickness_mm + aProvided_mm) : 0.0;
            double sigmaBendingEcc = applyEccentricity
                ? 6.0 * bottomShelfVertical * e_mm / Math.Max(1e-12, aProvided_mm * aProvided_mm)
                : 0.0;

            // Total throat area per millimetre of run is n*a. The tiny floor only guards the
            // division.
            double length = Math.Max(1e-12, weldLines * aProvided_mm);

            // Basic method evaluated at the entered/current throat value.
            // Eccentric bending adds directly to the normal-to-throat stress.
            double sigmaPerp = designNormal / length + sigmaBendingEcc;
            double tauPerp = designTransverse / length;
            double tauParallel = designParallel / length;
            // Combined stress sqrt(sigma^2 + 3*(tau_perp^2 + tau_par^2)). For pure parallel shear
            // of 100 N/mm on a = 4 mm and n = 1 this gives 25 N/mm2 of shear and about 43.3 N/mm2
            // equivalent.
            double equivalentStress = Math.Sqrt(sigmaPerp * sigmaPerp + 3.0 * (tauPerp * tauPerp + tauParallel * tauParallel));

            double requiredA;
            // Basic method: utilization is the larger of the equivalent-stress ratio and the
            // sigma_perp ratio at the provided throat. The required throat is solved separately,
            // because the eccentric term does not scale linearly with a.
            if (method == WeldCheckMethod.Basic)
            {
                requiredA = SolveRequiredThroatForBasicMethod(
                    weldLines, designNormal, designTransverse, designParallel,
                    bottomShelfVertical, webPlateThickness_mm, applyEccentricity,
                    basicLimit_MPa, sigmaPerpLimit_MPa);

                double equivalentUtil = equivalentStress / Math.Max(1e-12, basicLimit_MPa);
                double sigmaPerpUtil = sigmaPerp / Math.Max(1e-12, sigmaPerpLimit_MPa);
                double utilization = Math.Max(equivalentUtil, sigmaPerpUtil);

                // Reported only. It does not enter the utilization or the OK flag.
                double providedCapacity = weldLines * aProvided_mm * basicLimit_MPa;

                HattWebFlangeWeldLineResult line = new HattWebFlangeWeldLineResult();
                line.Name = name;
                line.IsTopFlange = isTopFlange;
                line.IsLeftWeb = isLeftWeb;
                line.X_m = result.X_m;
                line.VEd_kN = result.VEd_kN;
                line.StationLabel = result.StationLabel;
                line.CombinationName = result.CombinationName;
                line.SourceLabel = result.SourceLabel;
                line.Method = method;
                line.Q_mm3 = q_mm3;
                line.TotalShearFlow_NPerMm = totalShearFlow_NPerMm;
                line.Share = share;
                line.ShearFlowParallel_NPerMm = qParallel;
                line.ExtraParallel_NPerMm = qExtraParallel;
                line.ExtraTransverse_NPerMm = qExtraTransverse;
                line.ExtraNormal_NPerMm = qExtraNormal;
                line.BottomShelfVertical_NPerMm = bottomShelfVertical;
                line.BottomShelfEccentricity_mm = e_mm;
                line.BottomShelfEccentricityConsidered = applyEccentricity;
                line.SigmaBending_MPa = sigmaBendingEcc;
                line.DesignParallel_NPerMm = designParallel;
                line.DesignTransverse_NPerMm = designTransverse;
                line.DesignNormal_NPerMm = designNormal;
                line.ResultantForce_NPerMm = qEd;
                line.ProvidedThroat_mm = aProvided_mm;
                line.ProvidedLeg_mm = aProvided_mm * Math.Sqrt(2.0);
                line.WeldLines = weldLines;
                line.FvwD_MPa = fvwD_MPa;
                line.BasicLimit_MPa = basicLimit_MPa;
                line.SigmaPerpLimit_MPa = sigmaPerpLimit_MPa;
                line.SigmaPerp_MPa = sigmaPerp;
                line.TauPerp_MPa = tauPerp;
                line.TauParallel_MPa = tauParallel;
                line.EquivalentStress_MPa = equivalentStress;
                line.ProvidedCapacity_NPerMm = providedCapacity;
                line.RequiredThroat_mm = requiredA;
                line.RequiredLeg_mm = requiredA * Math.Sqrt(2.0);
                line.Utilization = utilization;
                line.EquivalentUtilization = equivalentUtil;
                line.SigmaPerpUtilization = sigmaPerpUtil;
                line.IsOk = utilization <= 1.0 + 1e-9;

                result.Lines.Add(line);
                return;
            }

            // Simplified method: capacity n*a*fvw,d against the resultant qEd. Example: qEd = 100
            // N/mm, n = 1, a = 4 and fvw,d ≈ 261.73 give a capacity of about 1046.9 N/mm,
            // utilization of about 0.096 and a required a of about 0.38 mm.
            double capacity = weldLines * aProvided_mm * fvwD_MPa; // N/mm
            double requiredAFromResultant = qEd / Math.Max(1e-12, weldLines * fvwD_MPa);
            double util = qEd / Math.Max(1e-12, capacity);
            // Computed for display only. The Simplified verdict rests on the resultant alone, and
            // sigmaPerp here never includes eccentric bending.
            double basicSigmaPerpUtil = sigmaPerp / Math.Max(1e-12, sigmaPerpLimit_MPa);

            HattWebFlangeWeldLineResult simpleLine = new HattWebFlangeWeldLineResult();
            simpleLine.Name = name;
            simpleLine.IsTopFlange = isTopFlange;
            simpleLine.IsLeftWeb = isLeftWeb;
            simpleLine.X_m = result.X_m;
            simpleLine.VEd_kN = result.VEd_kN;
            simpleLine.StationLabel = result.StationLabel;
            simpleLine.CombinationName = result.CombinationName;
            simpleLine.SourceLabel = result.SourceLabel;
            simpleLine.Method = method;
            simpleLine.Q_mm3 = q_mm3;
            simpleLine.TotalShearFlow_NPerMm = totalShearFlow_NPerMm;
            simpleLine.Share = share;
            simpleLine.ShearFlowParallel_NPerMm = qParallel;
            simpleLine.ExtraParallel_NPerMm = qExtraParallel;
            simpleLine.ExtraTransverse_NPerMm = qExtraTransverse;
            simpleLine.ExtraNormal_NPerMm = qExtraNormal;
            simpleLine.BottomShelfVertical_NPerMm = bottomShelfVertical;
            simpleLine.BottomShelfEccentricity_mm = e_mm;
            simpleLine.BottomShelfEccentricityConsidered = applyEccentricity;
            simpleLine.SigmaBending_MPa = sigmaBendingEcc;
            simpleLine.DesignParallel_NPerMm = designParallel;
            simpleLine.DesignTransverse_NPerMm = designTransverse;
            simpleLine.DesignNormal_NPerMm = designNormal;
            simpleLine.ResultantForce_NPerMm = qEd;
            simpleLine.ProvidedThroat_mm = aProvided_mm;
            simpleLine.ProvidedLeg_mm = aProvided_mm * Math.Sqrt(2.0);
            simpleLine.WeldLines = weldLines;
            simpleLine.FvwD_MPa = fvwD_MPa;
            simpleLine.BasicLimit_MPa = basicLimit_MPa;
            simpleLine.SigmaPerpLimit_MPa = sigmaPerpLimit_MPa;
            simpleLine.SigmaPerp_MPa = sigmaPerp;
            simpleLine.TauPerp_MPa = tauPerp;
            simpleLine.TauParallel_MPa = tauParallel;
            simpleLine.EquivalentStress_MPa = equivalentStress;
            simpleLine.ProvidedCapacity_NPerMm = capacity;
            simpleLine.RequiredThroat_mm = requiredAFromResultant;
            simpleLine.RequiredLeg_mm = requiredAFromResultant * Math.Sqrt(2.0);
            simpleLine.Utilization = util;
            // There is no separate equivalent check in this branch, so the resultant ratio is
            // stored in both fields.
            simpleLine.EquivalentUtilization = util;
            simpleLine.SigmaPerpUtilization = basicSigmaPerpUtil;
            simpleLine.IsOk = util <= 1.0 + 1e-9;

            result.Lines.Add(simpleLine);
        }

        /// <summary>
        /// Finds the smallest throat whose Basic utilization is at most 1. All forces passed in are
        /// non-negative, so utilization falls as the throat grows, which makes a monotone search
        /// valid. Returns a throat that satisfies the check, rounding up rather than down.
        /// </summary>
        private static double SolveRequiredThroatForBasicMethod(
            int weldLines,
            double designNormal_NPerMm,
            double designTransverse_NPerMm,
            double designParallel_NPerMm,
            double shelfVertical_NPerMm,
            double webPlateThickness_mm,
            bool includeEccentricity,
            double basicLimit_MPa,
            double sigmaPerpLimit_MPa)
        {
            // A count below 1 is clamped to one line.
            if (weldLines < 1) weldLines = 1;

            // Basic method utilization decreases as the throat grows,
            // so the required throat is found by doubling and then bisection.
            double hi = 1.0;
            double lo = 0.0;
            // Doubles the upper bound from 1 mm until it passes. A failure at 512 mm pushes it to
            // 1024, which ends the loop.
            while (BasicUtilizationAtThroat(hi, weldLines, designNormal_NPerMm, designTransverse_NPerMm, designParallel_NPerMm,
                shelfVertical_NPerMm, webPlateThickness_mm, includeEccentricity, basicLimit_MPa, sigmaPerpLimit_MPa) > 1.0 && hi < 1000.0)
            {
                hi *= 2.0;
            }

            // Past the cap the value is returned without bisection, so anything needing over 512
            // mm reports 1024 mm.
            if (hi >= 1000.0) return hi;

            // The lower bound stays at 0 rather than the last failing value. Seventy halvings of
            // at most 1024 mm still narrow the interval far below any displayed precision.
            for (int iter = 0; iter < 70; iter++)
            {
                double mid = 0.5 * (lo + hi);
                if (BasicUtilizationAtThroat(mid, weldLines, designNormal_NPerMm, designTransverse_NPerMm, designParallel_NPerMm,
                    shelfVertical_NPerMm, webPlateThickness_mm, includeEccentricity, basicLimit_MPa, sigmaPerpLimit_MPa) > 1.0)
                    lo = mid;
                else
                    hi = mid;
            }

            // hi always holds a passing throat, so the answer errs on the safe side.
            return hi;
        }

        /// <summary>
        /// Recomputes, for a trial throat, the same stresses and two-ratio utilization that the
        /// Basic branch of AddLineResult computes at the provided throat. These formulas must stay
        /// in step for the required throat to match the reported utilization.
        /// </summary>
        private static double BasicUtilizationAtThroat(
            double a_mm,
            int weldLines,
            double designNormal_NPerMm,
            double designTransverse_NPerMm,
            double designParallel_NPerMm,
            double shelfVertical_NPerMm,
            double webPlateThickness_mm,
            bool includeEccentricity,
            double basicLimit_MPa,
            double sigmaPerpLimit_MPa)
        {
            // A zero or negative throat counts as infinitely overloaded, so bisection never
            // settles on it.
            if (a_mm <= 1e-12) return double.PositiveInfinity;

            double length = Math.Max(1e-12, weldLines * a_mm);
            double sigmaBendingEcc = 0.0;
            // The conditions repeat the eccentricity guard used by the caller. The lever arm grows
            // with the trial throat, just as it does at the provided throat.
            if (includeEccentricity && weldLines == 1 && shelfVertical_NPerMm > 1e-12 && webPlateThickness_mm > 0.0)
            {
                double e = 0.5 * (webPlateThickness_mm + a_mm);
                sigmaBendingEcc = 6.0 * shelfVertical_NPerMm * e / Math.Max(1e-12, a_mm * a_mm);
            }

            double sigmaPerpCheck = designNormal_NPerMm / length + sigmaBendingEcc;
            double tauPerpCheck = designTransverse_NPerMm / length;
            double tauParallelCheck = designParallel_NPerMm / length;
            double equivalent = Math.Sqrt(
                sigmaPerpCheck * sigmaPerpCheck +
                3.0 * (tauPerpCheck * tauPerpCheck + tauParallelCheck * tauParallelCheck));

            double equivalentUtil = equivalent / Math.Max(1e-12, basicLimit_MPa);
            double sigmaPerpUtil = sigmaPerpCheck / Math.Max(1e-12, sigmaPerpLimit_MPa);
            return Math.Max(equivalentUtil, sigmaPerpUtil);
        }

        /// <summary>
        /// Copies every input property listed here into a fresh object, replacing the station and
        /// its VEd. A property added to the input type but not listed here reaches per-station
        /// checks with whatever value the constructor gives it.
        /// </summary>
        private static HattWebFlangeWeldCheckInput CloneForStation(HattWebFlangeWeldCheckInput input, JointsShearStation station)
        {
            return new HattWebFlangeWeldCheckInput
            {
                Profile = input.Profile,
                UseStationProfileIfAvailable = input.UseStationProfileIfAvailable,
                VEd_kN = station != null ? station.VEd_kN : input.VEd_kN,
                Station = station,

                Method = input.Method,
                ProvidedThroat_mm = input.ProvidedThroat_mm,
                TopWeldLinesPerWeb = input.TopWeldLinesPerWeb,
                BottomWeldLinesPerWeb = input.BottomWeldLinesPerWeb,
                UseDifferentWelds = input.UseDifferentWelds,
                TopLeftProvidedThroat_mm = input.TopLeftProvidedThroat_mm,
                TopRightProvidedThroat_mm = input.TopRightProvidedThroat_mm,
                BottomLeftProvidedThroat_mm = input.BottomLeftProvidedThroat_mm,
                BottomRightProvidedThroat_mm = input.BottomRightProvidedThroat_mm,
                TopLeftWeldLines = input.TopLeftWeldLines,
                TopRightWeldLines = input.TopRightWeldLines,
                BottomLeftWeldLines = input.BottomLeftWeldLines,
                BottomRightWeldLines = input.BottomRightWeldLines,
                Fu_MPa = input.Fu_MPa,
                BetaW = input.BetaW,
                GammaM2 = input.GammaM2,
                DistributionMode = input.DistributionMode,

                TopExtraParallel_NPerMm = input.TopExtraParallel_NPerMm,
                TopExtraTransverse_NPerMm = input.TopExtraTransverse_NPerMm,
                TopExtraNormal_NPerMm = input.TopExtraNormal_NPerMm,
                BottomExtraParallel_NPerMm = input.BottomExtraParallel_NPerMm,
                BottomExtraTransverse_NPerMm = input.BottomExtraTransverse_NPerMm,
                BottomExtraNormal_NPerMm = input.BottomExtraNormal_NPerMm,

                UseBottomShelfLoadModel = input.UseBottomShelfLoadModel,
                BottomShelfLoadLeft_kNPerM = input.BottomShelfLoadLeft_kNPerM,
                BottomShelfLoadRight_kNPerM = input.BottomShelfLoadRight_kNPerM,
                ConsiderBottomShelfEccentricity = input.ConsiderBottomShelfEccentricity
            };
        }

        /// <summary>
        /// Renders the envelope as newline-separated text: a summary, one line per station, the
        /// governing station's four line results, and the merged warnings. A null envelope prints
        /// "-".
        /// </summary>
        public static string FormatEnvelopeResult(HattWebFlangeWeldEnvelopeResult e)
        {
            if (e == null) return "-";

            List<string> lines = new List<string>();
            lines.Add("Profile: " + (e.ProfileName ?? "-"));
            if (e.GoverningResult != null && !string.IsNullOrWhiteSpace(e.GoverningResult.TopologyLabel))
                lines.Add("Topology: " + e.GoverningResult.TopologyLabel);
            lines.Add("Method: " + MethodLabel(e.Method));
            lines.Add("Stations checked: " + e.Stations.Count.ToString(CultureInfo.InvariantCulture));
            lines.Add("Governing utilization = " + F(e.GoverningUtilization));
            lines.Add("Required a = " + F(e.RequiredThroat_mm) + " mm  (leg z ≈ " + F(e.RequiredLeg_mm) + " mm)");
            lines.Add("Status = " + (e.IsOk ? "OK" : "NOT OK"));
            if (e.GoverningStation != null)
            {
                lines.Add("Governing station: x = " + F(e.GoverningStation.X_m) + " m, VEd = " + F(e.GoverningStation.VEd_kN) + " kN" +
                    AppendLabel("combo", e.GoverningStation.CombinationName) +
                    AppendLabel("station", e.GoverningStation.StationLabel));
            }
            lines.Add("");
            lines.Add("Station envelope:");
            for (int i = 0; i < e.Stations.Count; i++)
            {
                HattWebFlangeWeldStationSummary s = e.Stations[i];
                lines.Add("x=" + F(s.X_m) + " m, VEd=" + F(s.VEd_kN) + " kN" +
                    AppendLabel("profile", s.ProfileName) +
                    ", etaTop=" + F(s.TopUtilization) +
                    ", etaBot=" + F(s.BottomUtilization) +
                    ", aReq=" + F(s.RequiredThroat_mm) + " mm, " + (s.IsOk ? "OK" : "NOT OK"));
            }
            if (e.GoverningResult != null)
            {
                lines.Add("");
                lines.Add("Governing line details:");
                AppendLineResults(lines, e.GoverningResult);
            }
            if (e.Warnings.Count > 0)
            {
                lines.Add("");
                lines.Add("Warnings:");
                for (int i = 0; i < e.Warnings.Count; i++)
                    lines.Add("- " + e.Warnings[i]);
            }
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Renders one station's result with material limits, provided and required throat, the
        /// four line results and warnings. In individual mode a note replaces the single provided
        /// throat, since it would not describe all four locations.
        /// </summary>
        public static string FormatResult(HattWebFlangeWeldCheckResult r)
        {
            if (r == null) return "-";

            List<string> lines = new List<string>();
            lines.Add("Profile: " + r.ProfileName);
            lines.Add("Topology: " + (r.TopologyLabel ?? "-"));
            lines.Add("Shelf effects: " + (r.ShelfEffectsApplicable ? "Available for HSQ/HATT" : "Not applicable"));
            lines.Add("Method: " + MethodLabel(r.Method));
            lines.Add("x = " + F(r.X_m) + " m");
            lines.Add("VEd = " + F(r.VEd_kN) + " kN");
            lines.Add("Iy = " + F(r.Iy_mm4) + " mm4");
            lines.Add("zbar = " + F(r.Zbar_mm) + " mm");
            lines.Add("fvw,d = " + F(r.FvwD_MPa) + " N/mm2");
            lines.Add("basic limit fu/(beta_w gamma_M2) = " + F(r.BasicLimit_MPa) + " N/mm2");
            lines.Add("sigma_perp limit = " + F(r.SigmaPerpLimit_MPa) + " N/mm2");
            if (r.UseDifferentWelds)
            {
                lines.Add("Provided welds: individual TL/TR/BL/BR values are used.");
            }
            else
            {
                lines.Add("Provided a = " + F(r.ProvidedThroat_mm) + " mm  (leg z ≈ " + F(r.ProvidedLeg_mm) + " mm)");
            }
            lines.Add("Required a = " + F(r.RequiredThroat_mm) + " mm  (leg z ≈ " + F(r.RequiredLeg_mm) + " mm)");
            lines.Add("Utilization = " + F(r.GoverningUtilization));
            lines.Add("Status = " + (r.IsOk ? "OK" : "NOT OK"));
            lines.Add("");
            AppendLineResults(lines, r);

            if (r.Warnings.Count > 0)
            {
                lines.Add("");
                lines.Add("Warnings:");
                for (int i = 0; i < r.Warnings.Count; i++)
                    lines.Add("- " + r.Warnings[i]);
            }

            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// The Basic line shows component actions and stresses. The Simplified line shows the
        /// resultant against capacity. Which one is chosen depends on each line's stored method.
        /// </summary>
        private static void AppendLineResults(List<string> lines, HattWebFlangeWeldCheckResult r)
        {
            for (int i = 0; i < r.Lines.Count; i++)
            {
                HattWebFlangeWeldLineResult x = r.Lines[i];
                if (x.Method == WeldCheckMethod.Basic)
                {
                    lines.Add(x.Name + ": a=" + F(x.ProvidedThroat_mm) + " mm, n=" + x.WeldLines.ToString(CultureInfo.InvariantCulture) +
                        ", q||=" + F(x.DesignParallel_NPerMm) +
                        " N/mm, q⊥=" + F(x.DesignTransverse_NPerMm) +
                        " N/mm, qn=" + F(x.DesignNormal_NPerMm) + ShelfText(x) +
                        ", sigma⊥=" + F(x.SigmaPerp_MPa) +
                        ", tau⊥=" + F(x.TauPerp_MPa) +
                        ", tau||=" + F(x.TauParallel_MPa) +
                        ", sigmaM=" + F(x.SigmaBending_MPa) +
                        ", eq=" + F(x.EquivalentStress_MPa) +
                        ", aReq=" + F(x.RequiredThroat_mm) +
                        " mm, util=" + F(x.Utilization));
                }
                else
                {
                    lines.Add(x.Name + ": a=" + F(x.ProvidedThroat_mm) + " mm, n=" + x.WeldLines.ToString(CultureInfo.InvariantCulture) +
                        ", qEd=" + F(x.ResultantForce_NPerMm) + " N/mm" + ShelfText(x) +
                        ", Fw,Rd=" + F(x.ProvidedCapacity_NPerMm) + " N/mm" +
                        ", aReq=" + F(x.RequiredThroat_mm) + " mm" +
                        ", util=" + F(x.Utilization));
                }
            }
        }

        /// <summary>
        /// Adds shelf force text only for lines carrying a shelf force, and the lever arm only
        /// where eccentricity was actually applied.
        /// </summary>
        private static string ShelfText(HattWebFlangeWeldLineResult x)
        {
            if (x == null || x.BottomShelfVertical_NPerMm <= 1e-12) return "";
            string text = ", Fv,shelf=" + F(x.BottomShelfVertical_NPerMm) + " N/mm";
            if (x.BottomShelfEccentricityConsidered) text += ", es=" + F(x.BottomShelfEccentricity_mm) + " mm";
            return text;
        }

        /// <summary>
        /// Case-sensitive exact match. A null list counts as containing nothing.
        /// </summary>
        private static bool ContainsString(List<string> list, string value)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], value, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Omits blank or whitespace values entirely instead of printing an empty label.
        /// </summary>
        private static string AppendLabel(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            return ", " + label + "=" + value;
        }

        /// <summary>
        /// Any value other than Basic is labelled as the Simplified method.
        /// </summary>
        private static string MethodLabel(WeldCheckMethod method)
        {
            return method == WeldCheckMethod.Basic ? "Basic method" : "Simplified method";
        }

        /// <summary>
        /// Up to three decimals, trailing zeros dropped, with invariant culture so the decimal
        /// point is always a dot. For example, 453.3333 prints "453.333" and 5.0 prints "5". NaN
        /// and infinity print "-".
        /// </summary>
        private static string F(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "-";
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
