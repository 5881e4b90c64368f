/*
 * Turns each load combination into per-combination response curves and folds them into min/max
 * envelopes for display. For every combination a case-multiplier map is built and the beam is
 * solved. Shear is then sampled at jump and critical abscissas by summing all forces left of each
 * cut, and moment is averaged from element end moments per node. BuildEnvelopeFromCurves and
 * BuildReactionEnvelopeFromCombinations reduce those results to pointwise extremes tagged with the
 * governing combination name. The info-panel and text helpers read _envCache and only act while
 * _showEnvelope is set, so that cache has to be filled before they report anything.
 */
using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.FrameEngine;
using FemBeam.TemporaryStructures;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZennoDor.SectionLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xml.Linq;
using Application = System.Windows.Application;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider, System.ComponentModel.INotifyPropertyChanged
    {
        // ----------------------------------------------------------------------
        // Joint shear per combination (curve-based approach)
        // ----------------------------------------------------------------------
        void TryGetNodeShearsPerCombination(IEnumerable<LoadCombination> combs, out List<CombinationCurve> curves)
        {
            // The list is created before any early return, so callers always get a non-null,
            // possibly empty list.
            curves = new List<CombinationCurve>();

            // Abscissas are rounded to 6 decimals so that one position reached by different sums,
            // such as node x or element start plus local offset, lands on one key in the sorted
            // sets below.
            double Round6(double value) => Math.Round(value, 6);

            // Evaluate shear at section x = xCut.
            // If includeAtX == false  -> evaluate on side "left of x==xCut"
            // If includeAtX == true   -> evaluate on side "right of x==xCut" (i.e., include contributions exactly at x==xCut)
            double EvalShear(BeamResult res, double xCut, bool includeAtX)
            {
                // Shear at a cut is the sum of vertical forces left of xCut: reactions add, point
                // loads enter as -P and distributed loads are subtracted. A 1e-9 tolerance decides
                // whether a point exactly at the cut counts, and it only counts when includeAtX is
                // true, which gives the right-hand value of a jump. Example: a reaction of 30 at
                // x=4 with the cut at 4 is left out for includeAtX false and added for true.
                double V = 0.0;

                double[] Xn = res.NodeX;
                // Ne is the element count, with element el spanning NodeX[el] to NodeX[el+1];
                // loads whose ElementIndex falls outside 0..Ne-1 are ignored below.
                int Ne = Xn.Length - 1;

                // Reactions: use CURRENT per-node supports
                if (res.NodeSupports != null && res.NodeSupports.Length == Xn.Length && res.Reactions != null)
                {
                    // Per-node supports are used only when the array matches the node count and
                    // reactions exist; otherwise the two-support fields below are used instead.
                    for (int n = 0; n < Xn.Length; n++)
                    {
                        if (res.NodeSupports[n] == SupportType.None) continue;

                        bool include =
                            (Xn[n] < xCut - 1e-9) ||
                            (includeAtX && Math.Abs(Xn[n] - xCut) <= 1e-9);

                        if (!include) continue;

                        // Reactions hold two entries per node; the even index n*2 is read here as
                        // the vertical component, and the odd index is read elsewhere in this file
                        // as the moment component.
                        int iy = n * 2; // global Y for this node
                        if (iy >= 0 && iy < res.Reactions.Length)
                            V += res.Reactions[iy];
                    }
                }
                else
                {
                    // Fallback: old behavior for 2-support-only results
                    if (res.Reactions != null)
                    {
                        // Only Support1Node and Support2Node are checked, each with a range test,
                        // so no other node contributes a reaction on this path.
                        int sN1 = res.Support1Node;
                        int sN2 = res.Support2Node;

                        if (sN1 >= 0 && sN1 < Xn.Length)
                        {
                            bool include =
                                (Xn[sN1] < xCut - 1e-9) ||
                                (includeAtX && Math.Abs(Xn[sN1] - xCut) <= 1e-9);

                            if (include)
                            {
                                int iy = sN1 * 2;
                                if (iy >= 0 && iy < res.Reactions.Length) V += res.Reactions[iy];
                            }
                        }

                        if (sN2 >= 0 && sN2 < Xn.Length)
                        {
                            bool include =
                                (Xn[sN2] < xCut - 1e-9) ||
                                (includeAtX && Math.Abs(Xn[sN2] - xCut) <= 1e-9);

                            if (include)
                            {
                                int iy = sN2 * 2;
                                if (iy >= 0 && iy < res.Reactions.Length) V += res.Reactions[iy];
                            }
                        }
                    }
                }

                // UDL contribution from frame elements
                if (res.Elements != null)
                {
                    // Each element's uniform load q acts from its start up to the cut or its end,
                    // whichever comes first; elements starting at or past the cut are skipped.
                    // Example: q=10 on an element from 0 to 2 with the cut at 1.5 subtracts 15;
                    // with the cut at 5 it subtracts the full 20.
                    for (int el = 0; el < Ne; el++)
                    {
                        double q = res.Elements[el].q;
                        if (Math.Abs(q) < 1e-12) continue;

                        double xs = Xn[el];
                        double xe = Xn[el + 1];

                        double eff = Math.Min(xCut, xe);
                        if (eff <= xs + 1e-9) continue;

                        double len = eff - xs;
                        V -= q * len;
                    }
                }

                // Distributed loads (DistLoads) contribution
                if (res.DistLoads != null)
                {
                    for (int i = 0; i < res.DistLoads.Count; i++)
                    {
                        var d = res.DistLoads[i];

                        int el = d.ElementIndex;
                        if (el < 0 || el >= Ne) continue;

                        double xs = Xn[el];
                        // XStart and XEnd are offsets from the element start, so a and b are
                        // absolute positions; b is not clipped to the element's end.
                        double a = xs + d.XStart;
                        double b = xs + d.XEnd;

                        if (b <= a + 1e-9) continue;
                        // A load whose start is at or right of the cut contributes nothing; the
                        // zero-length checks that follow keep the division by seg away from zero.
                        if (xCut <= a + 1e-9) continue;

                        double xend = Math.Min(xCut, b);
                        double len = xend - a;
                        if (len <= 1e-9) continue;

                        double seg = b - a;
                        if (seg <= 1e-9) continue;

                        double qa = d.qStart;
                        double qb = d.qEnd;
                        double s = qb - qa;

                        // This is the integral from a to xend of a load rising linearly from
                        // qStart at a to qEnd at b. Example: qStart=0, qEnd=6 over a 3 m segment
                        // with the cut 1.5 m past a gives 0*1.5 + (6/6)*1.5² = 2.25.
                        double contrib = qa * len + (s / (2.0 * seg)) * len * len;
                        V -= contrib;
                    }
                }

                // Point loads contribution
                if (res.PointLoads != null)
                {
                    for (int i = 0; i < res.PointLoads.Count; i++)
                    {
                        var pl = res.PointLoads[i];
                        int el = pl.ElementIndex;
                        if (el < 0 || el >= Ne) continue;

                        double xx = Xn[el] + pl.XLocal;

                        bool include =
                            (xx < xCut - 1e-9) ||
                            (includeAtX && Math.Abs(xx - xCut) <= 1e-9);

                        if (!include) continue;

                        // Point loads enter with the opposite sign to reactions, so a positive P
                        // lowers the shear to the right of its position.
                        V += (-pl.P);
                    }
                }

                // Free end load at the end of the FEM model
                double xEnd = Xn[Xn.Length - 1];
                // PEnd sits at the last node and counts only when the cut lies beyond it, or
                // reaches it with includeAtX true.
                bool includeEnd =
                    (xEnd < xCut - 1e-9) ||
                    (includeAtX && Math.Abs(xEnd - xCut) <= 1e-9);

                if (includeEnd)
                    V += (-res.PEnd);

                return V;
            }

            // The span list is only checked for presence; its lengths are not used, since the
            // abscissas come from the solved result.
            var spans = GetSpanLengths();
            if (spans == null || spans.Count == 0) return;
            if (combs == null) return;

            foreach (var c in combs)
            {
                // Combinations that give no multiplier map, fail to solve or yield fewer than two
                // nodes are skipped without a curve, so the output can hold fewer curves than
                // combinations.
                var caseMult = BuildCaseMultFromCombination(c);
                if (caseMult == null) continue;

                if (!SolveWithCaseMultipliers(caseMult, out var resC)) continue;
                if (resC == null || resC.NodeX == null || resC.NodeX.Length < 2) continue;

                double L = resC.NodeX[resC.NodeX.Length - 1];
                // L is the last node's x; a non-positive value skips the combination.
                if (L <= 0) continue;

                // Abscissas where the shear jumps
                var supports = new SortedSet<double>();

                // supports: from CURRENT nodes if available
                if (resC.NodeSupports != null && resC.NodeSupports.Length == resC.NodeX.Length)
                {
                    // The set named supports collects every abscissa where shear jumps: supported
                    // nodes, point load positions and the free end L. Membership later decides
                    // whether a point is sampled twice.
                    for (int n = 0; n < resC.NodeX.Length; n++)
                        if (resC.NodeSupports[n] != SupportType.None)
                            supports.Add(Round6(resC.NodeX[n]));
                }
                else
                {
                    supports.Add(Round6(resC.NodeX[resC.Support1Node]));
                    supports.Add(Round6(resC.NodeX[resC.Support2Node]));
                }

                // + all point load abscissas
                if (resC.PointLoads != null)
                {
                    // Point load positions use the same rule as EvalShear, node x plus XLocal, and
                    // are rounded the same way so set lookups match.
                    int Ne = resC.NodeX.Length - 1;
                    for (int i = 0; i < resC.PointLoads.Count; i++)
                    {
                        var pl = resC.PointLoads[i];
                        if (pl.ElementIndex < 0 || pl.ElementIndex >= Ne) continue;
                        double xAbs = resC.NodeX[pl.ElementIndex] + pl.XLocal;
                        supports.Add(Round6(xAbs));
                    }
                }

                // + free end
                supports.Add(Round6(L));

                // Critical abscissas = model nodes (+ ends) + dist-load overlap (ends)
                var critical = new SortedSet<double>();
                // critical holds every abscissa that gets sampled: both ends, every node and each
                // distributed load's start and end, where the shear slope can change.
                critical.Add(Round6(0.0));
                critical.Add(Round6(L));

                // 1) Add ALL model nodes
                for (int n = 0; n < resC.NodeX.Length; n++)
                    critical.Add(Round6(resC.NodeX[n]));

                // 2) Add dist load overlap ends
                if (resC.DistLoads != null)
                {
                    int Ne = resC.NodeX.Length - 1;
                    for (int i = 0; i < resC.DistLoads.Count; i++)
                    {
                        var d = resC.DistLoads[i];
                        int el = d.ElementIndex;
                        if (el < 0 || el >= Ne) continue;

                        double xs = resC.NodeX[el];
                        double a = xs + d.XStart;
                        double b = xs + d.XEnd;

                        critical.Add(Round6(a));
                        critical.Add(Round6(b));
                    }
                }

                // Convert to a piecewise sequence where:
                // - jump points appear TWICE (left and right values)
                // - all other critical points appear ONCE, preceded by a midpoint
                var seq = new List<double>();
                // prev tracks the previous critical point so a midpoint can be sampled inside each
                // interval. Example: critical {0, 2, 4} with jumps at {0, 4} gives 0, 0, 1, 2, 4,
                // 4; jump points are doubled, the non-jump point 2 is preceded by midpoint 1, and
                // jump points get no midpoint before them.
                double prev = double.NaN;

                foreach (var cp in critical)
                {
                    if (supports.Contains(cp))
                    {
                        seq.Add(cp);
                        seq.Add(cp);
                    }
                    else
                    {
                        if (!double.IsNaN(prev))
                        {
                            double mid = Round6(0.5 * (prev + cp));
                            // The rounded midpoint is dropped when it collapses onto either
                            // neighbour, which happens when two critical points are on the order
                            // of 1e-6 apart.
                            if (mid > prev && mid < cp) seq.Add(mid);
                        }
                        seq.Add(cp);
                    }

                    prev = cp;
                }

                // With fewer than two samples no curve can be formed, so the combination is
                // skipped.
                if (seq.Count < 2) continue;

                double[] x = new double[seq.Count];
                double[] v = new double[seq.Count];

                // Evaluate: duplicates mean (left, right)
                for (int i = 0; i < seq.Count; i++)
                {
                    double xCut = seq[i];

                    bool isSupport = supports.Contains(xCut);
                    // A jump point is written as an adjacent equal pair: the first copy gets the
                    // left-hand value with loads at the cut excluded, the second the right-hand
                    // value, and i is advanced so the partner is not evaluated again.
                    bool isDuplicatePartner = (i + 1 < seq.Count) && Math.Abs(seq[i + 1] - xCut) < 1e-12;

                    if (isSupport)
                    {
                        if (isDuplicatePartner)
                        {
                            x[i] = xCut; v[i] = EvalShear(resC, xCut, includeAtX: false);
                            x[i + 1] = xCut; v[i + 1] = EvalShear(resC, xCut, includeAtX: true);
                            i++; // skip partner
                        }
                        else
                        {
                            // fallback: single point
                            x[i] = xCut;
                            // A jump point without its partner falls back to the right-hand value
                            // only.
                            v[i] = EvalShear(resC, xCut, includeAtX: true);
                        }
                    }
                    else
                    {
                        x[i] = xCut;
                        // Non-jump points are evaluated with loads at the cut included, the same
                        // side used for the second copy of a jump.
                        v[i] = EvalShear(resC, xCut, includeAtX: true);
                    }
                }

                // Each curve pairs the sampled abscissas with the shear values under the
                // combination's name.
                curves.Add(new CombinationCurve(c.Name, x, v));
            }
        }

        /// <summary>
        /// Builds the moment envelope M_env(x) from stored curves.
        /// Uses the X abscissas from the first curve as the global sampling basis.
        /// </summary>
        bool BuildEnvelopeFromCurves(
    System.Collections.Generic.List<CombinationCurve> curves,
    out double[] X,
    out double[] Ymin,
    out double[] Ymax,
    out string[] minComb,
    out string[] maxComb)
        {
            // All outputs start null so a false return leaves nothing half-built.
            X = null; Ymin = null; Ymax = null; minComb = null; maxComb = null;
            if (curves == null || curves.Count == 0) return false;

            // Use X from first curve as the global sampling basis
            var X0 = curves[0].X;
            // Values are compared by index j, not by x, so every curve must have at least as many
            // M entries as the first curve has abscissas and should be sampled at the same
            // positions.
            int n = X0.Length;

            double[] vmin = new double[n];
            double[] vmax = new double[n];
            string[] vminC = new string[n];
            string[] vmaxC = new string[n];

            for (int j = 0; j < n; j++)
            {
                // Strict comparisons mean the first curve in list order that reaches an extreme is
                // the one named; the infinity checks turn a position where no value beat the
                // sentinels, such as all NaN values, into 0 with an empty name.
                double mn = double.PositiveInfinity;
                double mx = double.NegativeInfinity;
                string mnName = null;
                string mxName = null;

                // For each combination curve, get its y value at index j
                foreach (var cur in curves)
                {
                    double yj = cur.M[j];   // moment response
                    if (yj < mn) { mn = yj; mnName = cur.Name; }
                    if (yj > mx) { mx = yj; mxName = cur.Name; }
                }

                vmin[j] = double.IsInfinity(mn) ? 0.0 : mn;
                vmax[j] = double.IsInfinity(mx) ? 0.0 : mx;
                vminC[j] = mnName ?? "";
                vmaxC[j] = mxName ?? "";
            }

            // The first curve's X array is handed out itself, since arrays are reference types, so
            // changes to it show in both places.
            X = X0;
            Ymin = vmin;
            Ymax = vmax;
            minComb = vminC;
            maxComb = vmaxC;
            return true;
        }

        /// <summary>
        /// Draws a simple outlined envelope between Ymin and Ymax (optional utility).
        /// </summary>
        void DrawEnvelopeOnCanvas(Canvas cv, double[] x, double[] yMin, double[] yMax,
                                     string title, string unit)
        {
            // Nothing is drawn for missing arrays or an empty x; yMin and yMax are indexed by x's
            // positions, so they must be at least as long as x.
            if (cv == null || x == null || yMin == null || yMax == null || x.Length == 0) return;

            // Existing children are removed, so each call redraws the canvas from scratch.
            cv.Children.Clear();

            // 1) Use actual canvas size as viewport (grow as needed)
            double vw = Math.Max(cv.ActualWidth, 600);
            // The viewport is at least 600 by 320 pixels even when the canvas has not been laid
            // out yet.
            double vh = Math.Max(cv.ActualHeight, 320);

            // Give the canvas a size if it has none
            if (cv.Width <= 0) cv.Width = vw;
            if (cv.Height <= 0) cv.Height = vh;

            // 2) Fixed margins ensure x=0 and x=L are always visible
            double ml = 80;  // left margin
            double mr = 40;  // right margin
            double mt = 44;  // top margin
            double mb = 64;  // bottom margin

            // The plot area is the viewport minus margins, kept at least one pixel. Example: 600
            // by 320 gives pw = 600-80-40 = 480 and ph = 320-44-64 = 212.
            double pw = Math.Max(1, vw - ml - mr);
            double ph = Math.Max(1, vh - mt - mb);

            // 3) Compute ranges
            double xmin = x.Min(), xmax = x.Max();
            // A single-valued x range is widened to a width of 1 so Xpx never divides by zero.
            if (Math.Abs(xmax - xmin) < 1e-12) xmax = xmin + 1.0;

            double ymin = Math.Min(yMin.Min(), yMax.Min());
            double ymax = Math.Max(yMin.Max(), yMax.Max());

            // Local helpers for mapping to pixels
            double Xpx(double xv) => ml + (xv - xmin) / (xmax - xmin) * pw;
            // Ypx maps ymax to the top of the plot area and ymin to its bottom. Both helpers
            // capture the range variables, so the widening on the next line is seen by every later
            // call.
            double Ypx(double yv) => mt + (ymax - yv) / (ymax - ymin) * ph;

            // A flat y range is widened by one unit each way to keep the divisor in Ypx non-zero.
            if (Math.Abs(ymax - ymin) < 1e-12) { ymin -= 1; ymax += 1; }

            // 4) Axes
            cv.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = vw,
                Height = vh,
                Fill = System.Windows.Media.Brushes.White
            });

            // The white background was added first because children are painted in order, so it
            // stays beneath everything else; this line is the vertical axis at the left margin and
            // the next one is the horizontal axis along the plot bottom.
            cv.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = ml,
                Y1 = mt,
                X2 = ml,
                Y2 = mt + ph,
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 1
            });

            cv.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = ml,
                Y1 = mt + ph,
                X2 = ml + pw,
                Y2 = mt + ph,
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 1
            });

            // Optional zero line if within range
            if (ymin <= 0 && 0 <= ymax)
            {
                // The dashed zero line is drawn only when 0 lies inside the widened y range.
                var zero = new System.Windows.Shapes.Line
                {
                    X1 = ml,
                    X2 = ml + pw,
                    Y1 = Ypx(0),
                    Y2 = Ypx(0),
                    Stroke = System.Windows.Media.Brushes.Gray,
                    StrokeThickness = 1,
                    StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 3 }
                };
                cv.Children.Add(zero);
            }

            // 5) Labels
            var title_ctl = new TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold
            };
            // The title sits above the plot area, aligned with its left edge, while the unit label
            // goes in the left margin just above the plot.
            Canvas.SetLeft(title_ctl, ml);
            Canvas.SetTop(title_ctl, 8);
            cv.Children.Add(title_ctl);

            var unit_ctl = new TextBlock
            {
                Text = $"[{unit}]",
                FontSize = 12
            };
            Canvas.SetLeft(unit_ctl, 8);
            Canvas.SetTop(unit_ctl, mt - 18);
            cv.Children.Add(unit_ctl);

            var xLabel = new TextBlock
            {
                Text = "x [m]",
                FontSize = 12
            };
            Canvas.SetLeft(xLabel, ml + pw - 60);
            Canvas.SetTop(xLabel, mt + ph + 8);
            cv.Children.Add(xLabel);

            // 6) Polylines
            var upper = new System.Windows.Shapes.Polyline
            {
                Stroke = System.Windows.Media.Brushes.DarkRed,
                StrokeThickness = 2.0
            };
            var lower = new System.Windows.Shapes.Polyline
            {
                Stroke = System.Windows.Media.Brushes.SteelBlue,
                StrokeThickness = 2.0
            };

            // Both polylines share the x mapping; the upper one follows yMax and the lower one
            // yMin at each index.
            for (int i = 0; i < x.Length; i++)
            {
                upper.Points.Add(new System.Windows.Point(Xpx(x[i]), Ypx(yMax[i])));
                lower.Points.Add(new System.Windows.Point(Xpx(x[i]), Ypx(yMin[i])));
            }
            cv.Children.Add(upper);
            cv.Children.Add(lower);

            // Legend
            var lbl = new TextBlock
            {
                Text = "Envelope max",
                FontSize = 11,
                Foreground = System.Windows.Media.Brushes.DarkRed
            };
            var lbl2 = new TextBlock
            {
                Text = "Envelope min",
                FontSize = 11,
                Foreground = System.Windows.Media.Brushes.SteelBlue
            };
            // Legend labels sit inside the top-left corner of the plot area, one 20-pixel row
            // apart.
            Canvas.SetLeft(lbl, ml + 10); Canvas.SetTop(lbl, mt + 10);
            Canvas.SetLeft(lbl2, ml + 10); Canvas.SetTop(lbl2, mt + 30);
            cv.Children.Add(lbl);
            cv.Children.Add(lbl2);
        }

        /// <summary>
        /// Collects min/max support reactions over all combinations
        /// for all supported nodes. Returns node indices and arrays aligned to
        /// those indices.
        /// </summary>
        private bool BuildReactionEnvelopeFromCombinations(
            IEnumerable<LoadCombination> combs,
            out int[] nodeIdx,
            out double[] Rmin,
            out double[] Rmax,
            out double[] MRmin,
            out double[] MRmax)
        {
            // All outputs start null so a false return leaves no partial arrays.
            nodeIdx = null;
            Rmin = null;
            Rmax = null;
            MRmin = null;
            MRmax = null;

            if (combs == null) return false;

            // 1) Solve once to see which nodes have supports
            BeamResult baseRes = null;
            // The first combination that solves to a result with nodes fixes which nodes are
            // reported; combinations with no factors are skipped here and in the collection loop
            // below.
            foreach (var c in combs)
            {
                if (c == null || c.Factors == null || c.Factors.Count == 0)
                    continue;

                var caseMult = BuildCaseMultFromCombination(c);
                if (caseMult == null) continue;

                if (!SolveWithCaseMultipliers(caseMult, out var res))
                    continue;
                if (res == null || res.NodeX == null || res.NodeX.Length == 0)
                    continue;

                baseRes = res;
                break;
            }

            if (baseRes == null) return false;

            var supports = baseRes.NodeSupports;
            var idxList = new List<int>();

            // Per-node supports are used when they match the node count; otherwise the two-support
            // fields are taken after a range check.
            if (supports != null && supports.Length == baseRes.NodeX.Length)
            {
                for (int i = 0; i < supports.Length; i++)
                {
                    if (supports[i] != SupportType.None)
                        idxList.Add(i);
                }
            }
            else
            {
                if (baseRes.Support1Node >= 0 && baseRes.Support1Node < baseRes.NodeX.Length)
                    idxList.Add(baseRes.Support1Node);
                if (baseRes.Support2Node >= 0 && baseRes.Support2Node < baseRes.NodeX.Length)
                    idxList.Add(baseRes.Support2Node);
            }

            // Duplicates are removed and indices sorted, so both fallback supports naming one node
            // yield a single entry.
            idxList = idxList.Distinct().OrderBy(i => i).ToList();
            if (idxList.Count == 0) return false;

            // Every output array is aligned to nodeIdx by position k.
            nodeIdx = idxList.ToArray();
            int m = nodeIdx.Length;

            var rmin = new double[m];
            var rmax = new double[m];
            var mrmin = new double[m];
            var mrmax = new double[m];

            for (int k = 0; k < m; k++)
            {
                // Sentinels start at the extreme doubles so the first real reaction replaces them;
                // entries still holding both sentinels after the loop are reset to 0.
                rmin[k] = mrmin[k] = double.MaxValue;
                rmax[k] = mrmax[k] = double.MinValue;
            }

            // 2) Loop over all combinations, collect reactions per support node
            foreach (var ciObj in combs)
            {
                if (ciObj == null || ciObj.Factors == null || ciObj.Factors.Count == 0)
                    continue;

                var caseMult = BuildCaseMultFromCombination(ciObj);
                if (caseMult == null) continue;

                if (!SolveWithCaseMultipliers(caseMult, out var res))
                    continue;
                if (res == null || res.Reactions == null)
                    continue;

                var supp = res.NodeSupports;

                for (int k = 0; k < m; k++)
                {
                    int node = nodeIdx[k];
                    // The even index node*2 gives the first reaction component, the same layout
                    // EvalShear reads.
                    int indS = node * 2;

                    if (indS >= 0 && indS < res.Reactions.Length)
                    {
                        double rx = res.Reactions[indS];
                        if (rx < rmin[k]) rmin[k] = rx;
                        if (rx > rmax[k]) rmax[k] = rx;
                    }

                    // Second reaction component (only for pinned supports)
                    if (supp != null &&
                        supp.Length == res.NodeX.Length &&
                        supp[node] == SupportType.Pinned)
                    {
                        // The second component at node*2+1 is only collected where this
                        // combination's support at the node is Pinned, so a node that is never
                        // Pinned in any solved combination ends with 0 for both MRmin and MRmax.
                        int indRy = node * 2 + 1;
                        if (indRy >= 0 && indRy < res.Reactions.Length)
                        {
                            double ry = res.Reactions[indRy];
                            if (ry < mrmin[k]) mrmin[k] = ry;
                            if (ry > mrmax[k]) mrmax[k] = ry;
                        }
                    }
                }
            }

            for (int k = 0; k < m; k++)
            {
                // Example: a node whose index lies beyond every Reactions array keeps both
                // sentinels and is reported as 0 to 0.
                if (rmin[k] == double.MaxValue && rmax[k] == double.MinValue)
                {
                    rmin[k] = rmax[k] = 0.0;
                }
                if (mrmin[k] == double.MaxValue && mrmax[k] == double.MinValue)
                {
                    mrmin[k] = mrmax[k] = 0.0;
                }
            }

            Rmin = rmin;
            Rmax = rmax;
            MRmin = mrmin;
            MRmax = mrmax;
            return true;
        }

        /// <summary>
        /// Builds a continuous moment curve from element end moments,
        /// averaged per node.
        /// </summary>
        private bool TryBuildSignedNodeMomentCurve(BeamResult res, out double[] x, out double[] m)
        {
            // Outputs start null and stay so on any false return.
            x = null;
            m = null;

            if (res == null || res.Elements == null || res.Elements.Length == 0 ||
                res.NodeX == null || res.NodeX.Length == 0)
            {
                return false;
            }

            // Moments are accumulated per x rounded to 6 decimals, and the sorted keys give the
            // curve's abscissas in increasing order.
            var acc = new SortedDictionary<double, Accum>();

            void AddNode(double xNode, double moment)
            {
                // NaN or infinite positions and moments are dropped so they cannot spoil an
                // average.
                if (double.IsNaN(xNode) || double.IsInfinity(xNode) ||
                    double.IsNaN(moment) || double.IsInfinity(moment))
                    return;

                double key = Math.Round(xNode, 6);

                if (!acc.TryGetValue(key, out var a))
                {
                    a.sum = 0.0;
                    a.n = 0;
                    a.seed = 0.0;
                    a.hasSeed = false;
                }

                a.sum += moment;
                a.n++;
                // The updated accumulator is stored back under its key, which also creates the
                // entry the first time an x is seen.
                acc[key] = a;
            }

            // Each element adds its two end moments at its node positions, so a node shared by two
            // elements gets their mean. Example: previous element M2 = 12 and next element M1 =
            // -10 add 12 and 10, and the node shows 11.
            for (int e = 0; e < res.Elements.Length; e++)
            {
                var ef = res.Elements[e];

                int n1 = ef.Node1;
                int n2 = ef.Node2;

                // Elements with either node index out of range are skipped entirely.
                if (n1 < 0 || n1 >= res.NodeX.Length) continue;
                if (n2 < 0 || n2 >= res.NodeX.Length) continue;

                // Start moment negated, end moment as is
                AddNode(res.NodeX[n1], -ef.M1);
                AddNode(res.NodeX[n2], +ef.M2);
            }

            if (acc.Count == 0)
                return false;

            x = new double[acc.Count];
            m = new double[acc.Count];

            int idx = 0;
            foreach (var kv in acc)
            {
                var a = kv.Value;
                x[idx] = kv.Key;
                // A key is only created by an addition, so n is at least 1 and the zero branch is
                // a guard.
                m[idx] = (a.n > 0) ? (a.sum / a.n) : 0.0;
                idx++;
            }

            // Seed pinned support ends with exact reactions
            int nodeCount = res.NodeX.Length;

            if (res.NodeSupports != null &&
                res.NodeSupports.Length == nodeCount &&
                res.Reactions != null)
            {
                {
                    // m[0] belongs to the smallest x and m[m.Length-1] to the largest, so seeding
                    // from node 0 and the last node assumes those nodes sit at the beam ends. A
                    // pinned first node takes the negated second reaction component and a pinned
                    // last node takes it unchanged, matching the sign flip applied to start
                    // moments.
                    int n = 0;
                    int iMy = n * 2 + 1;
                    if (res.NodeSupports[n] == SupportType.Pinned &&
                        iMy >= 0 && iMy < res.Reactions.Length)
                    {
                        double val = -res.Reactions[iMy];
                        if (!double.IsNaN(val) && !double.IsInfinity(val))
                            m[0] = val;
                    }
                }

                {
                    int n = nodeCount - 1;
                    int iMy = n * 2 + 1;
                    if (res.NodeSupports[n] == SupportType.Pinned &&
                        iMy >= 0 && iMy < res.Reactions.Length)
                    {
                        double val = res.Reactions[iMy];
                        if (!double.IsNaN(val) && !double.IsInfinity(val))
                            m[m.Length - 1] = val;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Computes nodal moments for all ULS combinations.
        /// </summary>
        private bool TryGetNodeMomentsPerCombination(out List<CombinationCurve> curves)
        {
            // The span list is only a presence guard; an empty or missing list returns false
            // before any solve.
            curves = new List<CombinationCurve>();
            var spans = GetSpanLengths();
            if (spans == null || spans.Count == 0)
                return false;

            // Consider only combinations that contain "ULS"
            var ulsCombs = _combinations?
                .Where(c => c != null &&
                            !string.IsNullOrWhiteSpace(c.Name) &&
                            c.Name.IndexOf("ULS", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // Only combinations whose name contains ULS in any letter case are used, so 'uls-2' is
            // taken but 'SLS-1' is not; a null _combinations field makes the list null and returns
            // false.
            if (ulsCombs == null || ulsCombs.Count == 0)
                return false;

            foreach (var comb in ulsCombs)
            {
                var caseMult = BuildCaseMultFromCombination(comb);
                if (caseMult == null) continue;

                // A combination is left out when it has no multiplier map, fails to solve or gives
                // no moment curve; the method returns true if at least one curve was built.
                if (!SolveWithCaseMultipliers(caseMult, out var resC))
                    continue;

                if (!TryBuildSignedNodeMomentCurve(resC, out var x, out var m))
                    continue;

                curves.Add(new CombinationCurve
                {
                    Name = comb.Name,
                    X = x,
                    M = m
                });
            }

            return curves.Count > 0;
        }

        /// <summary>
        /// Same as above, but computes moments for a specified list of combinations.
        /// </summary>
        private bool TryGetNodeMomentsPerCombination(
            IEnumerable<LoadCombination> combs,
            out List<CombinationCurve> curves)
        {
            curves = new List<CombinationCurve>();
            var spans = GetSpanLengths();
            if (spans == null || spans.Count == 0)
                return false;

            if (combs == null)
                return false;

            foreach (var comb in combs)
            {
                // Unlike the parameterless overload, any combination with a non-blank name is
                // taken; null and unnamed ones are skipped because the name labels the curve.
                if (comb == null) continue;
                if (string.IsNullOrWhiteSpace(comb.Name)) continue;

                var caseMult = BuildCaseMultFromCombination(comb);
                if (caseMult == null) continue;

                if (!SolveWithCaseMultipliers(caseMult, out var resC))
                    continue;

                if (!TryBuildSignedNodeMomentCurve(resC, out var x, out var m))
                    continue;

                curves.Add(new CombinationCurve
                {
                    Name = comb.Name,
                    X = x,
                    M = m
                });
            }

            return curves.Count > 0;
        }

        /// <summary>
        /// Finds the (x, y) coordinates of the global maximum or minimum of a curve.
        /// comb is optional (used for naming the corresponding combination).
        /// </summary>
        private static bool FindExtreme(
            double[] x,
            double[] y,
            string[] comb,      // optional; info only, may be null
            bool findMax,
            out double xExt,
            out double yExt,
            out string combExt)
        {
            // Defaults are set first so callers see zeros and an empty name when false is returned
            // for missing or mismatched arrays.
            xExt = 0.0;
            yExt = 0.0;
            combExt = "";

            if (x == null || y == null || x.Length == 0 || y.Length != x.Length)
                return false;

            int idx = 0;
            double best = y[0];

            // Strict comparisons keep the first index on ties, so with y = {3, 5, 5} and findMax
            // the result is index 1.
            for (int i = 1; i < y.Length; i++)
            {
                if (findMax)
                {
                    if (y[i] > best)
                    {
                        best = y[i];
                        idx = i;
                    }
                }
                else
                {
                    if (y[i] < best)
                    {
                        best = y[i];
                        idx = i;
                    }
                }
            }

            xExt = x[idx];
            yExt = y[idx];
            // The combination name is read only when comb lines up with x; otherwise an empty
            // string comes back while the position and value are still valid.
            combExt = (comb != null && comb.Length == x.Length) ? (comb[idx] ?? "") : "";
            return true;
        }

        /// <summary>
        /// Collects the global M/V/w envelope extrema
        /// (position + combination name) as text lines.
        /// </summary>
        private void UpdateEnvelopeExtremeInfoText()
        {
            // Only relevant when envelope is active
            if (!_showEnvelope || _envCache == null)
                return;

            // Each quantity's extremes are looked up only when its x, min and max arrays exist,
            // and the minimum search runs only if the maximum search succeeded.
            var lines = new List<string>();

            // ---- M envelope ----
            if (_envCache.Xm != null && _envCache.Mmin != null && _envCache.Mmax != null &&
                FindExtreme(_envCache.Xm, _envCache.Mmax, _envCache.MmaxComb, true, out double xMax, out double MmaxVal, out string combMax) &&
                FindExtreme(_envCache.Xm, _envCache.Mmin, _envCache.MminComb, false, out double xMin, out double MminVal, out string combMin))
            {
                // The name arrays are not required here; FindExtreme returns an empty name when
                // one is missing or of another length.
                lines.Add($"M envelope: MAX {MmaxVal:0.##} kN·m @ x={xMax:0.###} m ({combMax}) | MIN {MminVal:0.##} kN·m @ x={xMin:0.###} m ({combMin})");
            }

            // ---- V envelope ----
            if (_envCache.Xv != null && _envCache.Vmin != null && _envCache.Vmax != null &&
                FindExtreme(_envCache.Xv, _envCache.Vmax, _envCache.VmaxComb, true, out double xVMax, out double VmaxVal, out string combVMax) &&
                FindExtreme(_envCache.Xv, _envCache.Vmin, _envCache.VminComb, false, out double xVMin, out double VminVal, out string combVMin))
            {
                lines.Add($"V envelope: MAX {VmaxVal:0.##} kN @ x={xVMax:0.###} m ({combVMax}) | MIN {VminVal:0.##} kN @ x={xVMin:0.###} m ({combVMin})");
            }

            // ---- w envelope ----
            if (_envCache.Xw != null && _envCache.Wmin != null && _envCache.Wmax != null &&
                FindExtreme(_envCache.Xw, _envCache.Wmax, _envCache.WmaxComb, true, out double xWMax, out double WmaxVal, out string combWMax) &&
                FindExtreme(_envCache.Xw, _envCache.Wmin, _envCache.WminComb, false, out double xWMin, out double WminVal, out string combWMin))
            {
                lines.Add($"w envelope: MAX {WmaxVal:0.###} m @ x={xWMax:0.###} m ({combWMax}) | MIN {WminVal:0.###} m @ x={xWMin:0.###} m ({combWMin})");
            }
        }

        #region UI Envelope info panel helpers

        /// <summary>
        /// Updates the envelope info panel located near Analysis Results.
        /// Shows envelope only when user has enabled the Envelope toggle.
        /// </summary>
        void UpdateEnvelopeInfoUi()
        {
            // Safety: ignore until controls exist
            if (this.EnvelopeInfoBorder == null || this.EnvelopeInfoText == null)
                return;

            // When the envelope is off or not yet built, the panel is hidden and its text cleared.
            if (!_showEnvelope || _envCache == null)
            {
                EnvelopeInfoBorder.Visibility = System.Windows.Visibility.Collapsed;
                EnvelopeInfoText.Text = "";
                return;
            }

            // --- build info lines ---
            var lines = new System.Collections.Generic.List<string>();

            // Caption (Mode / Layer / Combination / View)
            string caption;
            try
            {
                // Any exception or blank result from the caption builder falls back to a fixed
                // caption, so lines always starts with one entry.
                caption = BuildAnalysisViewCaption();
                if (string.IsNullOrWhiteSpace(caption))
                    caption = "View: Envelope";
                lines.Add(caption);
            }
            catch
            {
                lines.Add("View: Envelope");
            }

            // M envelope extrema
            if (_envCache.Xm != null && _envCache.Mmin != null && _envCache.Mmax != null &&
                _envCache.MminComb != null && _envCache.MmaxComb != null)
            {
                // Each block here also requires both name arrays, so a quantity whose names are
                // missing is left out of the panel.
                if (FindExtreme(_envCache.Xm, _envCache.Mmax, _envCache.MmaxComb, true, out double xMax, out double Mmax, out string cMax) &&
                    FindExtreme(_envCache.Xm, _envCache.Mmin, _envCache.MminComb, false, out double xMin, out double Mmin, out string cMin))
                {
                    lines.Add($"Moment:  MAX {Mmax:0.##} kN·m @ x={xMax:0.###} m  ({cMax})    |    MIN {Mmin:0.##} kN·m @ x={xMin:0.###} m  ({cMin})");
                }
            }

            // V envelope extrema
            if (_envCache.Xv != null && _envCache.Vmin != null && _envCache.Vmax != null &&
                _envCache.VminComb != null && _envCache.VmaxComb != null)
            {
                if (FindExtreme(_envCache.Xv, _envCache.Vmax, _envCache.VmaxComb, true, out double xVMax, out double Vmax, out string cVMax) &&
                    FindExtreme(_envCache.Xv, _envCache.Vmin, _envCache.VminComb, false, out double xVMin, out double Vmin, out string cVMin))
                {
                    lines.Add($"Shear:   MAX {Vmax:0.##} kN @ x={xVMax:0.###} m  ({cVMax})    |    MIN {Vmin:0.##} kN @ x={xVMin:0.###} m  ({cVMin})");
                }
            }

            // w envelope extrema
            if (_envCache.Xw != null && _envCache.Wmin != null && _envCache.Wmax != null &&
                _envCache.WminComb != null && _envCache.WmaxComb != null)
            {
                if (FindExtreme(_envCache.Xw, _envCache.Wmax, _envCache.WmaxComb, true, out double xWMax, out double Wmax, out string cWMax) &&
                    FindExtreme(_envCache.Xw, _envCache.Wmin, _envCache.WminComb, false, out double xWMin, out double Wmin, out string cWMin))
                {
                    lines.Add($"Defl.:   MAX {Wmax:0.###} m @ x={xWMax:0.###} m  ({cWMax})    |    MIN {Wmin:0.###} m @ x={xWMin:0.###} m  ({cWMin})");
                }
            }

            // Apply to UI
            EnvelopeInfoText.Text = string.Join(Environment.NewLine, lines);
            // lines always holds the caption, so the border is made visible whenever this point is
            // reached.
            EnvelopeInfoBorder.Visibility = (lines.Count > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        #endregion
    }
}
