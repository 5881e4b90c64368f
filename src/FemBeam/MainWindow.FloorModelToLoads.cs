/*
 * Turns the floor editor's model (slabs, transverse beams, and point, line and area loads) into
 * span-local distributed, point and simple UDL inputs for the main beam. ApplyFloorModelToLoads
 * first clones the slabs and turns area loads that sit on transverse-beam slabs into extra slab
 * patches. It then runs FloorToBeamLoadCalculator.Generate and adds the direct point, line and
 * area loads in global coordinates. Finally it splits, sums, merges and converts those loads per
 * span, optionally removes earlier generated G/Q/S loads, appends the results and refreshes the
 * views. ApplyLiveFloorEditorFromWindow copies an editor window's outputs into the floor
 * collections and reruns that pipeline with replacement, guarded against reentry. Name-based
 * reflection helpers and canvas-state cloning support reading and persisting the editor's view
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using FemBeam.Import;
using FemBeam.CoreModel;
using FemBeam.TemporaryStructures;
using Newtonsoft.Json; // Json.NET
using System.Xml.Linq;
using FemBeam.FloorLoads;
using FemBeam.Views;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using UserControl = System.Windows.Controls.UserControl;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Windows.Shapes.Rectangle;
using FemBeam;
using FemBeam.Design;

namespace FemBeam
{
    public partial class MainWindow : IJointsShearProvider
    {
        // ============================================================
        // Floor editor persisted canvas state
        // ============================================================
        private static Double? GetCanvasCoordinateOrNull(FrameworkElement element, Boolean left)
        {
            // Reads the attached Canvas.Left or Canvas.Top, chosen by the left flag; an unset
            // attached value is NaN, which SafeNullableFinite turns into null, so callers get null
            // both for a null element and for an unpositioned one.
            if (element == null)
            {
                return null;
            }

            Double value = left
                ? Canvas.GetLeft(element)
                : Canvas.GetTop(element);

            return SafeNullableFinite(value);
        }

        private static Double? SafeNullableFinite(Double value)
        {
            // Maps NaN and both infinities to null and passes every other value through, e.g. 12.5
            // stays 12.5 while Double.NaN becomes null.
            return !Double.IsNaN(value) && !Double.IsInfinity(value)
                ? value
                : (Double?)null;
        }

        private static Boolean HasFiniteValue(Double? value)
        {
            // True only when the nullable carries a value that is neither NaN nor infinite; null,
            // NaN and infinities all give false.
            return value.HasValue &&
                   !Double.IsNaN(value.Value) &&
                   !Double.IsInfinity(value.Value);
        }

        private static FloorLayoutCanvasStateDto CloneFloorLayoutCanvasState(FloorLayoutCanvasStateDto src)
        {
            // Builds a new DTO field by field and, when present, a new CanvasMatrixDto, so the
            // copy does not share the view matrix object with the source; a null source gives
            // null. A property added to the DTO but not listed here is silently dropped from the
            // copy.
            if (src == null)
            {
                return null;
            }

            return new FloorLayoutCanvasStateDto
            {
                ViewMatrix = src.ViewMatrix == null
                    ? null
                    : new CanvasMatrixDto
                    {
                        M11 = src.ViewMatrix.M11,
                        M12 = src.ViewMatrix.M12,
                        M21 = src.ViewMatrix.M21,
                        M22 = src.ViewMatrix.M22,
                        OffsetX = src.ViewMatrix.OffsetX,
                        OffsetY = src.ViewMatrix.OffsetY,
                    },
                ViewXMin_m = src.ViewXMin_m,
                ViewYMin_m = src.ViewYMin_m,
                ViewXMax_m = src.ViewXMax_m,
                ViewYMax_m = src.ViewYMax_m,
                FittedViewYMax_m = src.FittedViewYMax_m,
                Scale = src.Scale,
                OffsetX = src.OffsetX,
                OffsetY = src.OffsetY,
                CanvasWidth = src.CanvasWidth,
                CanvasHeight = src.CanvasHeight,
                SelectedObjectKind = src.SelectedObjectKind,
                SelectedObjectId = src.SelectedObjectId,
                GridDisplayMode = src.GridDisplayMode,
                SlabColorMode = src.SlabColorMode,
                EquivalentLoadGroupingMode = src.EquivalentLoadGroupingMode,

                EquivalentLoadsPanelExpanded = src.EquivalentLoadsPanelExpanded,
                ShowEquivalentLoads = src.ShowEquivalentLoads,
                ShowSlabInfoText = src.ShowSlabInfoText,

                ReplaceExistingLoads = src.ReplaceExistingLoads,
                ApplyLoadSetToSlabs = src.ApplyLoadSetToSlabs,
                ApplySlabPropToSlabs = src.ApplySlabPropToSlabs,
                SelectedLoadSetName = src.SelectedLoadSetName,
                SelectedExistingSlabLoadSetName = src.SelectedExistingSlabLoadSetName,
                SelectedSlabPropName = src.SelectedSlabPropName,

                NewSlabFillSpan = src.NewSlabFillSpan,
                NewSlabIsRectangular = src.NewSlabIsRectangular,
                NewSlabTransferMode = src.NewSlabTransferMode,
                NewSlabB_m = src.NewSlabB_m,
                NewSlabL_m = src.NewSlabL_m,
                NewSlabL1_m = src.NewSlabL1_m,
                NewSlabL2_m = src.NewSlabL2_m,
                NewSlabGk_kNpm2 = src.NewSlabGk_kNpm2,
                NewSlabQk_kNpm2 = src.NewSlabQk_kNpm2,
                NewSlabSk_kNpm2 = src.NewSlabSk_kNpm2,
                NewSlabShareToMain = src.NewSlabShareToMain,

                NewPointLoadG_kN = src.NewPointLoadG_kN,
                NewPointLoadQ_kN = src.NewPointLoadQ_kN,
                NewPointLoadS_kN = src.NewPointLoadS_kN,
                NewPointLoadDistributionFactor = src.NewPointLoadDistributionFactor,

                NewLineLoadGStart_kN = src.NewLineLoadGStart_kN,
                NewLineLoadQStart_kN = src.NewLineLoadQStart_kN,
                NewLineLoadSStart_kN = src.NewLineLoadSStart_kN,
                NewLineLoadGEnd_kN = src.NewLineLoadGEnd_kN,
                NewLineLoadQEnd_kN = src.NewLineLoadQEnd_kN,
                NewLineLoadSEnd_kN = src.NewLineLoadSEnd_kN,
                NewLineLoadDistributionFactor = src.NewLineLoadDistributionFactor,

                NewAreaLoadUseSlabGeometry = src.NewAreaLoadUseSlabGeometry,
                NewAreaLoadDistributionFactor = src.NewAreaLoadDistributionFactor,
                NewAreaLoadLockPlanePointsToFirstThreeVertices = src.NewAreaLoadLockPlanePointsToFirstThreeVertices,
                NewAreaP1G_kNpm2 = src.NewAreaP1G_kNpm2,
                NewAreaP1Q_kNpm2 = src.NewAreaP1Q_kNpm2,
                NewAreaP1S_kNpm2 = src.NewAreaP1S_kNpm2,
                NewAreaP2G_kNpm2 = src.NewAreaP2G_kNpm2,
                NewAreaP2Q_kNpm2 = src.NewAreaP2Q_kNpm2,
                NewAreaP2S_kNpm2 = src.NewAreaP2S_kNpm2,
                NewAreaP3G_kNpm2 = src.NewAreaP3G_kNpm2,
                NewAreaP3Q_kNpm2 = src.NewAreaP3Q_kNpm2,
                NewAreaP3S_kNpm2 = src.NewAreaP3S_kNpm2
            };
        }

        private FloorLayoutCanvasStateDto TryCaptureOpenFloorToBeamLoadsCanvasState()
        {
            // Scans all application windows for a FloorToBeamLoadsWindow that has no owner or is
            // owned by this window. The first one returning non-null state is cloned into
            // _persistedFloorLayoutCanvasState, and that stored clone is returned. If no such
            // window gives state, or anything throws during the scan, the result is null and the
            // persisted field keeps its previous value.
            try
            {
                Application app = Application.Current;
                if (app == null || app.Windows == null)
                {
                    return null;
                }

                foreach (Object obj in app.Windows)
                {
                    FloorToBeamLoadsWindow win = obj as FloorToBeamLoadsWindow;
                    if (win == null)
                    {
                        continue;
                    }

                    // An unowned editor is accepted as well, so it is treated as belonging to this
                    // main window.
                    if (win.Owner == null || win.Owner == this)
                    {
                        FloorLayoutCanvasStateDto state = win.CaptureCanvasPersistenceState();
                        if (state != null)
                        {
                            // The field and the return value hold the same clone, never the
                            // window's own DTO.
                            _persistedFloorLayoutCanvasState = CloneFloorLayoutCanvasState(state);
                            return _persistedFloorLayoutCanvasState;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private Double? GetPropDoubleOrNull(String propName)
        {
            // Finds an instance property by name on the runtime type, public or not, and converts
            // its value to Double?. Double, Single and Int32 are cast directly; other types are
            // formatted and parsed with the invariant culture. A missing property, a null value,
            // unparsable text or any exception all give null.
            try
            {
                PropertyInfo pi = GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi == null)
                {
                    return null;
                }

                // GetValue runs the getter, so a getter that throws ends in the catch and yields
                // null.
                Object val = pi.GetValue(this, null);
                if (val == null)
                {
                    return null;
                }

                if (val is Double)
                {
                    return (Double)val;
                }

                if (val is Single)
                {
                    return (Single)val;
                }

                if (val is Int32)
                {
                    return (Int32)val;
                }

                if (val is Double?)
                {
                    return (Double?)val;
                }

                Double parsed;
                // Fallback for other types, e.g. a Decimal 2.5 formats as "2.5" and parses back to
                // 2.5; text that does not parse gives null.
                if (Double.TryParse(Convert.ToString(val, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
                {
                    return parsed;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private String GetPropEnumOrString(String propName)
        {
            // Reads a named instance property as text: enums by their member name, strings as they
            // are, and other values through Convert.ToString. Unlike GetPropDoubleOrNull, that
            // last call uses the current culture. A missing property, a null value or any
            // exception give null.
            try
            {
                PropertyInfo pi = GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi == null)
                {
                    return null;
                }

                Object val = pi.GetValue(this, null);
                if (val == null)
                {
                    return null;
                }

                if (pi.PropertyType.IsEnum)
                {
                    return val.ToString();
                }

                return val as String ?? Convert.ToString(val);
            }
            catch
            {
                return null;
            }
        }

        private Boolean TrySetPropIfExists(String propName, Object value)
        {
            // Writes a value to a named instance property; returns false when the property is
            // absent, read-only, or when conversion or the setter throws.
            try
            {
                PropertyInfo pi = GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi == null || !pi.CanWrite)
                {
                    return false;
                }

                // For enum properties a string is parsed case-insensitively, so "abc" would set a
                // member named Abc; an unknown name throws and the method returns false.
                // Non-string values fall through to the general path below.
                if (pi.PropertyType.IsEnum)
                {
                    String s = value as String;
                    if (s != null)
                    {
                        Object enumValue = Enum.Parse(pi.PropertyType, s, true);
                        pi.SetValue(this, enumValue, null);
                        return true;
                    }
                }

                // On a type mismatch, IConvertible values are converted to the property type, or
                // to its underlying type for a nullable, with the invariant culture. For example,
                // an Int32 3 written to a Double? property becomes 3.0. A null value skips
                // conversion, and non-convertible mismatches go to SetValue as they are; if it
                // throws, the result is false.
                if (value != null && !pi.PropertyType.IsInstanceOfType(value))
                {
                    Type targetType = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;

                    if (value is IConvertible)
                    {
                        value = Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
                    }
                }

                pi.SetValue(this, value, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private Boolean TryInvokeIfExists(String methodName)
        {
            // Calls a named instance method with no arguments. Returns true only if the method was
            // found and ran without throwing. An overloaded name (ambiguous lookup), a method that
            // needs parameters, or an exception inside the method all end as false.
            try
            {
                MethodInfo mi = GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (mi == null)
                {
                    return false;
                }

                mi.Invoke(this, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static FloorSlabModel CloneFloorSlabForCalculation(FloorSlabModel slab)
        {
            // Copies only side, share, transfer mode, type, surface load and the polygon, with the
            // vertices placed in a new list. The calculation list can then take appended patches
            // without touching the editor's collection. LoadSetName and SlabPropName are not
            // carried over.
            if (slab == null)
            {
                return null;
            }

            return new FloorSlabModel
            {
                Side = slab.Side,
                ShareToMain = slab.ShareToMain,
                TransferMode = slab.TransferMode,
                Type = slab.Type,
                SurfaceLoad_kNpm2 = slab.SurfaceLoad_kNpm2,
                Poly = slab.Poly == null
                    ? null
                    : slab.Poly.Select(p => new Point(p.X, p.Y)).ToList()
            };
        }

        private static List<FloorSlabModel> CloneFloorSlabListForCalculation(IEnumerable<FloorSlabModel> slabs)
        {
            // A null input gives an empty list. Null slabs and slabs with a missing polygon or
            // fewer than three vertices are dropped before cloning, so every returned slab has at
            // least three vertices, in the input order.
            if (slabs == null)
            {
                return new List<FloorSlabModel>();
            }

            return slabs
                .Where(s => s != null && s.Poly != null && s.Poly.Count >= 3)
                .Select(CloneFloorSlabForCalculation)
                .Where(s => s != null)
                .ToList();
        }

        private static string BuildFloorSlabGeometryKey(FloorSlabModel slab)
        {
            // Key = side, transfer mode, ShareToMain rounded to 6 decimals, then each vertex
            // rounded to 4 decimals, all in invariant culture. E.g. a Left slab,
            // ViaTransverseBeams, share 0.5, vertices (0,0),(2,0),(2,1.23456) gives
            // "Left|ViaTransverseBeams|0.5|0,0;2,0;2,1.2346;". Vertex order and starting vertex
            // change the key, while Type and SurfaceLoad_kNpm2 do not; degenerate slabs give an
            // empty string.
            if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
            {
                return string.Empty;
            }

            string s =
                slab.Side.ToString() + "|" +
                slab.TransferMode.ToString() + "|" +
                Math.Round(slab.ShareToMain, 6).ToString(CultureInfo.InvariantCulture) + "|";

            for (int i = 0; i < slab.Poly.Count; i++)
            {
                double x = Math.Round(slab.Poly[i].X, 4);
                double y = Math.Round(slab.Poly[i].Y, 4);

                s += x.ToString(CultureInfo.InvariantCulture) + "," +
                     y.ToString(CultureInfo.InvariantCulture) + ";";
            }

            return s;
        }

        private static string BuildPolygonKey(IList<Point> poly)
        {
            // Uses the same vertex encoding as BuildFloorSlabGeometryKey without the side, mode
            // and share prefix, so two slabs with equal outlines but different sides share this
            // key; fewer than three vertices gives an empty string.
            if (poly == null || poly.Count < 3)
            {
                return string.Empty;
            }

            string s = string.Empty;

            for (int i = 0; i < poly.Count; i++)
            {
                double x = Math.Round(poly[i].X, 4);
                double y = Math.Round(poly[i].Y, 4);

                s += x.ToString(CultureInfo.InvariantCulture) + "," +
                     y.ToString(CultureInfo.InvariantCulture) + ";";
            }

            return s;
        }

        // ============================================================
        // Kolekcje modelu stropu
        // ============================================================
        public ObservableCollection<FloorSlabModel> FloorSlabs
        {
            // These properties return the live backing collections, so items added or removed
            // through them change the model that ApplyFloorModelToLoads reads.
            get { return _floorSlabs; }
        }

        public ObservableCollection<TransverseBeamModel> FloorTransverseBeams
        {
            get { return _floorTransverseBeams; }
        }

        public ObservableCollection<FloorPointLoadModel> FloorPointLoads
        {
            get { return _floorPointLoads; }
        }

        public ObservableCollection<FloorLineLoadModel> FloorLineLoads
        {
            get { return _floorLineLoads; }
        }

        public ObservableCollection<FloorAreaLoadModel> FloorAreaLoads
        {
            get { return _floorAreaLoads; }
        }

        // ============================================================
        // FLOOR-EDITOR BRIDGE
        // ============================================================
        private void ApplyFloorModelToLoads(bool replaceLoadsForSameGeneratedCaseKeys)
        {
            // Rebuilds all floor-generated beam loads from the current floor model and appends
            // them to the load input lists; the flag decides whether previously generated G, Q and
            // S floor loads are removed first.
            EnsureSpanSplitCases();

            List<double> spanLens = GetSpanLengths();
            // Without spans, or with a total length at or below 1e-12, only a message box appears;
            // nothing is generated or removed.
            if (spanLens == null || spanLens.Count == 0)
            {
                MessageBox.Show("Define at least one span before generating floor loads.");
                return;
            }

            double totalLength = spanLens.Sum();
            if (totalLength <= 1e-12)
            {
                MessageBox.Show("Total length must be > 0.");
                return;
            }

            // uniqueHostSlabs drops repeated geometries and carries zero load, so it is used only
            // to find hosts. calcSlabs keeps every valid slab with its own load for the
            // calculator, so two slabs with the same key both contribute load.
            List<FloorSlabModel> uniqueHostSlabs = BuildUniqueHostSlabList(_floorSlabs);
            List<FloorSlabModel> calcSlabs = CloneFloorSlabListForCalculation(_floorSlabs);

            if (_floorAreaLoads != null)
            {
                foreach (FloorAreaLoadModel area in _floorAreaLoads)
                {
                    if (area == null || area.Polygon == null || area.Polygon.Count < 3)
                    {
                        continue;
                    }

                    // Each area load is split into parts per host slab. Only parts on slabs that
                    // transfer via transverse beams become temporary slab patches in calcSlabs, so
                    // the calculator routes them through the transverse beams like ordinary slab
                    // load.
                    List<AreaHostPart> hostParts = GetAreaLoadHostParts(area, uniqueHostSlabs);

                    for (int p = 0; p < hostParts.Count; p++)
                    {
                        AreaHostPart hp = hostParts[p];

                        if (hp == null || hp.Slab == null || hp.Polygon == null || hp.Polygon.Count < 3)
                        {
                            continue;
                        }

                        // Do kalkulatora trafiają tylko fragmenty płyt przekazujących
                        // obciążenie przez belki poprzeczne.
                        if (hp.Slab.TransferMode != FloorLoadTransferMode.ViaTransverseBeams)
                        {
                            continue;
                        }

                        List<FloorSlabModel> areaPatches =
                            ConvertAreaPolygonToTemporarySlabPatches(
                                area,
                                hp.Slab,
                                hp.Polygon,
                                ImportedSlabSnapTol_m);

                        if (areaPatches != null && areaPatches.Count > 0)
                        {
                            calcSlabs.AddRange(areaPatches);
                        }
                    }
                }
            }

            // Transverse beams are passed as fresh copies holding only position, side, length and
            // reaction share; null entries are dropped and a null collection gives an empty list.
            List<TransverseBeamModel> tx =
                (_floorTransverseBeams ?? new ObservableCollection<TransverseBeamModel>())
                .Where(b => b != null)
                .Select(b => new TransverseBeamModel
                {
                    XOnMain_m = b.XOnMain_m,
                    Side = b.Side,
                    Length_m = b.Length_m,
                    ReactionShareToMain = b.ReactionShareToMain
                })
                .ToList();

            List<GlobalDistSeg> globalDists;
            List<GlobalPointLoad> globalPts;

            // Generate works on the global X axis of length totalLength. Null outputs are replaced
            // with empty lists because the direct loads below are appended into these same lists,
            // so calculator and direct contributions are processed together from here on.
            FloorToBeamLoadCalculator.Generate(calcSlabs, tx, totalLength, out globalDists, out globalPts);

            if (globalDists == null)
            {
                globalDists = new List<GlobalDistSeg>();
            }

            if (globalPts == null)
            {
                globalPts = new List<GlobalPointLoad>();
            }

            // 1) OBCIĄŻENIA SKUPIONE WPROST NA BELKĘ GŁÓWNĄ
            AppendFloorPointLoadsAsGlobalPointLoads(
                _floorPointLoads,
                uniqueHostSlabs,
                totalLength,
                globalPts);

            // 2) OBCIĄŻENIA LINIOWE WPROST NA BELKĘ GŁÓWNĄ
            AppendFloorLineLoadsAsGlobalLoads(
                _floorLineLoads,
                uniqueHostSlabs,
                totalLength,
                globalDists,
                globalPts);

            // 3) OBCIĄŻENIA OBSZAROWE WPROST NA BELKĘ GŁÓWNĄ
            AppendFloorAreaLoadsAsGlobalDistributedLoads(
                _floorAreaLoads,
                uniqueHostSlabs,
                totalLength,
                globalDists,
                ImportedSlabSnapTol_m);

            // 4) SEGMENTY ROZKŁADANE
            List<DistLoadInput> newDist = new List<DistLoadInput>();
            List<PointLoadInput> newPts = new List<PointLoadInput>();

            // starts is zero-based while span numbers are one-based, so span bi begins at
            // starts[bi - 1].
            List<double> starts = BuildSpanStarts(spanLens);

            for (int i = 0; i < globalDists.Count; i++)
            {
                GlobalDistSeg gd = globalDists[i];
                if (gd == null)
                {
                    continue;
                }

                // Ends are clamped to [0, totalLength] and, if reversed, swapped together with
                // their intensities, so each intensity stays with its end. E.g. X0=6, X1=2, q0=1,
                // q1=3 becomes 2→6 with 3→1. Segments shorter than 1e-9 after clamping are
                // skipped.
                double x0 = ClampL(gd.X0_m, 0.0, totalLength);
                double x1 = ClampL(gd.X1_m, 0.0, totalLength);
                double q0 = gd.Q0_kNpm;
                double q1 = gd.Q1_kNpm;

                if (x1 < x0)
                {
                    Swap(ref x0, ref x1);
                    Swap(ref q0, ref q1);
                }

                if (x1 <= x0 + 1e-9)
                {
                    continue;
                }

                string baseType = NormalizeBaseType(gd.Type);

                SplitGlobalLinearDistIntoSpans(
                    spanLens,
                    starts,
                    x0,
                    x1,
                    q0,
                    q1,
                    baseType,
                    newDist);
            }

            // 5) OBCIĄŻENIA SKUPIONE
            for (int i = 0; i < globalPts.Count; i++)
            {
                GlobalPointLoad gp = globalPts[i];
                if (gp == null)
                {
                    continue;
                }

                // The global X is clamped, mapped to a one-based span, and made local to that
                // span, clamped to its length; an index outside 1..spanLens.Count drops the load.
                // E.g. spans 4 m and 6 m with starts 0 and 4, X=5 m in span 2 gives local X = 5 −
                // 4 = 1 m.
                double XG = ClampL(gp.X_m, 0.0, totalLength);
                int bi = FindSpanIndex(spanLens, starts, XG);

                if (bi < 1 || bi > spanLens.Count)
                {
                    continue;
                }

                double beamLocalX = XG - starts[bi - 1];
                beamLocalX = ClampL(beamLocalX, 0.0, spanLens[bi - 1]);

                string baseType = NormalizeBaseType(gp.Type);

                newPts.Add(new PointLoadInput
                {
                    Beam = bi,
                    X = beamLocalX,
                    PkN = gp.P_kN,
                    Type = baseType,
                    CaseKey = BuildSpanKeyPreferActiveCase(baseType, bi),
                    Origin = LoadOrigin.AutoGeneratedFloor
                });
            }

            // Sumuj nachodzące na siebie obciążenia
            newDist = SumDistributedLoadsByOverlap(newDist, 1e-6);
            // Post-processing runs in a fixed order: summing overlaps within 1e-6, merging
            // collinear segments, simplifying runs, then converting to UDLs, each step working on
            // the previous step's list.
            newPts = SumPointLoadsSameX(newPts, 1e-6);

            // wyrównaj tylko kolinearne segmenty ciągłe
            newDist = MergeColinearSpanDist(newDist);

            newDist = SimplifySpanDistRuns(newDist);

            // 6) Stałe obciążenia na całym przęśle zamieniamy na proste UDL
            List<double> spanLensForConvert = spanLens;
            // The call returns the distributed loads that stay in newDist and passes the converted
            // ones out through autoUdl. Only the returned newDist entries are added as distributed
            // inputs.
            newDist = ConvertFullSpanConstantDistToSimpleUdl(
                spanLensForConvert,
                newDist,
                out List<SimpleUdlInput> autoUdl,
                tol: 1e-6);

            // Summing UDLs uses a tighter tolerance of 1e-9, unlike the 1e-6 of the other merges.
            autoUdl = SumSimpleUdls(autoUdl, 1e-9);

            autoUdl = CollapseSimpleUdlsToWholeBeam(spanLensForConvert, autoUdl, tol: 1e-6);

            // 6b) Usuń wcześniej wygenerowane obciążenia stropowe dla przypadków G / Q / S,
            // żeby powtórne "Apply" ich nie dublowało.
            if (replaceLoadsForSameGeneratedCaseKeys)
            {
                // Removal runs after the new loads are built but before they are added, so the
                // loads just computed are never removed; G, Q and S are matched
                // case-insensitively.
                HashSet<string> positiveCaseKeys = new HashSet<string>(
                    new[] { "G", "Q", "S" },
                    StringComparer.OrdinalIgnoreCase);

                RemoveExistingGeneratedFloorLoads(positiveCaseKeys);
            }

            // 7) DODAJ NOWE OBCIĄŻENIA
            for (int i = 0; i < newDist.Count; i++)
            {
                // New loads are appended to the existing lists; with the flag false, loads from an
                // earlier run remain and the new ones add to them.
                _distLoadInputs.Add(newDist[i]);
            }

            for (int i = 0; i < newPts.Count; i++)
            {
                _pointLoadInputs.Add(newPts[i]);
            }

            for (int i = 0; i < autoUdl.Count; i++)
            {
                _simpleUdlInputs.Add(autoUdl[i]);
            }

            // 8) Odśwież filtr / rysunek
            ApplyLoadsFilterNowOrDefer();
            // Both sketches are redrawn after the filter refresh. Recalculation is requested only
            // when the auto-update box exists and is checked, while the design update runs in
            // every case.
            RedrawBeamSketch();
            Redraw(false);

            if (AutoUpdateCheckBox != null)
            {
                // IsChecked is a nullable bool, so comparing with true treats an indeterminate box
                // as unchecked.
                if (AutoUpdateCheckBox.IsChecked == true)
                {
                    RequestAutoRecalc();
                }
            }

            PerformDesignUpdate(false);
        }

        private void ApplyLiveFloorEditorFromWindow(FloorToBeamLoadsWindow win)
        {
            // The _isApplyingFloorEditorLiveUpdate flag blocks reentry: a call that arrives while
            // an update is running, for example from a collection-change handler, returns at once
            // and does nothing.
            if (win == null || _isApplyingFloorEditorLiveUpdate)
            {
                return;
            }

            _isApplyingFloorEditorLiveUpdate = true;
            try
            {
                // Each collection is cleared and refilled with the window's output items by
                // reference, so the main model holds the same objects as the editor. Generation
                // then runs with replacement so earlier G/Q/S floor loads are not doubled.
                _floorSlabs.Clear();
                foreach (FloorSlabModel s in win.OutputSlabs)
                {
                    _floorSlabs.Add(s);
                }

                _floorTransverseBeams.Clear();
                foreach (TransverseBeamModel b in win.OutputTransverseBeams)
                {
                    _floorTransverseBeams.Add(b);
                }

                _floorPointLoads.Clear();
                foreach (FloorPointLoadModel p in win.OutputPointLoads)
                {
                    _floorPointLoads.Add(p);
                }

                _floorLineLoads.Clear();
                foreach (FloorLineLoadModel l in win.OutputLineLoads)
                {
                    _floorLineLoads.Add(l);
                }

                _floorAreaLoads.Clear();
                foreach (FloorAreaLoadModel a in win.OutputAreaLoads)
                {
                    _floorAreaLoads.Add(a);
                }

                ApplyFloorModelToLoads(true);
            }
            finally
            {
                // Resetting in finally keeps a thrown exception from blocking all later live
                // updates.
                _isApplyingFloorEditorLiveUpdate = false;
            }
        }

        private void AppendFloorPointLoadsAsGlobalPointLoads(
            IEnumerable<FloorPointLoadModel> floorPointLoads,
            IEnumerable<FloorSlabModel> floorSlabs,
            double totalLength_m,
            List<GlobalPointLoad> globalPts)
        {
            // For each point load: find the host slab on the same side and project the load onto
            // the main beam to get X and a share alphaMain. Scale that share by the distribution
            // factor and add one global point load per nonzero G, Q or S component. Loads without
            // a host or whose projection fails are skipped.
            if (globalPts == null)
            {
                return;
            }

            if (floorPointLoads == null)
            {
                return;
            }

            // Deduplication runs again here; on a list that is already unique it only makes fresh
            // copies.
            List<FloorSlabModel> slabs = BuildUniqueHostSlabList(floorSlabs);

            foreach (FloorPointLoadModel pl in floorPointLoads)
            {
                if (pl == null)
                {
                    continue;
                }

                FloorSlabModel host = FindHostSlabForPointLoad(pl, slabs);
                if (host == null)
                {
                    continue;
                }

                double xMain;
                double alphaMain;

                if (!TryProjectPointLoadToMainBeam(
                        host,
                        pl.X,
                        pl.Y,
                        totalLength_m,
                        out xMain,
                        out alphaMain))
                {
                    continue;
                }

                // A distribution factor of zero or less counts as 1.0. E.g. alphaMain 0.75 with
                // factor 0.5 gives 0.375, so Gk = 10 kN adds G 3.75 kN. The factor has no upper
                // limit here.
                double dist = pl.DistributionFactor > 0.0 ? pl.DistributionFactor : 1.0;
                alphaMain *= dist;

                // Components with magnitude up to 1e-9 kN are skipped; negative values pass and
                // give negative point loads.
                if (Math.Abs(pl.Gk_kN) > 1e-9)
                {
                    globalPts.Add(new GlobalPointLoad
                    {
                        X_m = xMain,
                        P_kN = pl.Gk_kN * alphaMain,
                        Type = "G"
                    });
                }

                if (Math.Abs(pl.Qk_kN) > 1e-9)
                {
                    globalPts.Add(new GlobalPointLoad
                    {
                        X_m = xMain,
                        P_kN = pl.Qk_kN * alphaMain,
                        Type = "Q"
                    });
                }

                if (Math.Abs(pl.Sk_kN) > 1e-9)
                {
                    globalPts.Add(new GlobalPointLoad
                    {
                        X_m = xMain,
                        P_kN = pl.Sk_kN * alphaMain,
                        Type = "S"
                    });
                }
            }
        }

        private FloorSlabModel FindHostSlabForPointLoad(FloorPointLoadModel pl, List<FloorSlabModel> slabs)
        {
            // Searches from the last slab to the first, so where slabs of the load's side overlap,
            // the later one in the list wins; slabs on the other side are ignored.
            if (pl == null || slabs == null || slabs.Count == 0)
            {
                return null;
            }

            Point p = new Point(pl.X, pl.Y);

            for (int i = slabs.Count - 1; i >= 0; i--)
            {
                FloorSlabModel s = slabs[i];
                if (s == null || s.Poly == null || s.Poly.Count < 3)
                {
                    continue;
                }

                if (s.Side != pl.Side)
                {
                    continue;
                }

                if (IsPointInsidePolygon2D(p, s.Poly))
                {
                    return s;
                }
            }

            return null;
        }

        private bool TryProjectPointLoadToMainBeam(
            FloorSlabModel host,
            double x,
            double y,
            double totalLength_m,
            out double xProj,
            out double alphaMain)
        {
            // Treats the main beam as the X axis. The clamped load X cuts the slab polygon along a
            // vertical line, and the far edge on that line sets the lever arm. The main beam's
            // share is the distance from the load to that edge over the full distance from the
            // beam to that edge.
            xProj = 0.0;
            alphaMain = 0.0;

            if (host == null || host.Poly == null || host.Poly.Count < 3)
            {
                return false;
            }

            // Clamping means a load beyond the beam's ends is projected at the nearest end.
            xProj = ClampL(x, 0.0, totalLength_m);

            List<double> yCuts = new List<double>();

            for (int i = 0; i < host.Poly.Count; i++)
            {
                Point a = host.Poly[i];
                Point b = host.Poly[(i + 1) % host.Poly.Count];

                double yCut;
                if (TryIntersectSegmentWithVerticalLine_Floor(a, b, xProj, out yCut))
                {
                    yCuts.Add(yCut);
                }
            }

            // dodaj wierzchołki dokładnie na linii X
            for (int i = 0; i < host.Poly.Count; i++)
            {
                if (Math.Abs(host.Poly[i].X - xProj) <= 1e-9)
                {
                    yCuts.Add(host.Poly[i].Y);
                }
            }

            // No cut means the vertical line misses the polygon, and the load is skipped.
            if (yCuts.Count == 0)
            {
                return false;
            }

            double lenA;
            double lenB;

            // Left slabs are measured towards positive Y up to the highest cut, other sides
            // towards negative Y down to the lowest cut. E.g. Left, y = 1, cuts at 0 and 4: lenA =
            // 1, lenB = 3, alphaMain = 3/4 = 0.75.
            if (host.Side == FloorSide.Left)
            {
                double yMax = yCuts.Max();

                lenA = Math.Max(0.0, y);        // od belki głównej do obciążenia
                lenB = Math.Max(0.0, yMax - y); // od obciążenia do krawędzi płyty
            }
            else
            {
                double yMin = yCuts.Min();

                lenA = Math.Max(0.0, -y);       // od belki głównej do obciążenia
                lenB = Math.Max(0.0, y - yMin); // od obciążenia do krawędzi płyty
            }

            // Math.Max keeps both lengths non-negative, so a load past the far edge gets lenB = 0
            // and alphaMain = 0; a zero total (load on the beam at the edge) fails, and the final
            // clamp keeps alphaMain within [0, 1].
            double lenTotal = lenA + lenB;
            if (lenTotal <= 1e-12)
            {
                return false;
            }

            alphaMain = lenB / lenTotal;
            alphaMain = ClampL(alphaMain, 0.0, 1.0);
            return true;
        }

        private static bool IsPointInsidePolygon2D(Point p, IList<Point> poly)
        {
            // Even-odd ray casting: each edge whose ends straddle the point's Y is crossed at some
            // X, and a crossing to the right of the point flips inside. The straddle test
            // short-circuits first, so horizontal edges never reach the division by pj.Y − pi.Y.
            // Concave outlines work, and points exactly on an edge may fall either way.
            if (poly == null || poly.Count < 3)
            {
                return false;
            }

            bool inside = false;

            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                Point pi = poly[i];
                Point pj = poly[j];

                bool intersect =
                    ((pi.Y > p.Y) != (pj.Y > p.Y)) &&
                    (p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X);

                if (intersect)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        private static List<FloorSlabModel> BuildUniqueHostSlabList(IEnumerable<FloorSlabModel> slabs)
        {
            // Keeps the first slab for each geometry key and returns fresh copies in first-seen
            // order. Type is forced to G and surface load to zero, so these copies serve only as
            // host geometry. LoadSetName and SlabPropName are kept, unlike in the calculation
            // clone.
            List<FloorSlabModel> result = new List<FloorSlabModel>();
            if (slabs == null)
            {
                return result;
            }

            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (FloorSlabModel s in slabs)
            {
                if (s == null || s.Poly == null || s.Poly.Count < 3)
                {
                    continue;
                }

                string key = BuildFloorSlabGeometryKey(s);
                // An empty key from a degenerate slab is rejected, and seen.Add returns false for
                // a key already met, so later duplicates are skipped.
                if (string.IsNullOrWhiteSpace(key) || !seen.Add(key))
                {
                    continue;
                }

                result.Add(new FloorSlabModel
                {
                    Side = s.Side,
                    ShareToMain = s.ShareToMain,
                    TransferMode = s.TransferMode,
                    LoadSetName = s.LoadSetName,
                    SlabPropName = s.SlabPropName,
                    Type = "G",
                    SurfaceLoad_kNpm2 = 0.0,
                    Poly = s.Poly.Select(p => new Point(p.X, p.Y)).ToList()
                });
            }

            return result;
        }
    }
}
