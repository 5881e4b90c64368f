/*
 * Turns imported floor elements, with millimetre coordinates relative to the beam, into slab load
 * models in metres on one side of the main beam, and sends a chosen steel profile back through the
 * connector. A resolved element becomes an ImportedSlabPiece through BuildImportedSlabPiece.
 * Pieces can be converted one by one, or merged: they are grouped by side, load set, slab property
 * and transfer mode, clustered by gaps along the beam, split into runs of similar depth, and each
 * run becomes one trapezoid or rectangle. AddExpandedImportedSlab then splits a slab into separate
 * G, Q and S load slabs. The import session is copied between the runtime and DTO forms, and the
 * push-back path is checked before the connector workflow is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns null when the element is null or its mapping is missing or unresolved, and also
        /// when the snapped and clamped span is 1e-6 m or shorter. Otherwise the piece keeps signed
        /// Y values in Y0_m and Y1_m and their absolute values in the depth fields. ShareToMain is
        /// always 0.5 and the transfer mode is always DirectToMainBeam.
        /// </summary>
        private ImportedSlabPiece BuildImportedSlabPiece(
            FemBeam.Import.Models.ImportedFloorElementDto f,
            double beamLength_m,
            IList<double> snapStations_m)
        {
            if (f == null || f.MappingResult == null || !f.MappingResult.IsResolved)
                return null;

            // Millimetres become metres, so BeamXStartMm = 2500 gives x0 = 2.5.
            double x0 = f.BeamXStartMm / 1000.0;
            double x1 = f.BeamXEndMm / 1000.0;
            double dep0 = f.BeamYMinMm / 1000.0;   // signed
            double dep1 = f.BeamYMaxMm / 1000.0;   // signed

            // Orders the ends so that x0 <= x1 before snapping and clamping, which both assume x0
            // is the start.
            if (x1 < x0)
            {
                double tmp = x0;
                x0 = x1;
                x1 = tmp;
            }

            // Snaps once before clamping so that an end slightly outside the beam can still land
            // on a nearby station.
            x0 = SnapToNearestBeamOrSupport_m(x0, beamLength_m, snapStations_m, ImportedSlabSnapTol_m);
            x1 = SnapToNearestBeamOrSupport_m(x1, beamLength_m, snapStations_m, ImportedSlabSnapTol_m);

            if (x0 < 0.0) x0 = 0.0;
            if (x1 > beamLength_m) x1 = beamLength_m;

            // Snaps again after clamping, because the clamp can move an end to 0 or beamLength_m,
            // and that may put it within tolerance of a different station.
            x0 = SnapToNearestBeamOrSupport_m(x0, beamLength_m, snapStations_m, ImportedSlabSnapTol_m);
            x1 = SnapToNearestBeamOrSupport_m(x1, beamLength_m, snapStations_m, ImportedSlabSnapTol_m);

            // Both ends may snap to the same station. For example, 3.02 and 3.08 with a station at
            // 3.05 give zero length, and the piece is dropped.
            if ((x1 - x0) <= 1e-6)
                return null;

            // PositiveY needs both the far edge to be at or above 0 and the near edge to be no
            // more than 1e-9 below it. An element spanning the axis, such as dep0 = -0.5 and dep1
            // = 2.0, is treated as NegativeY.
            FemBeam.FloorLoads.FloorSide side =
                (dep1 >= 0.0 && dep0 >= -1e-9)
                    ? FemBeam.FloorLoads.FloorSide.PositiveY
                    : FemBeam.FloorLoads.FloorSide.NegativeY;

            string slabClassifier = BuildMappedSlabClassifierText(f);
            string slabPropName = ResolveImportedSlabPropName(slabClassifier, f.ThicknessMm);
            string loadSetName = ResolveImportedLoadSetName(f.MappingResult.FemBeamLoadSetName);

            double depAtStart, depAtEnd;

            // Far depths are used only when both are positive. They are unsigned and get the sign
            // of the chosen side, which allows different depths at the two ends.
            if (f.BeamFarDepthAtStartMm > 0.0 && f.BeamFarDepthAtEndMm > 0.0)
            {
                if (side == FemBeam.FloorLoads.FloorSide.PositiveY)
                {
                    depAtStart = f.BeamFarDepthAtStartMm / 1000.0;
                    depAtEnd = f.BeamFarDepthAtEndMm / 1000.0;
                }
                else
                {
                    depAtStart = -f.BeamFarDepthAtStartMm / 1000.0;
                    depAtEnd = -f.BeamFarDepthAtEndMm / 1000.0;
                }
            }
            else
            {
                // With no usable far depths, the edge on the chosen side is used at both ends,
                // which gives a rectangle. For example, BeamYMinMm = -3000 and BeamYMaxMm = -200
                // give NegativeY with depth -3.0 at both ends.
                depAtStart = (side == FemBeam.FloorLoads.FloorSide.PositiveY) ? dep1 : dep0;
                depAtEnd = depAtStart;
            }

            return new ImportedSlabPiece
            {
                X0_m = x0,
                X1_m = x1,
                Y0_m = depAtStart,
                Y1_m = depAtEnd,
                DepthAtStart_m = Math.Abs(depAtStart),
                DepthAtEnd_m = Math.Abs(depAtEnd),
                Side = side,
                ShareToMain = 0.5,
                TransferMode = FemBeam.FloorLoads.FloorLoadTransferMode.DirectToMainBeam,
                LoadSetName = loadSetName,
                SlabPropName = slabPropName
            };
        }

        /// <summary>
        /// Joins the non-blank mapped slab name, element name and profile with single spaces, in
        /// that order. It returns an empty string for a null element or when all three are blank.
        /// For example, "HD200", blank and "HD200" give "HD200 HD200".
        /// </summary>
        private string BuildMappedSlabClassifierText(FemBeam.Import.Models.ImportedFloorElementDto f)
        {
            if (f == null)
                return string.Empty;

            var parts = new List<string>();

            if (f.MappingResult != null &&
                !string.IsNullOrWhiteSpace(f.MappingResult.FemBeamSlabName))
                parts.Add(f.MappingResult.FemBeamSlabName);

            if (!string.IsNullOrWhiteSpace(f.Name))
                parts.Add(f.Name);

            if (!string.IsNullOrWhiteSpace(f.Profile))
                parts.Add(f.Profile);

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Builds a four-corner polygon. It runs along the beam axis (y = 0) from X0_m to X1_m,
        /// then back along the far edge at the signed depths. The slab is type G with zero surface
        /// load. Cleanup collapses degenerate corners: a zero start depth makes the last corner
        /// equal the first one, so the result is a triangle.
        /// </summary>
        private FemBeam.FloorLoads.FloorSlabModel ConvertImportedPieceToFloorSlabModel(ImportedSlabPiece p)
        {
            if (p == null)
                return null;

            List<Point> poly;

            if (p.Side == FemBeam.FloorLoads.FloorSide.PositiveY)
            {
                poly = new List<Point>
                {
                    new Point(p.X0_m, 0.0),
                    new Point(p.X1_m, 0.0),
                    new Point(p.X1_m, p.DepthAtEnd_m),
                    new Point(p.X0_m, p.DepthAtStart_m)
                };
            }
            else
            {
                poly = new List<Point>
                {
                    new Point(p.X0_m, 0.0),
                    new Point(p.X1_m, 0.0),
                    new Point(p.X1_m, -p.DepthAtEnd_m),
                    new Point(p.X0_m, -p.DepthAtStart_m)
                };
            }

            return new FemBeam.FloorLoads.FloorSlabModel
            {
                Side = p.Side,
                ShareToMain = p.ShareToMain,
                TransferMode = p.TransferMode,
                LoadSetName = p.LoadSetName,
                SlabPropName = p.SlabPropName,

                Type = "G",
                SurfaceLoad_kNpm2 = 0.0,

                Poly = CleanupImportedSimplePolygon(poly)
            };
        }
        /// <summary>
        /// Grouping uses an anonymous type, so pieces fall into the same group only when all four
        /// keys are equal. Null pieces are skipped. Within a group, pieces sorted by start are
        /// chained into clusters. Each cluster is then split further by
        /// BuildSimpleLargeSlabsFromCluster, so one group can give several slabs. Returns an empty
        /// list for null or empty input.
        /// </summary>
        private List<FemBeam.FloorLoads.FloorSlabModel> MergeImportedSlabPiecesToLargeSlabs(
            List<ImportedSlabPiece> pieces)
        {
            var result = new List<FemBeam.FloorLoads.FloorSlabModel>();

            if (pieces == null || pieces.Count == 0)
                return result;

            var groups = pieces
                .Where(p => p != null)
                .GroupBy(p => new
                {
                    p.Side,
                    p.LoadSetName,
                    p.SlabPropName,
                    p.TransferMode
                });

            foreach (var g in groups)
            {
                var ordered = g
                    .OrderBy(p => p.X0_m)
                    .ThenBy(p => p.X1_m)
                    .ToList();

                if (ordered.Count == 0)
                    continue;

                var cluster = new List<ImportedSlabPiece>();
                cluster.Add(ordered[0]);

                for (int i = 1; i < ordered.Count; i++)
                {
                    // The gap is measured from the X1 of the piece added last, not from the
                    // furthest end reached so far in the cluster.
                    var prev = cluster[cluster.Count - 1];
                    var cur = ordered[i];

                    // If the previous piece ends at 4.0, a piece starting at 4.25 joins the
                    // cluster. A piece starting at 4.35 closes the cluster and starts a new one.
                    const double clusterGapTol_m = 0.30;
                    bool sameCluster = (cur.X0_m <= prev.X1_m + clusterGapTol_m);

                    if (sameCluster)
                    {
                        cluster.Add(cur);
                        continue;
                    }
                    else
                    {
                        result.AddRange(BuildSimpleLargeSlabsFromCluster(cluster));
                        cluster = new List<ImportedSlabPiece>();
                        cluster.Add(cur);
                    }
                }

                // Flushes the final cluster of the group, which the loop never emits itself.
                result.AddRange(BuildSimpleLargeSlabsFromCluster(cluster));
            }

            return result;
        }

        /// <summary>
        /// Splits a cluster into runs that can be drawn as one shape. A piece continues the run
        /// when the gap is at most 0.30 m and three depth checks all pass. The previous end depth
        /// must be within 0.05 m of the current start depth. The start depths and the end depths
        /// must each be within LargeSlabStepJumpTol_m. A run that merges to nothing is skipped.
        /// </summary>
        private List<FemBeam.FloorLoads.FloorSlabModel> BuildSimpleLargeSlabsFromCluster(
            List<ImportedSlabPiece> cluster)
        {
            var result = new List<FemBeam.FloorLoads.FloorSlabModel>();
            if (cluster == null || cluster.Count == 0)
                return result;

            // Sorts again, so the result does not depend on the order the caller used.
            cluster = cluster.OrderBy(p => p.X0_m).ThenBy(p => p.X1_m).ToList();

            var run = new List<ImportedSlabPiece>();
            run.Add(cluster[0]);

            for (int i = 1; i < cluster.Count; i++)
            {
                var prev = run[run.Count - 1];
                var cur = cluster[i];

                // Depths are compared as absolute values, because all pieces in a cluster share a
                // side and so share a sign.
                double gapAlong = cur.X0_m - prev.X1_m;
                double prevStart = Math.Abs(prev.Y0_m);
                double prevEnd = Math.Abs(prev.Y1_m);
                double curStart = Math.Abs(cur.Y0_m);
                double curEnd = Math.Abs(cur.Y1_m);

                bool essentiallySameLevel =
                    Math.Abs(prevEnd - curStart) <= 0.05 &&
                    Math.Abs(prevStart - curStart) <= LargeSlabStepJumpTol_m &&
                    Math.Abs(prevEnd - curEnd) <= LargeSlabStepJumpTol_m;

                bool sameRun = gapAlong <= 0.30 && essentiallySameLevel;

                if (!sameRun)
                {
                    var s = BuildSimpleMergedSlab(run);
                    if (s != null)
                        result.Add(s);

                    run = new List<ImportedSlabPiece>();
                    run.Add(cur);
                }
                else
                {
                    run.Add(cur);
                }
            }

            // Emits the final run, which the loop only collects.
            var last = BuildSimpleMergedSlab(run);
            if (last != null)
                result.Add(last);

            return result;
        }

        /// <summary>
        /// The merged shape spans from the first piece's X0 to the last piece's X1, so gaps between
        /// pieces are covered. Its depth runs from the first piece's start depth to the last
        /// piece's end depth. With more than two pieces, if any middle piece's mean depth at its
        /// midpoint is off that line by more than LargeSlabLineFitTol_m, a flat depth is used
        /// instead: the mean over all pieces. Returns null if the span or the cleaned polygon is
        /// degenerate.
        /// </summary>
        private FemBeam.FloorLoads.FloorSlabModel BuildSimpleMergedSlab(List<ImportedSlabPiece> run)
        {
            if (run == null || run.Count == 0)
                return null;

            // Re-sort by X only.
            run = run
                .OrderBy(p => p.X0_m)
                .ThenBy(p => p.X1_m)
                .ToList();

            var first = run[0];
            var last = run[run.Count - 1];

            double x0 = first.X0_m;
            double x1 = last.X1_m;
            if (x1 <= x0 + 1e-9)
                return null;

            double d0 = Math.Abs(first.Y0_m);
            double d1 = Math.Abs(last.Y1_m);

            bool useLine = true;
            if (run.Count > 2)
            {
                for (int i = 1; i < run.Count - 1; i++)
                {
                    var m = run[i];
                    // Example: the run spans 0 to 6 with d0 = 2.0 and d1 = 3.0, and a middle piece
                    // spans 2 to 4. Then xm = 3, t = 0.5 and line = 2.5, so a mean depth of 2.5
                    // keeps the trapezoid.
                    double xm = 0.5 * (m.X0_m + m.X1_m);
                    // Math.Max avoids dividing by zero. The earlier check already guarantees x1 -
                    // x0 > 1e-9.
                    double t = (xm - x0) / Math.Max(1e-9, x1 - x0);
                    double line = d0 + (d1 - d0) * t;
                    double actual = 0.5 * (Math.Abs(m.Y0_m) + Math.Abs(m.Y1_m));

                    if (Math.Abs(actual - line) > LargeSlabLineFitTol_m)
                    {
                        useLine = false;
                        break;
                    }
                }
            }

            List<Point> poly;
            if (useLine)
            {
                poly = BuildSimplePoly(first.Side, x0, x1, d0, d1);
            }
            else
            {
                double havg = run.Average(x => 0.5 * (Math.Abs(x.Y0_m) + Math.Abs(x.Y1_m)));
                poly = BuildSimplePoly(first.Side, x0, x1, havg, havg);
            }

            poly = CleanupImportedSimplePolygon(poly);
            if (poly == null || poly.Count < 3)
                return null;

            // Side, share, mode, load set and property come from the first piece. They match the
            // whole run because of how the pieces were grouped.
            return new FemBeam.FloorLoads.FloorSlabModel
            {
                Side = first.Side,
                ShareToMain = first.ShareToMain,
                TransferMode = first.TransferMode,
                LoadSetName = first.LoadSetName,
                SlabPropName = first.SlabPropName,
                Type = "G",
                SurfaceLoad_kNpm2 = 0.0,
                Poly = poly
            };
        }

        /// <summary>
        /// Returns the larger of the two absolute depths, or 0 for a null piece.
        /// </summary>
        private double GetPieceFarDepthAbs(ImportedSlabPiece p)
        {
            if (p == null)
                return 0.0;

            double d0 = Math.Abs(p.DepthAtStart_m);
            double d1 = Math.Abs(p.DepthAtEnd_m);
            return Math.Max(d0, d1);
        }

        /// <summary>
        /// Depths are given as positive values. For NegativeY they are negated, which mirrors the
        /// shape across the beam axis and reverses its winding.
        /// </summary>
        private List<Point> BuildSimplePoly(FemBeam.FloorLoads.FloorSide side, double x0, double x1, double d0, double d1)
        {
            var poly = new List<Point>();

            if (side == FemBeam.FloorLoads.FloorSide.PositiveY)
            {
                poly.Add(new Point(x0, 0.0));
                poly.Add(new Point(x1, 0.0));
                poly.Add(new Point(x1, d1));
                poly.Add(new Point(x0, d0));
            }
            else
            {
                poly.Add(new Point(x0, 0.0));
                poly.Add(new Point(x1, 0.0));
                poly.Add(new Point(x1, -d1));
                poly.Add(new Point(x0, -d0));
            }

            return poly;
        }

        /// <summary>
        /// Removes consecutive duplicate points and any repeats of the first point at the end. It
        /// then keeps deleting vertices that touch a zero-length edge or lie on a straight line
        /// between their neighbours. It can return fewer than three points, and callers check for
        /// this. For example, (0,0), (2,0), (4,0), (4,3), (0,3) loses (2,0).
        /// </summary>
        private List<Point> CleanupImportedSimplePolygon(List<Point> poly)
        {
            if (poly == null)
                return null;

            var clean = new List<Point>();
            for (int i = 0; i < poly.Count; i++)
            {
                var p = poly[i];
                // Point minus Point gives a Vector, so Length is the distance between the two
                // points.
                if (clean.Count == 0 || (clean[clean.Count - 1] - p).Length > 1e-9)
                    clean.Add(p);
            }

            while (clean.Count >= 2 &&
                   (clean[0] - clean[clean.Count - 1]).Length <= 1e-9)
            {
                clean.RemoveAt(clean.Count - 1);
            }

            if (clean.Count < 3)
                return clean;

            bool changed = true;
            // The scan starts over after each removal, because deleting an element shifts the
            // indices and changes each remaining vertex's neighbours.
            while (changed && clean.Count >= 3)
            {
                changed = false;

                for (int i = 0; i < clean.Count; i++)
                {
                    // Indices wrap around, so the first and last vertices are checked against each
                    // other as neighbours.
                    var prev = clean[(i - 1 + clean.Count) % clean.Count];
                    var cur = clean[i];
                    var next = clean[(i + 1) % clean.Count];

                    var a = cur - prev;
                    var b = next - cur;

                    if (a.Length <= 1e-9 || b.Length <= 1e-9)
                    {
                        clean.RemoveAt(i);
                        changed = true;
                        break;
                    }

                    // Vector is a value type, so normalising changes only these local copies. With
                    // unit vectors the cross product is the sine of the turn angle, so the
                    // tolerance acts as an angle.
                    a.Normalize();
                    b.Normalize();

                    double cross = a.X * b.Y - a.Y * b.X;
                    // A zero cross product also happens when the direction reverses, so spike
                    // vertices are removed as well as straight-through ones.
                    if (Math.Abs(cross) <= 1e-9)
                    {
                        clean.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }

            return clean;
        }
        /// <summary>
        /// Each step after applying the floor model is wrapped on its own, so a failed refresh,
        /// solve or design update does not stop the later steps.
        /// </summary>
        private void PushImportedFloorLoadsToMainBeam()
        {
            ApplyFloorModelToLoads(true);

            try { TryInvokeNoThrow("RefreshLoadViews"); } catch { }
            try { TryInvokeNoThrow("RedrawAll"); } catch { }

            try
            {
                FemBeam.CoreModel.BeamResult solved = null;
                // _lastResult is replaced only when solving succeeds and returns a result.
                // Otherwise the previous result stays.
                if (TrySolveCurrentModel(out solved) && solved != null)
                {
                    _lastResult = solved;
                }
            }
            catch { }

            try
            {
                PerformDesignUpdate(true);
            }
            catch { }

            try { RedrawBeamSketch(); } catch { }
        }
        /// <summary>
        /// Looks up the load set by name, falling back to "Default LoadSet" and then to
        /// "Residential". Dead load is the set's Gp plus the matched slab property's self weight.
        /// One slab is added for each non-zero component, as type G, Q or S. For example, Gp 1.0,
        /// self weight 3.0, Qk 2.0 and Sk 0 add G 4.0 and Q 2.0. Nothing is added when the target,
        /// the slab or a three-point polygon is missing.
        /// </summary>
        private void AddExpandedImportedSlab(
            List<FemBeam.FloorLoads.FloorSlabModel> target,
            FemBeam.FloorLoads.FloorSlabModel baseSlab)
        {
            if (target == null || baseSlab == null || baseSlab.Poly == null || baseSlab.Poly.Count < 3)
                return;

            // Copies the points into a new list so the added slabs never share a polygon list with
            // baseSlab. Each added slab then gets its own copy.
            var poly = baseSlab.Poly
                .Select(p => new Point(p.X, p.Y))
                .ToList();

            var set = FemBeam.FloorLoads.FloorLoadSetLibrary.FindByName(baseSlab.LoadSetName);
            if (set == null)
                set = FemBeam.FloorLoads.FloorLoadSetLibrary.FindByName("Default LoadSet");
            if (set == null)
                set = FemBeam.FloorLoads.FloorLoadSetLibrary.FindByName("Residential");

            // Property names are matched case-insensitively, with a null name treated as an empty
            // string. With no match, no self weight is added.
            var prop = FemBeam.FloorLoads.SlabPropLibrary.Items
                .FirstOrDefault(x => x != null &&
                                     string.Equals(
                                         (x.Name ?? ""),
                                         (baseSlab.SlabPropName ?? ""),
                                         StringComparison.OrdinalIgnoreCase));

            double q_dead = set != null ? set.Gp_kNpm2 : 0.0;
            double q_live = set != null ? set.Qk_kNpm2 : 0.0;
            double q_snow = set != null ? set.Sk_kNpm2 : 0.0;

            if (prop != null)
            {
                q_dead += prop.SelfWeight_kNpm2;
            }

            bool added = false;

            if (Math.Abs(q_dead) > 1e-12)
            {
                target.Add(new FemBeam.FloorLoads.FloorSlabModel
                {
                    Side = baseSlab.Side,
                    ShareToMain = baseSlab.ShareToMain,
                    TransferMode = baseSlab.TransferMode,
                    LoadSetName = baseSlab.LoadSetName,
                    SlabPropName = baseSlab.SlabPropName,

                    Type = "G",
                    SurfaceLoad_kNpm2 = q_dead,
                    Poly = poly.Select(p => new Point(p.X, p.Y)).ToList()
                });
                added = true;
            }

            if (Math.Abs(q_live) > 1e-12)
            {
                target.Add(new FemBeam.FloorLoads.FloorSlabModel
                {
                    Side = baseSlab.Side,
                    ShareToMain = baseSlab.ShareToMain,
                    TransferMode = baseSlab.TransferMode,
                    LoadSetName = baseSlab.LoadSetName,
                    SlabPropName = baseSlab.SlabPropName,

                    Type = "Q",
                    SurfaceLoad_kNpm2 = q_live,
                    Poly = poly.Select(p => new Point(p.X, p.Y)).ToList()
                });
                added = true;
            }

            if (Math.Abs(q_snow) > 1e-12)
            {
                target.Add(new FemBeam.FloorLoads.FloorSlabModel
                {
                    Side = baseSlab.Side,
                    ShareToMain = baseSlab.ShareToMain,
                    TransferMode = baseSlab.TransferMode,
                    LoadSetName = baseSlab.LoadSetName,
                    SlabPropName = baseSlab.SlabPropName,

                    Type = "S",
                    SurfaceLoad_kNpm2 = q_snow,
                    Poly = poly.Select(p => new Point(p.X, p.Y)).ToList()
                });
                added = true;
            }

            // Fallback only if everything is zero
            if (!added)
            {
                target.Add(new FemBeam.FloorLoads.FloorSlabModel
                {
                    Side = baseSlab.Side,
                    ShareToMain = baseSlab.ShareToMain,
                    TransferMode = baseSlab.TransferMode,
                    LoadSetName = baseSlab.LoadSetName,
                    SlabPropName = baseSlab.SlabPropName,

                    Type = "G",
                    SurfaceLoad_kNpm2 = 0.0,
                    Poly = poly
                });
            }
        }

        /// <summary>
        /// Accepts any object and compares its invariant-culture text, trimmed, with six mode names
        /// without regard to case. An enum value converts to its member name. Returns false for
        /// null, blank text or any exception during conversion.
        /// </summary>
        private bool IsTeklaSlabElementImportMode(object slabImportMode)
        {
            if (slabImportMode == null)
                return false;

            try
            {
                string text = Convert.ToString(slabImportMode, System.Globalization.CultureInfo.InvariantCulture);

                if (string.IsNullOrWhiteSpace(text))
                    return false;

                text = text.Trim();

                return string.Equals(text, "SlabElement", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(text, "SlabElements", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(text, "Element", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(text, "Elements", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(text, "Direct", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(text, "PerElement", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates new lists for supports and floor elements, but the elements themselves, the Beam
        /// and the mode are shared with the session, not copied. A null list becomes an empty one.
        /// </summary>
        private TeklaImportSessionDto CloneTeklaImportSession(FemBeam.Import.Models.TeklaImportSession session)
        {
            if (session == null)
                return null;

            return new TeklaImportSessionDto
            {
                SlabImportMode = session.SlabImportMode,
                Beam = session.Beam,
                Supports = session.Supports != null
                    ? new List<FemBeam.Import.Models.ImportedSupportDto>(session.Supports)
                    : new List<FemBeam.Import.Models.ImportedSupportDto>(),
                FloorElements = session.FloorElements != null
                    ? new List<FemBeam.Import.Models.ImportedFloorElementDto>(session.FloorElements)
                    : new List<FemBeam.Import.Models.ImportedFloorElementDto>()
            };
        }
        /// <summary>
        /// Performs the reverse of CloneTeklaImportSession, adding only the non-null list entries
        /// to the new session's lists.
        /// </summary>
        private FemBeam.Import.Models.TeklaImportSession ToRuntimeTeklaImportSession(TeklaImportSessionDto dto)
        {
            if (dto == null)
                return null;

            var runtime = new FemBeam.Import.Models.TeklaImportSession();
            runtime.SlabImportMode = dto.SlabImportMode;
            runtime.Beam = dto.Beam;

            if (dto.Supports != null)
            {
                for (int i = 0; i < dto.Supports.Count; i++)
                {
                    if (dto.Supports[i] != null)
                        runtime.Supports.Add(dto.Supports[i]);
                }
            }

            if (dto.FloorElements != null)
            {
                for (int i = 0; i < dto.FloorElements.Count; i++)
                {
                    if (dto.FloorElements[i] != null)
                        runtime.FloorElements.Add(dto.FloorElements[i]);
                }
            }

            return runtime;
        }
        /// <summary>
        /// Returns a profile only when every span, numbered from 1, has an effective design profile
        /// and all of them share the first one's Profilnr. It returns null when there are no spans,
        /// when any span has no profile, or when any Profilnr differs.
        /// </summary>
        private FemBeam.BeamGeometry.SteelProfile GetSingleProfileForTeklaPush()
        {
            if (SpanProfiles == null || SpanProfiles.Count == 0)
                return null;

            FemBeam.BeamGeometry.SteelProfile first = null;

            for (int i = 0; i < SpanProfiles.Count; i++)
            {
                int span = i + 1;
                var cur = GetEffectiveDesignProfileForSpan(span);

                if (cur == null)
                    return null;

                if (first == null)
                    first = cur;
                else if (first.Profilnr != cur.Profilnr)
                    return null;
            }

            return first;
        }
        /// <summary>
        /// Runs a chain of checks before the connector is called: a saved session with a beam, one
        /// common profile, a successful string conversion, and an available connector. Each failed
        /// check shows a message and stops. The workflow comes from the open import window if there
        /// is one; otherwise it is created for the last connection target, or with no target. Any
        /// exception is shown as an error box.
        /// </summary>
        private void PushCurrentProfileBackToTekla()
        {
            try
            {
                if (_lastTeklaImportSession == null || _lastTeklaImportSession.Beam == null)
                {
                    MessageBox.Show(this,
                        "No saved Tekla import session is available.",
                        "Tekla Update",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var prof = GetSingleProfileForTeklaPush();
                if (prof == null)
                {
                    MessageBox.Show(this,
                        "The current FemBeam model does not have one common profile across all spans.\n\nTekla can only receive one beam profile, so update-back is blocked.",
                        "Tekla Update",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                string teklaProfile;
                string conversionErr;
                if (!TryBuildTeklaProfileStringForPush(prof, out teklaProfile, out conversionErr))
                {
                    MessageBox.Show(this,
                        "Could not convert the current FemBeam profile to a Tekla profile string.\n\n" + conversionErr,
                        "Tekla Update",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (!EnsureTeklaConnectorAvailable(
                        "Update beam profile in Tekla",
                        _lastTeklaConnectionTarget != null ? _lastTeklaConnectionTarget.MajorVersion : null))
                    return;

                var workflow = _teklaImportWindow != null
                    ? _teklaImportWindow.Workflow
                    : _lastTeklaConnectionTarget != null
                        ? FemBeam.Connectors.Tekla.TeklaConnectorCompositionRoot.CreateImportWorkflow(_lastTeklaConnectionTarget)
                        : FemBeam.Connectors.Tekla.TeklaConnectorCompositionRoot.CreateImportWorkflow();

                // conversionErr is reused as the update's error output. When it comes back blank,
                // a default message is chosen depending on whether the workflow was missing or the
                // update failed.
                if (workflow == null ||
                    !workflow.TryUpdateBeamProfile(_lastTeklaImportSession.Beam.SourceObjectId, teklaProfile, out conversionErr))
                {
                    if (string.IsNullOrWhiteSpace(conversionErr))
                        conversionErr = workflow == null
                            ? "The FemBeam Tekla connector workflow is not available."
                            : "The Tekla connector did not update the beam profile.";

                    MessageBox.Show(this,
                        "Failed to update beam profile in Tekla:\n" + conversionErr,
                        "Tekla Update",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Keeps the saved session's profile in step with what was sent, so later pushes or
                // reads see the new value.
                _lastTeklaImportSession.Beam.Profile = teklaProfile;

                MessageBox.Show(this,
                    "Beam profile was updated back to Tekla:\n" + teklaProfile,
                    "Tekla Update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Tekla Update", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private bool TryBuildTeklaProfileStringForPush(FemBeam.BeamGeometry.SteelProfile prof, out string teklaProfile, out string err)
        {
            teklaProfile = "";
            err = null;

            if (prof == null)
            {
                err = "Profile is null.";
                return false;
            }

            string series = (prof.Series ?? "").Trim();

            if (string.Equals(series, "HATT", StringComparison.OrdinalIgnoreCase))
            {
                return TryBuildTeklaHsqProfileFromHatt(prof, out teklaProfile, out err);
            }

            if (string.Equals(series, "Oppsveist", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(series, "OPPSVEIST", StringComparison.OrdinalIgnoreCase))
            {
                string oppType = (prof.Opp_Type ?? "").Trim();

                if (string.Equals(oppType, "HK", StringComparison.OrdinalIgnoreCase))
                {
                    return TryBuildTeklaHkProfileFromOppsveist(prof, out teklaProfile, out err);
                }

                if (string.Equals(oppType, "I", StringComparison.OrdinalIgnoreCase))
                {
                    return TryBuildTeklaHiProfileFromOppsveist(prof, out teklaProfile, out err);
                }

                err =
                    "Only Oppsveist HK and I can currently be pushed back to Tekla.\n" +
                    "Current Opp_Type: '" + oppType + "'.";
                return false;
            }

            teklaProfile = (prof.Profile ?? "").Trim();
            if (string.IsNullOrWhiteSpace(teklaProfile))
            {
                err = "The selected/common profile has no valid profile string.";
                return false;
            }

            return true;
        }
    }
}
