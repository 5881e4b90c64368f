/*
 * Runs a steel beam design check over every span of a continuous beam and every solved load
 * combination, and returns table rows, report rows and a per-span summary. BuildSpans first
 * resolves each span's profile, material, class and lateral-torsional-buckling inputs into a
 * SpanSetup. Each combination is then solved through the context delegate, or the current result
 * is used when none solves. For every span, ComputeLtbPieces gives buckling resistances, BuildRow
 * (or BuildStationRows) turns sampled M/V into utilisations, and the row with the largest EtaMax
 * becomes the governing one. SpanSetup objects are mutated across combinations to remember each
 * span's largest-|M| combination, which BuildState and BuildSnapshot read only after all
 * combinations are done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using static FemBeam.Design.Eurocode3;
using static FemBeam.Design.LateralTorsionalBuckling;

namespace FemBeam.AdvancedDesign
{
    /// <summary>
    /// Advanced design of the continuous steel beam to EN 1993-1-1: for every span and load combination
    /// the bending check (6.2.5 with the 6.2.8 shear reduction), the shear check (6.2.6) and the
    /// lateral-torsional buckling check (6.3.2; M_cr by Annex I), at the governing |M|max / |V|max points
    /// or at stations along the span. LTB runs over the unbraced length Lb (Lb_m, else the span) or, with
    /// UseSegments, over the segments between the lateral restraints of RestraintsRelText.
    /// </summary>
    public sealed class AdvancedDesignEngine
    {
        /// <summary>
        /// Shared threshold: inputs such as gamma factors, yield strength, E, G, Lb, kLTB and kw
        /// count as given only when above it, otherwise a default is used.
        /// </summary>
        private const double Tol = 1e-9;

        /// <summary>
        /// Per-span working state: the upper fields are fixed by BuildSpans, the lower group is
        /// rewritten by Compute whenever a combination gives a larger |Mmax| for the span.
        /// </summary>
        private sealed class SpanSetup
        {
            public int Index;
            public double X0;
            public double X1;
            public AdvancedDesignSpanInput Input;
            public SteelProfile Profile;
            public string ProfileName;
            public double Fy_MPa;
            public double E_MPa;
            public double G_MPa;
            public BucklingCurve Curve;
            public LoadApplicationPoint LoadPoint;
            public CantileverTransverseLoad CantileverLoad;
            public bool RequiresLtb;
            public double LbEff_m;
            public SectionClass MainWindowClass;

            // Governing combination of the span (largest |M|) and what it gave.
            public double BestAbsM = -1.0;
            public AdvancedDesignPipeline.AnnexIQuarterMoments Quarter;
            public double? Psi;
            public bool HasHoggingEnd;
            public bool IsCantilever;
            public int Segs;
            public LtbPiece BestPiece;
        }

        /// <summary>
        /// One buckling result over the global interval [X0, X1]: the whole span in single-length
        /// mode, one unbraced segment in segment mode; BuildRow picks the piece that contains the
        /// row's x.
        /// </summary>
        private sealed class LtbPiece
        {
            public double X0;
            public double X1;
            public double Lb_m;
            /// <summary>
            /// True when no positive MbRd was obtained, so the piece gives no LTB utilisation.
            /// </summary>
            public bool Skipped;
            public double ChiLT;
            public double MbRd_kNm;
            public double Mcr_kNm;
            public double? C1;
            public double? C2;
            public double? C3;
            public double? MuCr;
            public double? KappaWt;
            public double? ZetaG;
            public double? ZetaJ;
            public string Note;
        }

        /// <summary>
        /// Result lists are created first so callers get empty, non-null lists even on the early
        /// return.
        /// </summary>
        public AdvancedDesignComputeResult Compute(AdvancedDesignContext context)
        {
            AdvancedDesignComputeResult result = new AdvancedDesignComputeResult
            {
                DesignRows = new List<AdvancedDesignRow>(),
                SectionPropsRows = new List<AdvancedDesignSectionPropsRow>(),
                LtbRows = new List<AdvancedDesignLtbRow>(),
                ReportRows = new List<AdvancedDesignReportRow>(),
                SpanSnapshots = new List<AdvancedDesignSpanLtbInputSnapshot>(),
                SpanComputedStates = new List<AdvancedDesignSpanComputedState>()
            };

            // Without spans nothing can be resolved, so only the status text is set.
            if (context == null || context.SpanLengths_m == null || context.SpanLengths_m.Count == 0)
            {
                result.StatusText = "No spans to design.";
                return result;
            }

            AdvancedDesignSettings settings = context.Settings ?? new AdvancedDesignSettings();
            // A non-positive partial factor falls back to 1.0, so the resistances are then
            // unreduced.
            double gammaM0 = context.GammaM0 > Tol ? context.GammaM0 : 1.0;
            double gammaM1 = context.GammaM1 > Tol ? context.GammaM1 : 1.0;
            bool stationMode = settings.RowMode == AdvancedDesignRowMode.Stations;
            // Zero means no span filter; any positive number limits the rows to that 1-based span
            // index.
            int selectedSpan = ParseSelectedSpan(settings.SelectedSpan);

            List<SpanSetup> spans = BuildSpans(context);
            foreach (SpanSetup s in spans)
            {
                // Section property rows follow the span filter, but every span is still set up
                // because span positions chain from span 1.
                if (selectedSpan <= 0 || selectedSpan == s.Index)
                    result.SectionPropsRows.Add(BuildSectionProps(s, context, gammaM0, gammaM1));
            }

            List<Tuple<string, BeamResult>> solved = new List<Tuple<string, BeamResult>>();
            int unsolved = 0;
            // A combination counts as unsolved when solving throws, returns null, or gives no
            // elements or node positions; it still adds to the count in the status text.
            foreach (LoadCombination comb in PickCombinations(context.Combinations, settings.CombinationSetName))
            {
                BeamResult r = null;
                try { r = context.SolveCombination != null ? context.SolveCombination(comb) : null; }
                catch { r = null; }

                if (r == null || r.Elements == null || r.NodeX == null || r.Elements.Length == 0)
                {
                    unsolved++;
                    continue;
                }

                // Blank names become "(n/a)" so rows and the status text always show some label.
                solved.Add(Tuple.Create(string.IsNullOrWhiteSpace(comb.Name) ? "(n/a)" : comb.Name.Trim(), r));
            }

            // The current result is used only when no combination could be solved, and it is
            // labelled "Current result".
            if (solved.Count == 0 && context.SolvedResult != null && context.SolvedResult.Elements != null && context.SolvedResult.NodeX != null)
                solved.Add(Tuple.Create("Current result", context.SolvedResult));

            AdvancedDesignRow governing = null;
            foreach (Tuple<string, BeamResult> pair in solved)
            {
                string combName = pair.Item1;
                BeamResult r = pair.Item2;

                // Every span is processed for every combination, selected or not, because the
                // governing-combination state of each span must be updated before the span filter
                // is applied.
                foreach (SpanSetup s in spans)
                {
                    bool isFirst = s.Index == 1;
                    AdvancedDesignPipeline.CritPairs crit = AdvancedDesignPipeline.FindCriticalPairs(r, s.X0, s.X1, isFirst);
                    AdvancedDesignPipeline.SpanEndForces ends = AdvancedDesignPipeline.GetSpanEndForces(r, s.X0, s.X1, isFirst);

                    // The span input's cantilever flag is used unless the user has not overridden
                    // it and a detector is available; then the detector decides, and if it throws
                    // the input flag stays.
                    bool cantilever = s.Input != null && s.Input.IsCantilever;
                    if ((s.Input == null || !s.Input.CantileverManuallyOverridden) && context.IsCantileverSpanFunc != null)
                    {
                        try { cantilever = context.IsCantileverSpanFunc(r, s.X0, s.X1); }
                        catch { }
                    }

                    // A span end counts as hogging below -1e-6 kNm; the span-level flag is OR-ed
                    // over all combinations, so one hogging combination sets it for good.
                    bool hoggingEnd = ends.Mi_kNm < -1e-6 || ends.Mj_kNm < -1e-6;
                    s.HasHoggingEnd |= hoggingEnd;

                    // A user psi wins over the ratio of end moments; the same psi feeds the
                    // C-factors and is stored for the span summary.
                    double psi = s.Input != null && s.Input.PsiOverride.HasValue
                        ? s.Input.PsiOverride.Value
                        : LtbInputBuilder.PsiFromEndMoments(ends.Mi_kNm, ends.Mj_kNm);

                    List<LtbPiece> pieces = ComputeLtbPieces(s, r, crit, ends, isFirst, cantilever, hoggingEnd, psi, gammaM1, settings);

                    // Strictly greater, so on equal |Mmax| the earlier combination stays
                    // governing. Its best piece is the non-skipped one with the lowest MbRd, or
                    // null when all pieces were skipped.
                    if (Math.Abs(crit.Mmax_kNm) > s.BestAbsM)
                    {
                        s.BestAbsM = Math.Abs(crit.Mmax_kNm);
                        s.Quarter = AdvancedDesignPipeline.GetAnnexIQuarterMomentsForSpan(r, s.X0, s.X1, isFirst);
                        s.Psi = psi;
                        s.IsCantilever = cantilever;
                        s.Segs = pieces != null ? pieces.Count : 0;
                        s.BestPiece = pieces?.Where(p => !p.Skipped).OrderBy(p => p.MbRd_kNm).FirstOrDefault();
                    }

                    // Span state is already updated at this point; only row output is limited to
                    // the selected span.
                    if (selectedSpan > 0 && selectedSpan != s.Index)
                        continue;

                    // Both critical rows are built even in station mode, because the LTB rows
                    // always come from the Mmax and Vmax points.
                    AdvancedDesignRow rowM = BuildRow(s, r, combName, "Mmax", null, crit.X_at_Mmax, crit.Mmax_kNm, crit.V_at_Mmax_kN, pieces, gammaM0, settings);
                    AdvancedDesignRow rowV = BuildRow(s, r, combName, "Vmax", null, crit.X_at_Vmax, crit.M_at_Vmax_kNm, crit.Vmax_kN, pieces, gammaM0, settings);

                    foreach (AdvancedDesignRow g in new[] { rowM, rowV })
                    {
                        // An LTB row is written only where a buckling check actually gave MbRd or
                        // a utilisation.
                        if (g.MbRd_kNm.HasValue || g.EtaLT.HasValue)
                        {
                            result.LtbRows.Add(new AdvancedDesignLtbRow
                            {
                                SpanIndex = g.SpanIndex,
                                CombinationName = combName,
                                Governing = g.Governing,
                                MbRd_kNm = g.MbRd_kNm,
                                EtaLT = g.EtaLT
                            });
                        }
                    }

                    // In station mode the station rows replace the Mmax/Vmax rows in the design
                    // and report tables.
                    List<AdvancedDesignRow> rows = stationMode
                        ? BuildStationRows(s, r, combName, crit, pieces, gammaM0, settings)
                        : new List<AdvancedDesignRow> { rowM, rowV };

                    foreach (AdvancedDesignRow row in rows)
                    {
                        result.DesignRows.Add(row);
                        result.ReportRows.Add(ToReportRow(row));
                        // Strictly greater, so the first row with the top EtaMax stays governing
                        // across spans and combinations.
                        if (governing == null || row.EtaMax > governing.EtaMax)
                            governing = row;
                    }
                }
            }

            // Built after all combinations so that each span's governing values and best piece are
            // final.
            foreach (SpanSetup s in spans)
            {
                result.SpanComputedStates.Add(BuildState(s));
                result.SpanSnapshots.Add(BuildSnapshot(s));
            }

            result.StatusText = BuildStatus(solved.Count, unsolved, result.DesignRows.Count, governing);
            return result;
        }

        /// <summary>
        /// Lays spans end to end from x = 0: lengths 4 and 6 give spans [0, 4] and [4, 10]. Each
        /// span takes the first input whose SpanIndex equals its 1-based index.
        /// </summary>
        private static List<SpanSetup> BuildSpans(AdvancedDesignContext context)
        {
            List<SpanSetup> list = new List<SpanSetup>();
            // The bridge supplies E and G (MPa) through this pair.
            (double fy, double e) defaults = (210000.0, 81000.0);
            if (context.GetMaterialDefaultsFunc != null)
            {
                // If the callback throws, the built-in pair stays.
                try { defaults = context.GetMaterialDefaultsFunc(); }
                catch { }
            }

            double x = 0.0;
            for (int i = 0; i < context.SpanLengths_m.Count; i++)
            {
                double length = context.SpanLengths_m[i];
                int index = i + 1;
                AdvancedDesignSpanInput input = context.SpanInputs?.FirstOrDefault(v => v != null && v.SpanIndex == index);

                SpanSetup s = new SpanSetup { Index = index, X0 = x, X1 = x + length, Input = input };
                x += length;

                s.Profile = ResolveProfile(context, input, index);
                s.ProfileName = s.Profile != null ? (s.Profile.Profile ?? s.Profile.Series ?? "(profile)") : "(no profile)";
                // Yield strength comes from the span input when positive, else from the context; a
                // non-positive result makes BuildRow report infinite utilisation.
                s.Fy_MPa = input != null && input.Fy_MPa.HasValue && input.Fy_MPa.Value > Tol ? input.Fy_MPa.Value : context.Fy_MPa;
                // E falls back from the span input to the context and then to the first item of
                // the defaults pair; G below falls back likewise to the second item.
                s.E_MPa = input != null && input.E_MPa > Tol ? input.E_MPa : (context.E_MPa > Tol ? context.E_MPa : defaults.fy);
                s.G_MPa = input != null && input.G_MPa > Tol ? input.G_MPa : (context.G_MPa > Tol ? context.G_MPa : defaults.e);
                // Without span input the buckling curve is b; the load point and cantilever load
                // fall back to top flange and uniform load when missing or unparsable.
                s.Curve = input != null ? input.BucklingCurve : BucklingCurve.b;
                s.LoadPoint = ParseEnum(input?.LoadPoint, LoadApplicationPoint.TopFlange);
                s.CantileverLoad = ParseEnum(input?.CantileverLoad, CantileverTransverseLoad.UniformLoadQ);
                s.RequiresLtb = s.Profile != null && RequiresLTB(s.Profile);
                // Unbraced length is the user Lb when positive, else the span length with a floor
                // of 0.1 m, so a 0.05 m span gets Lb = 0.1 m. It is used only outside segment
                // mode.
                s.LbEff_m = input != null && input.Lb_m.HasValue && input.Lb_m.Value > Tol ? input.Lb_m.Value : Math.Max(0.1, length);
                // The class callback is asked only when the span has no input; with input,
                // ResolveClass reads the classes from the input itself.
                s.MainWindowClass = SectionClass.Class1;
                if (input == null && context.GetSpanSectionClassFunc != null)
                {
                    try { s.MainWindowClass = context.GetSpanSectionClassFunc(index); }
                    catch { }
                }

                list.Add(s);
            }

            return list;
        }

        /// <summary>
        /// Lookup order: profile number, then case-insensitive profile name, then the per-span
        /// callback; a throwing callback gives null, and so does no match at all.
        /// </summary>
        private static SteelProfile ResolveProfile(AdvancedDesignContext context, AdvancedDesignSpanInput input, int spanIndex)
        {
            IReadOnlyList<SteelProfile> options = context.ProfileOptions ?? new List<SteelProfile>();
            if (input != null && input.Profilnr.HasValue)
            {
                SteelProfile byNumber = options.FirstOrDefault(p => p != null && p.Profilnr == input.Profilnr.Value);
                if (byNumber != null) return byNumber;
            }

            if (input != null && !string.IsNullOrWhiteSpace(input.ProfileName))
            {
                SteelProfile byName = options.FirstOrDefault(p => p != null && string.Equals(p.Profile, input.ProfileName, StringComparison.OrdinalIgnoreCase));
                if (byName != null) return byName;
            }

            if (context.GetSpanProfileFunc != null)
            {
                try { return context.GetSpanProfileFunc(spanIndex); }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// A blank set name, or any name starting with "All", keeps every non-null combination. Any
        /// other name keeps those whose limit state, inferred from the name when Unknown, is ULS or
        /// ALS.
        /// </summary>
        private static IEnumerable<LoadCombination> PickCombinations(IReadOnlyList<LoadCombination> all, string setName)
        {
            List<LoadCombination> list = (all ?? new List<LoadCombination>()).Where(c => c != null).ToList();
            string name = (setName ?? string.Empty).Trim();
            if (name.Length == 0 || name.StartsWith("All", StringComparison.OrdinalIgnoreCase))
                return list;

            List<LoadCombination> pick = list.Where(c =>
            {
                CombinationLimitState ls = c.LimitState;
                if (ls == CombinationLimitState.Unknown) ls = c.InferLimitStateFromName();
                return ls == CombinationLimitState.ULS || ls == CombinationLimitState.ALS;
            }).ToList();

            // As the Advanced Design window did: no match falls back to every combination.
            return pick.Count > 0 ? pick : list;
        }

        /// <summary>
        /// All digits in the text are joined and parsed: "Span 3" gives 3, "All" gives 0, "1-2"
        /// gives 12, and a number too large for int gives 0.
        /// </summary>
        private static int ParseSelectedSpan(string text)
        {
            string digits = new string((text ?? string.Empty).Where(char.IsDigit).ToArray());
            int n;
            return digits.Length > 0 && int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        /// <summary>
        /// Case-insensitive parse of trimmed text; blank or unparsable text gives the fallback.
        /// </summary>
        private static T ParseEnum<T>(string text, T fallback) where T : struct
        {
            T value;
            return !string.IsNullOrWhiteSpace(text) && Enum.TryParse(text.Trim(), true, out value) ? value : fallback;
        }

        /// <summary>
        /// Sagging uses the M+ class and hogging the M− class when those are flagged in the input;
        /// otherwise the span class of the input or, without input, the class from BuildSpans is
        /// used. The source text tells the report which one applied.
        /// </summary>
        private static SectionClass ResolveClass(SpanSetup s, bool hogging, out string source)
        {
            AdvancedDesignSpanInput input = s.Input;
            if (input != null && !hogging && input.HasSectionClassMPlus)
            {
                source = input.SectionClassMPlusSource ?? "M+ class";
                return input.SectionClassMPlus;
            }

            if (input != null && hogging && input.HasSectionClassMMinus)
            {
                source = input.SectionClassMMinusSource ?? "M− class";
                return input.SectionClassMMinus;
            }

            source = "Span class";
            return input != null ? input.SectionClass : s.MainWindowClass;
        }

        /// <summary>
        /// Joins two notes with "; ", dropping whichever one is blank.
        /// </summary>
        private static string Join(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a)) return b;
            return string.IsNullOrWhiteSpace(b) ? a : a + "; " + b;
        }

        /// <summary>
        /// Returns null when there is no profile or the profile needs no LTB check; otherwise one
        /// piece per unbraced segment in segment mode, or a single whole-span piece.
        /// </summary>
        private List<LtbPiece> ComputeLtbPieces(
            SpanSetup s,
            BeamResult r,
            AdvancedDesignPipeline.CritPairs crit,
            AdvancedDesignPipeline.SpanEndForces ends,
            bool isFirst,
            bool cantilever,
            bool hoggingEnd,
            double psi,
            double gammaM1,
            AdvancedDesignSettings settings)
        {
            if (s.Profile == null || !s.RequiresLtb)
                return null;

            AdvancedDesignSpanInput input = s.Input;
            // Non-positive or missing factors count as 1.0.
            double kLtb = input != null && input.kLTB > Tol ? input.kLTB : 1.0;
            double kw = input != null && input.kw > Tol ? input.kw : 1.0;
            string classSource;
            // The class for buckling is chosen by whether an end moment is hogging, not by the
            // sign at the critical point.
            SectionClass cls = ResolveClass(s, hoggingEnd, out classSource);

            if (input != null && input.UseSegments)
            {
                double length = s.X1 - s.X0;
                // Restraint positions are parsed relative to the span length, and the segment
                // evaluation samples the forces of this combination itself.
                List<double> restraints = LtbUnbracedSegmentDesign.ParseRestraintsRelative_m(input.RestraintsRelText, length);
                LtbUnbracedSegmentDesign.SpanLtbResult spanLtb = LtbUnbracedSegmentDesign.EvaluateSpan(
                    r, s.X0, s.X1, isFirst, cantilever, s.Profile, cls, s.Curve, s.Fy_MPa, gammaM1, s.E_MPa, s.G_MPa,
                    kLtb, kw, restraints, settings.TopFlangeRestrainedSaggingNoLtb, input.PsiOverride, null, crit.Mmax_kNm,
                    s.LoadPoint, input.Zg_mm, input.Zj_mm, s.CantileverLoad);

                return spanLtb.Segments.Select(seg => new LtbPiece
                {
                    X0 = seg.X0_m,
                    X1 = seg.X1_m,
                    Lb_m = seg.Lb_m,
                    Skipped = !(seg.MbRd_kNm > Tol),
                    ChiLT = seg.ChiLT,
                    MbRd_kNm = seg.MbRd_kNm,
                    Mcr_kNm = seg.Mcr_kNm,
                    Note = seg.Note
                }).ToList();
            }

            // The single piece covers the whole span but uses LbEff_m as the buckling length,
            // which can differ from the span length.
            LtbPiece piece = new LtbPiece { X0 = s.X0, X1 = s.X1, Lb_m = s.LbEff_m };
            // Skipped only when the setting is on, neither end is hogging and Mmax is not
            // negative; chi is set to 1 for display.
            if (settings.TopFlangeRestrainedSaggingNoLtb && !hoggingEnd && crit.Mmax_kNm >= 0.0)
            {
                piece.Skipped = true;
                piece.ChiLT = 1.0;
                piece.Note = "LTB skipped (sagging; top flange restrained).";
                return new List<LtbPiece> { piece };
            }

            // Default C-factors come from the table via psi and kLTB, with C2 = 0.
            double c1 = ComputeC1_TableF11_Public(psi, kLtb);
            double c2 = 0.0;
            double c3 = ComputeC3_TableF11_Public(psi, kLtb);
            string cNote = "C-factors: Table F.1.1.";
            bool hasOverride = input != null && (input.C1Override.HasValue || input.C2Override.HasValue || input.C3Override.HasValue);
            if (hasOverride)
            {
                c1 = input.C1Override ?? c1;
                c2 = input.C2Override ?? c2;
                c3 = input.C3Override ?? c3;
                cNote = "C-factors: user values.";
            }
            else if (cantilever)
            {
                Inputs annex = LtbInputBuilder.ForMajorBendingYy(s.Profile, piece.Lb_m, s.Fy_MPa, cls, gammaM1, s.E_MPa, s.G_MPa,
                    kLtb, kw, psi, s.Curve, null, true, null, null, null, s.LoadPoint, input?.Zg_mm, input?.Zj_mm);
                annex.CantileverLoad = s.CantileverLoad;
                double a1, a2;
                string annexNote;
                if (TryComputeCantileverC1C2_AnnexI(annex, out a1, out a2, out annexNote))
                {
                    c1 = a1;
                    c2 = a2;
                    c3 = 0.0;
                    cNote = annexNote ?? "C-factors: cantilever Annex I.";
                }
            }

            // The buckling check uses |Mmax| of the combination as design moment together with the
            // chosen C-factors.
            Result ltb = LateralTorsionalBuckling.Compute(LtbInputBuilder.ForMajorBendingYy(
                s.Profile, piece.Lb_m, s.Fy_MPa, cls, gammaM1, s.E_MPa, s.G_MPa, kLtb, kw, psi, s.Curve,
                Math.Abs(crit.Mmax_kNm), cantilever, c1, c2, c3, s.LoadPoint, input?.Zg_mm, input?.Zj_mm));

            piece.ChiLT = ltb.ChiLT;
            // Converts N·mm to kN·m (divide by 1e6); NaN becomes 0, which marks the piece as
            // skipped below.
            piece.MbRd_kNm = double.IsNaN(ltb.MbRd_Nmm) ? 0.0 : ltb.MbRd_Nmm / 1e6;
            piece.Mcr_kNm = double.IsNaN(ltb.Mcr_Nmm) ? 0.0 : ltb.Mcr_Nmm / 1e6;
            piece.Skipped = !(piece.MbRd_kNm > Tol);
            piece.C1 = c1;
            piece.C2 = c2;
            piece.C3 = c3;
            piece.MuCr = ltb.MuCr;
            piece.KappaWt = ltb.KappaWt;
            piece.ZetaG = ltb.ZetaG;
            piece.ZetaJ = ltb.ZetaJ;
            // Only the first note of the buckling result is added to the C-factor note.
            piece.Note = cNote + (ltb.Notes.Count > 0 ? " " + ltb.Notes[0] : string.Empty);
            return new List<LtbPiece> { piece };
        }

        /// <summary>
        /// Negative MEd counts as hogging and picks the M− class; a Class 4 section marks the row
        /// as unusable, which makes the report show NOT OK.
        /// </summary>
        private AdvancedDesignRow BuildRow(
            SpanSetup s,
            BeamResult r,
            string combName,
            string governingLabel,
            int? stationNo,
            double xGlobal,
            double mEd,
            double vEd,
            List<LtbPiece> pieces,
            double gammaM0,
            AdvancedDesignSettings settings)
        {
            bool hogging = mEd < 0.0;
            string classSource;
            SectionClass cls = ResolveClass(s, hogging, out classSource);

            AdvancedDesignRow row = new AdvancedDesignRow
            {
                SpanIndex = s.Index,
                Governing = governingLabel,
                CombinationName = combName,
                StationNo = stationNo,
                XLocal_m = xGlobal - s.X0,
                XGlobal_m = xGlobal,
                MEd_kNm = mEd,
                VEd_kN = vEd,
                MomentSideText = hogging ? "M−" : "M+",
                SectionClass = cls.ToString(),
                SectionClassSource = classSource,
                HasUsableSectionClass = cls != SectionClass.Class4
            };

            double mOther, vOther;
            // Filled only when x sits at a node where the element to the right gives different
            // forces, e.g. under a point load.
            if (TrySampleOtherSide(r, xGlobal, s.X0, s.X1, mEd, vEd, out mOther, out vOther))
            {
                row.M_other_kNm = mOther;
                row.V_other_kN = vOther;
            }

            // Without a profile or yield strength every utilisation is infinite, so the row can
            // become governing and is reported NOT OK.
            if (s.Profile == null || !(s.Fy_MPa > Tol))
            {
                row.EtaM = double.PositiveInfinity;
                row.EtaV = double.PositiveInfinity;
                row.EtaMax = double.PositiveInfinity;
                row.HasUsableSectionClass = false;
                row.Note = s.Profile == null ? "No profile for this span." : "No yield strength for this span.";
                return row;
            }

            double mRd0, vRd, rho;
            string note;
            // Bending resistance is reduced for the shear vEd; utilisation is |M| / MRd, so 120
            // kN·m against 200 kN·m gives 0.6, and a resistance at or below 1e-12 gives infinity.
            double mRd = BendingResistance_WithShearReduction_MRd_kNm(s.Profile, s.Fy_MPa, gammaM0, cls, vEd, out mRd0, out vRd, out rho, out note);
            row.EtaM = mRd > 1e-12 ? Math.Abs(mEd) / mRd : double.PositiveInfinity;
            row.EtaV = vRd > 1e-12 ? Math.Abs(vEd) / vRd : double.PositiveInfinity;
            row.Note = note;

            double max = Math.Max(row.EtaM, row.EtaV);
            // The first piece containing x within 1e-6 m is taken, so at a restraint shared by two
            // segments the left segment applies.
            LtbPiece piece = pieces?.FirstOrDefault(p => xGlobal >= p.X0 - 1e-6 && xGlobal <= p.X1 + 1e-6);
            bool sagging = !hogging;
            if (piece != null)
            {
                row.Lb_m = piece.Lb_m;
                // The sagging-restrained setting is checked again per row, so sagging rows get no
                // LTB utilisation even in segment mode where the piece itself was computed.
                if (!piece.Skipped && !(settings.TopFlangeRestrainedSaggingNoLtb && sagging))
                {
                    row.ChiLT = piece.ChiLT;
                    row.MbRd_kNm = piece.MbRd_kNm;
                    row.Mcr_kNm = piece.Mcr_kNm > Tol ? piece.Mcr_kNm : (double?)null;
                    // MbRd is positive here because the piece is not skipped; 150 kN·m against
                    // MbRd 180 kN·m gives 0.833.
                    row.EtaLT = Math.Abs(mEd) / piece.MbRd_kNm;
                    max = Math.Max(max, row.EtaLT.Value);
                }
                else
                {
                    row.Note = Join(row.Note, settings.TopFlangeRestrainedSaggingNoLtb && sagging
                        ? "LTB not checked (sagging, top flange restrained)."
                        : piece.Note);
                }
            }
            else if (!s.RequiresLtb)
            {
                row.Note = Join(row.Note, "LTB not applicable (closed section).");
            }

            row.EtaMax = max;
            return row;
        }

        /// <summary>
        /// Stations run from 0 at the given step and always include the span end: a 2.2 m span with
        /// 0.5 m step gives 0, 0.5, 1.0, 1.5, 2.0, 2.2 m. A non-positive step means 0.5 m.
        /// </summary>
        private List<AdvancedDesignRow> BuildStationRows(
            SpanSetup s,
            BeamResult r,
            string combName,
            AdvancedDesignPipeline.CritPairs crit,
            List<LtbPiece> pieces,
            double gammaM0,
            AdvancedDesignSettings settings)
        {
            double length = s.X1 - s.X0;
            double step = settings.StationStep_m > 1e-6 ? settings.StationStep_m : 0.5;
            List<double> xs = new List<double>();
            // The loop stops 1e-6 short of the end so the end is not added twice.
            for (double x = 0.0; x < length - 1e-6; x += step)
                xs.Add(x);
            xs.Add(length);

            if (settings.IncludeSolverNodesAsStations)
                xs.AddRange(r.NodeX.Where(n => n > s.X0 + 1e-6 && n < s.X1 - 1e-6).Select(n => n - s.X0));

            if (settings.IncludeCriticalStations)
            {
                xs.Add(crit.X_at_Mmax - s.X0);
                xs.Add(crit.X_at_Vmax - s.X0);
            }

            // Stations outside the span are dropped and the rest are sorted; below, stations
            // within 1e-6 m of the last kept one are skipped.
            xs = xs.Where(x => x >= -1e-6 && x <= length + 1e-6).OrderBy(x => x).ToList();
            List<AdvancedDesignRow> rows = new List<AdvancedDesignRow>();
            double last = double.NegativeInfinity;
            foreach (double xl in xs)
            {
                if (xl - last <= 1e-6)
                    continue;

                last = xl;
                double m, v;
                // Samples the element to the left of a node; points that cannot be sampled are
                // dropped and take no station number.
                if (!TrySample(r, s.X0 + xl, s.X0, s.X1, false, out m, out v))
                    continue;

                // Station numbers are counted over kept rows, so they stay consecutive from 1.
                rows.Add(BuildRow(s, r, combName, "Station", rows.Count + 1, s.X0 + xl, m, v, pieces, gammaM0, settings));
            }

            return rows;
        }

        // Forces at x from the element ends (sign as AdvancedDesignPipeline: M = -M1 / +M2, V = +V1 / -V2),
        // linear within the element. Of the elements meeting at a node inside the span, the left one is
        // taken; otherSide takes the right one.
        private static bool TrySample(BeamResult r, double x, double x0, double x1, bool otherSide, out double m, out double v)
        {
            m = 0.0;
            v = 0.0;
            if (r == null || r.Elements == null || r.NodeX == null)
                return false;

            List<int> hits = new List<int>();
            // Element e runs from NodeX[e] to NodeX[e+1]; it belongs to the span only if its
            // midpoint lies strictly inside (x0, x1), which excludes neighbouring spans' elements
            // touching a support.
            for (int e = 0; e < r.Elements.Length && e + 1 < r.NodeX.Length; e++)
            {
                double a = r.NodeX[e];
                double b = r.NodeX[e + 1];
                double mid = 0.5 * (a + b);
                if (x >= a - 1e-9 && x <= b + 1e-9 && mid > x0 && mid < x1)
                    hits.Add(e);
            }

            // The right-hand side exists only at a node shared by two elements of the span.
            if (hits.Count == 0 || (otherSide && hits.Count < 2))
                return false;

            int el = otherSide ? hits[hits.Count - 1] : hits[0];
            ElementForces f = r.Elements[el];
            double xa = r.NodeX[el];
            double xb = r.NodeX[el + 1];
            // t is clamped to [0, 1] and is 0 for a zero-length element: for an element from 2 m
            // to 4 m and x = 3 m, t = 0.5, giving the mean of −M1 and M2.
            double t = xb - xa > 1e-12 ? Math.Max(0.0, Math.Min(1.0, (x - xa) / (xb - xa))) : 0.0;
            m = (1.0 - t) * -f.M1 + t * f.M2;
            v = (1.0 - t) * f.V1 + t * -f.V2;
            return true;
        }

        /// <summary>
        /// True only when the right-hand element gives M or V differing by more than 1e-6 from the
        /// left values, i.e. a force jump at the node.
        /// </summary>
        private static bool TrySampleOtherSide(BeamResult r, double x, double x0, double x1, double m, double v, out double mOther, out double vOther)
        {
            if (!TrySample(r, x, x0, x1, true, out mOther, out vOther))
                return false;

            return Math.Abs(mOther - m) > 1e-6 || Math.Abs(vOther - v) > 1e-6;
        }

        private static AdvancedDesignSectionPropsRow BuildSectionProps(SpanSetup s, AdvancedDesignContext context, double gammaM0, double gammaM1)
        {
            SteelProfile p = s.Profile;
            AdvancedDesignSpanInput input = s.Input;
            string src;
            // Both classes are resolved independently of any load; the source texts are not used
            // here.
            SectionClass plus = ResolveClass(s, false, out src);
            SectionClass minus = ResolveClass(s, true, out src);

            AdvancedDesignSectionPropsRow row = new AdvancedDesignSectionPropsRow
            {
                SpanIndex = s.Index,
                ProfileName = s.ProfileName,
                Material = input != null && !string.IsNullOrWhiteSpace(input.MaterialName) ? input.MaterialName : (context.MaterialName ?? "N/A"),
                MaterialSource = input?.MaterialSource,
                Fy_MPa = s.Fy_MPa > Tol ? s.Fy_MPa : (double?)null,
                E_MPa = s.E_MPa,
                G_MPa = s.G_MPa,
                GammaM0 = gammaM0,
                GammaM1 = gammaM1,
                GammaM2 = context.GammaM2 > Tol ? context.GammaM2 : (double?)null,
                ClassMPlus = plus.ToString(),
                ClassMMinus = minus.ToString(),
                Class = input != null ? input.SectionClass.ToString() : plus.ToString(),
                Curve = s.Curve.ToString(),
                RequiresLTB = s.RequiresLtb
            };

            if (p == null)
                return row;

            // Profile values are scaled to mm units: the 10^2 mm² areas times 100, Wz in m³ times
            // 1e9, and the 10^3 mm³ plastic modulus times 1000.
            row.A_mm2 = p.Ax10_2_mm2 * 100.0;
            row.Avy_mm2 = p.Ay10_2_mm2 * 100.0;
            row.Avz_mm2 = p.Az10_2_mm2 * 100.0;
            row.Iy_mm4 = p.Iy_mm4;
            row.Iz_mm4 = p.Iz_mm4;
            row.It_mm4 = p.It_mm4;
            row.Iw_mm6 = p.Iw_mm6;
            row.Wy_mm3 = p.Wy_mm3;
            row.Wz_mm3 = p.Wz_m3 * 1e9;
            row.Wyp_mm3 = p.Wyp_mm3;
            row.Wzp_mm3 = p.Wzp10_3_mm3 * 1000.0;
            row.ShapeFamily = LtbInputBuilder.GuessShapeFamily(p).ToString();

            if (s.Fy_MPa > Tol)
            {
                string info;
                // Class 4 gets no bending resistance; the span value is the smaller of both sides,
                // or the one that exists, or null when neither does.
                if (plus != SectionClass.Class4) row.MRd_MPlus_kNm = BendingResistance_MRd_kNm(p, s.Fy_MPa, gammaM0, plus, out info);
                if (minus != SectionClass.Class4) row.MRd_MMinus_kNm = BendingResistance_MRd_kNm(p, s.Fy_MPa, gammaM0, minus, out info);
                row.MRd_kNm = row.MRd_MPlus_kNm.HasValue && row.MRd_MMinus_kNm.HasValue
                    ? Math.Min(row.MRd_MPlus_kNm.Value, row.MRd_MMinus_kNm.Value)
                    : row.MRd_MPlus_kNm ?? row.MRd_MMinus_kNm;
                string avSource;
                row.VRd_kN = ShearResistance_VRd_kN(p, s.Fy_MPa, gammaM0, out avSource);
                row.AvSource = avSource;
            }

            return row;
        }

        /// <summary>
        /// OK requires a usable class and EtaMax up to 1 + 1e-9; infinite or NaN utilisation gives
        /// NOT OK. Zero moment is reported as sagging.
        /// </summary>
        private static AdvancedDesignReportRow ToReportRow(AdvancedDesignRow row)
        {
            bool ok = row.HasUsableSectionClass && row.EtaMax <= 1.0 + 1e-9;
            return new AdvancedDesignReportRow
            {
                SpanIndex = row.SpanIndex,
                Governing = row.Governing,
                CombinationName = row.CombinationName,
                StationNo = row.StationNo,
                XLocal_m = row.XLocal_m,
                XGlobal_m = row.XGlobal_m,
                MEd_kNm = row.MEd_kNm,
                VEd_kN = row.VEd_kN,
                EtaM = row.EtaM,
                EtaV = row.EtaV,
                EtaMax = row.EtaMax,
                Lb_m = row.Lb_m,
                ChiLT = row.ChiLT,
                EtaLT = row.EtaLT,
                MbRd_kNm = row.MbRd_kNm,
                Mcr_kNm = row.Mcr_kNm,
                MomentSide = row.MEd_kNm < 0.0 ? MomentSide.Hogging : MomentSide.Sagging,
                MomentSideText = row.MomentSideText,
                SectionClass = row.SectionClass,
                SectionClassSource = row.SectionClassSource,
                HasUsableSectionClass = row.HasUsableSectionClass,
                CheckText = ok ? "OK" : "NOT OK",
                Note = row.Note
            };
        }

        /// <summary>
        /// Summarises the span's governing combination; without any combination the moments stay
        /// null and the cantilever flag comes from the input. Zg and Zj are 0 without a profile.
        /// </summary>
        private static AdvancedDesignSpanComputedState BuildState(SpanSetup s)
        {
            double zg = 0.0, zj = 0.0;
            if (s.Profile != null)
                LtbInputBuilder.ResolveZgZj_mm(s.Profile, s.LoadPoint, s.Input?.Zg_mm, s.Input?.Zj_mm, out zg, out zj);

            bool found = s.BestAbsM >= 0.0;
            LtbPiece p = s.BestPiece;
            return new AdvancedDesignSpanComputedState
            {
                SpanIndex = s.Index,
                LbEff_m = s.LbEff_m,
                HasHoggingEnd = s.HasHoggingEnd,
                IsCantilever = found ? s.IsCantilever : (s.Input != null && s.Input.IsCantilever),
                PsiLT = s.Psi,
                MmaxSigned_kNm = found ? s.Quarter.Mmax_kNm : (double?)null,
                M025_kNm = found ? s.Quarter.M025_kNm : (double?)null,
                M05_kNm = found ? s.Quarter.M05_kNm : (double?)null,
                M075_kNm = found ? s.Quarter.M075_kNm : (double?)null,
                Segs = s.Segs,
                CustomZg_mm = zg,
                CustomZj_mm = zj,
                C1Used = p?.C1,
                C2Used = p?.C2,
                C3Used = p?.C3,
                McrUsed_kNm = p != null && p.Mcr_kNm > Tol ? p.Mcr_kNm : (double?)null,
                MuCrUsed = p?.MuCr,
                KappaWtUsed = p?.KappaWt,
                ZetaGUsed = p?.ZetaG,
                ZetaJUsed = p?.ZetaJ
            };
        }

        /// <summary>
        /// A span without input gets a fresh input holding only its index and length, so the
        /// snapshot still has material, class and restraint fields to read. The state is rebuilt
        /// here from the same SpanSetup, so it matches the one in SpanComputedStates.
        /// </summary>
        private static AdvancedDesignSpanLtbInputSnapshot BuildSnapshot(SpanSetup s)
        {
            AdvancedDesignSpanInput i = s.Input ?? new AdvancedDesignSpanInput { SpanIndex = s.Index, Lspan_m = s.X1 - s.X0 };
            AdvancedDesignSpanComputedState st = BuildState(s);
            return new AdvancedDesignSpanLtbInputSnapshot
            {
                SpanIndex = s.Index,
                Profilnr = s.Profile != null ? s.Profile.Profilnr : i.Profilnr,
                ProfileName = s.Profile != null ? s.Profile.Profile : i.ProfileName,
                MaterialName = i.MaterialName,
                MaterialSource = i.MaterialSource,
                Fy_MPa = s.Fy_MPa > Tol ? s.Fy_MPa : (double?)null,
                SectionClass = i.SectionClass,
                HasSectionClassMPlus = i.HasSectionClassMPlus,
                SectionClassMPlus = i.SectionClassMPlus,
                SectionClassMPlusSource = i.SectionClassMPlusSource,
                HasSectionClassMMinus = i.HasSectionClassMMinus,
                SectionClassMMinus = i.SectionClassMMinus,
                SectionClassMMinusSource = i.SectionClassMMinusSource,
                BucklingCurve = s.Curve,
                Lspan_m = s.X1 - s.X0,
                Lb_m = i.Lb_m,
                LbManuallyOverridden = i.LbManuallyOverridden,
                LbEff_m = s.LbEff_m,
                UseSegments = i.UseSegments,
                Segs = s.Segs,
                RestraintsRelText = i.RestraintsRelText,
                IsCantilever = st.IsCantilever,
                CantileverManuallyOverridden = i.CantileverManuallyOverridden,
                CantileverLoad = s.CantileverLoad.ToString(),
                EditMaterialEG = i.EditMaterialEG,
                E_MPa = s.E_MPa,
                G_MPa = s.G_MPa,
                kLTB = i.kLTB > Tol ? i.kLTB : 1.0,
                kw = i.kw > Tol ? i.kw : 1.0,
                PsiLT = st.PsiLT,
                PsiOverride = i.PsiOverride,
                C1Used = st.C1Used,
                C2Used = st.C2Used,
                C3Used = st.C3Used,
                C1Override = i.C1Override,
                C2Override = i.C2Override,
                C3Override = i.C3Override,
                LoadPoint = s.LoadPoint,
                Zg_mm = i.Zg_mm,
                Zj_mm = i.Zj_mm,
                MmaxSigned_kNm = st.MmaxSigned_kNm,
                M025_kNm = st.M025_kNm,
                M05_kNm = st.M05_kNm,
                M075_kNm = st.M075_kNm
            };
        }

        /// <summary>
        /// Invariant culture keeps decimal points fixed, e.g. "2 combination(s) designed, 14
        /// row(s). Governing: span 1, ULS1, Mmax, ηmax=0.873."
        /// </summary>
        private static string BuildStatus(int solved, int unsolved, int rows, AdvancedDesignRow governing)
        {
            string text = string.Format(CultureInfo.InvariantCulture, "{0} combination(s) designed, {1} row(s).", solved, rows);
            if (unsolved > 0)
                text += string.Format(CultureInfo.InvariantCulture, " {0} combination(s) could not be solved.", unsolved);

            if (governing != null)
            {
                text += string.Format(CultureInfo.InvariantCulture, " Governing: span {0}, {1}, {2}, ηmax={3:0.###}.",
                    governing.SpanIndex, governing.CombinationName, governing.Governing, governing.EtaMax);
            }

            return text;
        }
    }
}
