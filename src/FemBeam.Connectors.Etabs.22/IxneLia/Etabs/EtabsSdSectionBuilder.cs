/*
 * Builds steel Section Designer sections in an ETABS model by turning HK or HSQ profile strings,
 * HSQ or HATT parameter objects, or ready-made plate lists into rectangular plates in millimetres,
 * then writing them as rows of the model's Section Designer header and steel-plate database
 * tables. Each public entry point opens an SdBatch, queues one or more sections and calls Apply
 * inside a using block. The SdBatch constructor switches thread cultures to nb-NO and model units
 * to kN/mm/C, finds the two tables by keyword search and loads them into in-memory buffers.
 * Queuing removes any rows with the same section name and appends new ones, Apply writes both
 * buffers back and commits them once, and Dispose restores the saved units and cultures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ETABSv1;
using IxneLia.Common;

namespace IxneLia.Etabs
{
    public static class EtabsSdSectionBuilder
    {
        /// <summary>
        /// Shared by SdNum and SdBatch, so numbers written into table cells use the same decimal
        /// separator as the thread culture that is active while a batch is open.
        /// </summary>
        private static readonly CultureInfo SdCulture = new CultureInfo("nb-NO"); // comma-decimals

        /// <summary>
        /// One section for CreateCustomSectionsBatch; its plates are written as given, so their
        /// coordinates and sizes are read by ETABS in the mm units the batch sets.
        /// </summary>
        internal sealed class CustomSectionRequest
        {
            public string SectionName { get; set; }
            public string MaterialName { get; set; }
            public List<SdPlate> Plates { get; set; }
        }

        /// <summary>
        /// Writes at most three decimals, drops trailing zeros and uses a comma separator: 12.5
        /// gives "12,5", 7.0 gives "7", 0.12345 gives "0,123".
        /// </summary>
        private static string SdNum(double v)
        {
            return v.ToString("0.###", SdCulture);
        }

        /// <summary>
        /// The using block disposes the batch even when parsing or Apply throws, so the model's
        /// units and the thread cultures are restored in every case.
        /// </summary>
        public static void CreateSectionDesigner(cSapModel sapModel, string sectionName, string steelMaterial, string profileString)
        {
            if (sapModel == null) throw new ArgumentNullException(nameof(sapModel));

            using (var batch = new SdBatch(sapModel))
            {
                batch.QueueSection(sectionName, steelMaterial, profileString);
                batch.Apply();
            }
        }

        /// <summary>
        /// Create Section Designer HSQ from extracted HsqParams.
        /// Outer heights aligned, webs span between flanges, outer web width = Ts.
        /// </summary>
        public static void CreateSectionDesignerFromHsqParams(cSapModel sapModel, string sectionName, string steelMaterial, HsqParams p)
        {
            if (sapModel == null) throw new ArgumentNullException(nameof(sapModel));
            if (p == null) throw new ArgumentNullException(nameof(p));

            // Plates are built before the batch opens, so invalid parameters throw before any
            // units or cultures are changed.
            var plates = BuildPlatesFromHsqParams(p);

            using (var batch = new SdBatch(sapModel))
            {
                batch.QueueSectionFromPlates(sectionName, steelMaterial, plates);
                batch.Apply();
            }
        }

        /// <summary>
        /// Follows the same flow as the HSQ overload, but the plate geometry comes from the HATT
        /// builder, which converts metres to mm.
        /// </summary>
        public static void CreateSectionDesignerFromHattParams(cSapModel sapModel, string sectionName, string steelMaterial, HattParams p)
        {
            if (sapModel == null) throw new ArgumentNullException(nameof(sapModel));
            if (p == null) throw new ArgumentNullException(nameof(p));

            var plates = BuildPlatesFromHattParams(p);

            using (var batch = new SdBatch(sapModel))
            {
                batch.QueueSectionFromPlates(sectionName, steelMaterial, plates);
                batch.Apply();
            }
        }

        /// <summary>
        /// Filters the requests, then queues every remaining section into a single batch, so each
        /// table is read once, written once and committed with one ApplyEditedTables call.
        /// </summary>
        internal static void CreateCustomSectionsBatch(cSapModel sapModel, IEnumerable<CustomSectionRequest> requests)
        {
            if (sapModel == null) throw new ArgumentNullException(nameof(sapModel));
            if (requests == null) return;

            var items = new List<CustomSectionRequest>();
            // Names are compared trimmed and case-insensitively, so only the first request for a
            // name is kept. A first request with null or empty plates still takes its name here
            // and is then skipped at the plate check. Names that differ only by x versus * pass
            // this check, because NormalizeSectionName later maps them to one name, and the later
            // request's rows replace the earlier ones.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in requests)
            {
                if (r == null || string.IsNullOrWhiteSpace(r.SectionName)) continue;
                if (!names.Add(r.SectionName.Trim())) continue;
                items.Add(r);
            }

            // Returning here, before SdBatch is created, leaves the model units and thread
            // cultures untouched when there is nothing to write.
            if (items.Count == 0) return;

            using (var batch = new SdBatch(sapModel))
            {
                for (var i = 0; i < items.Count; i++)
                {
                    var r = items[i];
                    var plates = r.Plates;
                    if (plates == null || plates.Count == 0) continue;
                    batch.QueueSectionFromPlates(r.SectionName, r.MaterialName, plates);
                }

                batch.Apply();
            }
        }

        // ----------------------------
        // Profile parsing
        // ----------------------------

        public struct HkDims
        {
            /// <summary>
            /// TryParseHk fills these in string order H-S-T*B-C. BuildHkAsPlates uses H as overall
            /// height, T as the thickness of both flange plates, B as flange width, S as web
            /// thickness and C as the inset of each web's outer face from the flange edge.
            /// </summary>
            public double H, S, T, B, C;
        }

        /// <summary>
        /// Accepts "HK" followed by H-S-T*B-C, with either comma or dot decimals:
        /// "HK400-10-20*300-15" gives H=400, S=10, T=20, B=300, C=15. Parts after the fourth are
        /// ignored. On failure d may hold the fields that were already parsed.
        /// </summary>
        public static bool TryParseHk(string hk, out HkDims d)
        {
            d = default(HkDims);
            if (string.IsNullOrWhiteSpace(hk)) return false;

            hk = hk.Trim();
            if (!hk.StartsWith("HK", StringComparison.OrdinalIgnoreCase)) return false;
            hk = hk.Substring(2);

            // The hyphen separates the parts, so a value cannot carry a minus sign, and fewer than
            // four parts fails.
            var parts = hk.Split(new[] { '-' });
            if (parts.Length < 4) return false;

            if (!TryD(parts[0], out d.H)) return false;
            if (!TryD(parts[1], out d.S)) return false;

            var tb = parts[2].Split(new[] { '*' });
            if (tb.Length != 2) return false;
            if (!TryD(tb[0], out d.T)) return false;
            if (!TryD(tb[1], out d.B)) return false;

            if (!TryD(parts[3], out d.C)) return false;
            // C is parsed but not sign-checked; only H, S, T and B must be positive.
            return d.H > 0 && d.S > 0 && d.T > 0 && d.B > 0;
        }

        /// <summary>
        /// t1/b1 are the top flange thickness and width and t2/b2 are those of the bottom flange.
        /// HasC tells a parsed c apart from the default zero.
        /// </summary>
        public struct HsqDims
        {
            public double H;
            public double S;
            public double t1;
            public double b1;
            public double t2;
            public double b2;
            public double c;      // optional
            public bool HasC;
        }

        /// <summary>
        /// Accepts "HSQ" followed by H*S-t1*b1-t2*b2 and an optional -c, for example
        /// "HSQ500*12-25*400-30*500-5". A fourth part that does not parse is ignored and leaves
        /// HasC false, instead of failing.
        /// </summary>
        public static bool TryParseHsq(string hsq, out HsqDims d)
        {
            d = default(HsqDims);
            if (string.IsNullOrWhiteSpace(hsq)) return false;

            hsq = hsq.Trim();
            if (!hsq.StartsWith("HSQ", StringComparison.OrdinalIgnoreCase)) return false;
            hsq = hsq.Substring(3);

            var parts = hsq.Split(new[] { '-' });
            if (parts.Length < 3) return false;

            var hs = parts[0].Split(new[] { '*' });
            if (hs.Length != 2) return false;
            if (!TryD(hs[0], out d.H)) return false;
            if (!TryD(hs[1], out d.S)) return false;

            var t1b1 = parts[1].Split(new[] { '*' });
            if (t1b1.Length != 2) return false;
            if (!TryD(t1b1[0], out d.t1)) return false;
            if (!TryD(t1b1[1], out d.b1)) return false;

            var t2b2 = parts[2].Split(new[] { '*' });
            if (t2b2.Length != 2) return false;
            if (!TryD(t2b2[0], out d.t2)) return false;
            if (!TryD(t2b2[1], out d.b2)) return false;

            if (parts.Length >= 4 && TryD(parts[3], out var cVal))
            {
                d.c = cVal;
                d.HasC = true;
            }

            return d.H > 0 && d.S > 0 && d.t1 > 0 && d.b1 > 0 && d.t2 > 0 && d.b2 > 0;
        }

        /// <summary>
        /// Commas are turned into dots before an invariant parse, so "12,5" and "12.5" both give
        /// 12.5. A thousands separator is read as a decimal point: "1,200" gives 1.2.
        /// NumberStyles.Float also accepts exponents and a leading sign.
        /// </summary>
        private static bool TryD(string s, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        // ----------------------------
        // Profile -> SD plates (mm)
        // ----------------------------

        internal struct SdPlate
        {
            /// <summary>
            /// A rectangle placed by its centre. Builders use Angle 0 for flanges and 90 for webs,
            /// so a web's Width is its vertical length and its Thickness is its horizontal size.
            /// </summary>
            public string ShapeName;
            public double XCenter;
            public double YCenter;
            public double Angle;
            public double Width;     // along local plate X (before rotation)
            public double Thickness; // across local plate Y (before rotation)
        }

        /// <summary>
        /// Places the bottom flange underside at y=0 and the top flange top face at y=H, with both
        /// webs filling the clear height between them. With H=400, T=20, B=300, S=10 and C=15:
        /// Hw=360, yBot=10, yTop=390, yWeb=200 and xOuter=150-15-5=130, so the web outer faces sit
        /// at ±135, which is 15 in from the flange edges.
        /// </summary>
        private static List<SdPlate> BuildHkAsPlates(HkDims d)
        {
            double B = d.B;
            // When 2T is at least H, the clamp gives the webs zero height instead of a negative
            // one, and no exception is raised.
            double Hw = Math.Max(0.0, d.H - 2.0 * d.T);

            double yBot = d.T / 2.0;
            double yTop = d.H - d.T / 2.0;
            double yWeb = d.T + Hw / 2.0;

            // web centers at +/-(B/2 - C - S/2) about the X=0 centerline
            double xOuter = B / 2.0 - d.C - d.S / 2.0;
            // Negative means the two webs would cross the centreline.
            if (xOuter < 0) throw new InvalidOperationException("Invalid HK dims: B/2 - C - S/2 < 0.");

            return new List<SdPlate>
            {
                new SdPlate { ShapeName="HK_BOT",   XCenter=0,        YCenter=yBot, Angle=0,  Width=B,  Thickness=d.T },
                new SdPlate { ShapeName="HK_TOP",   XCenter=0,        YCenter=yTop, Angle=0,  Width=B,  Thickness=d.T },
                new SdPlate { ShapeName="HK_WEB_L", XCenter=-xOuter,  YCenter=yWeb, Angle=90, Width=Hw, Thickness=d.S },
                new SdPlate { ShapeName="HK_WEB_R", XCenter= xOuter,  YCenter=yWeb, Angle=90, Width=Hw, Thickness=d.S },
            };
        }

        /// <summary>
        /// The bottom flange lies entirely below y=0, so H runs from its top face to the top of the
        /// top flange. With H=500, S=12, t1=25, b1=400, t2=30 and b2=500: yBot=-15, yTop=487.5,
        /// webLen=475, yMidC=237.5 and xOff=194, so the web outer faces at ±200 line up with the
        /// top flange edges. Only b2 sets the bottom flange width.
        /// </summary>
        private static List<SdPlate> BuildHsqAsPlates_Symmetric_ClearH_OuterWebWidth(HsqDims d)
        {
            // dims in mm (assumed)
            double H  = d.H;
            double S  = d.S;
            double t1 = d.t1, b1 = d.b1;
            double t2 = d.t2, b2 = d.b2;

            if (H <= 0 || S <= 0 || t1 <= 0 || t2 <= 0 || b1 <= 0 || b2 <= 0)
                throw new InvalidOperationException("Invalid HSQ dims (non-positive).");

            // optional 'c' shifts the section horizontally
            double xC = d.HasC ? d.c : 0.0;

            double yBot = -t2 / 2.0;
            double yTop =  H - t1 / 2.0;

            // webs: length H-t1 (up to top flange underside), centered at half that length
            double webLen = H - t1;
            if (webLen <= 0) throw new InvalidOperationException("Invalid HSQ dims: webLen=H-t1 <= 0.");

            double yMidC = webLen / 2.0;

            // xOff + S/2 = b1/2, so each web's outer face is flush with an edge of the top flange.
            double xOff = (b1 / 2.0) - (S / 2.0);
            if (xOff < 0) throw new InvalidOperationException("Invalid HSQ dims: Bt/2 - Ts/2 < 0.");

            double topWidth = b1;
            double botWidth = b2;

            return new List<SdPlate>
            {
                new SdPlate { ShapeName="HSQ_BOT",   XCenter=xC,         YCenter=yBot, Angle=0,  Width=botWidth, Thickness=t2 },
                new SdPlate { ShapeName="HSQ_TOP",   XCenter=xC,         YCenter=yTop, Angle=0,  Width=topWidth, Thickness=t1 },

                // web thickness is Ts, width is along local X direction then rotated
                new SdPlate { ShapeName="HSQ_WEB_L", XCenter=xC - xOff, YCenter=yMidC, Angle=90, Width=webLen, Thickness=S },
                new SdPlate { ShapeName="HSQ_WEB_R", XCenter=xC + xOff, YCenter=yMidC, Angle=90, Width=webLen, Thickness=S },
            };
        }

        /// <summary>
        /// Converts every HattParams length from metres to mm by multiplying by 1000. The bottom
        /// flange sits below y=0 and the top flange top face at H, the webs run from y=0 up to H-D,
        /// and the top flange fills the gap between the inner web faces.
        /// </summary>
        private static List<SdPlate> BuildHattAsPlates_MetersToMm(HattParams p)
        {
            double Bt = p.Bt * 1000.0;
            double Bb = p.Bb * 1000.0;
            double H  = p.H  * 1000.0;
            double D  = p.D  * 1000.0;

            double Ttf = p.Ttf * 1000.0;
            double Tbf = p.Tbf * 1000.0;
            double Ts1 = p.Ts1 * 1000.0;
            double Ts2 = p.Ts2 * 1000.0;

            double C1 = p.C1 * 1000.0;
            double C2 = p.C2 * 1000.0;

            // D may be zero, which makes the webs reach y=H beside the top flange. C1 and C2 are
            // not sign-checked.
            if (Bt <= 0 || Bb <= 0 || H <= 0 || D < 0 || Ttf <= 0 || Tbf <= 0 || Ts1 <= 0 || Ts2 <= 0)
                throw new InvalidOperationException("Invalid HATT params (non-positive).");

            // Section centered at X=0
            double xBotL = -Bb / 2.0;
            double yBot  = -Tbf / 2.0;

            double yTop  =  H - (Ttf / 2.0);
            // The web centre is half of the span 0..H-D.
            double yWeb  =  (H - D) / 2.0;
            double hWeb  =  (H - D);
            if (hWeb <= 0) throw new InvalidOperationException("Invalid HATT params: (H - D) must be > 0.");

            // Web outer faces set in from the bottom flange edges by C1 / C2
            double xWL = xBotL + C1 + Ts1 / 2.0;
            // Each web's outer face is C1 or C2 in from its bottom flange edge. With Bb=600,
            // C1=C2=50 and Ts1=Ts2=10: xWL=-300+50+5=-245 and xWR=300-50-5=245.
            double xWR = (Bb / 2.0 - C2) - Ts2 / 2.0;

            // Top flange spans between the inner web faces
            double btEff = (xWR - Ts2 / 2.0) - (xWL + Ts1 / 2.0);
            if (btEff <= 0) throw new InvalidOperationException("Invalid HATT params: BtEff = (xInnerR - xInnerL) <= 0.");

            // Midpoint of the two inner web faces. In the symmetric example, btEff=240-(-240)=480
            // and xTopL=0. With C2=70 instead, xWR=225, the inner faces are at -240 and 220,
            // btEff=460 and the top flange shifts to xTopL=-10.
            double xTopL = 0.5 * ((xWL + Ts1 / 2.0) + (xWR - Ts2 / 2.0));

            return new List<SdPlate>
            {
                new SdPlate { ShapeName="HATT_BOT",   XCenter=0,    YCenter=yBot, Angle=0,  Width=Bb,   Thickness=Tbf },
                new SdPlate { ShapeName="HATT_TOP",   XCenter=xTopL,YCenter=yTop, Angle=0,  Width=btEff, Thickness=Ttf },
                new SdPlate { ShapeName="HATT_WEB_L", XCenter=xWL,  YCenter=yWeb, Angle=90, Width=hWeb,  Thickness=Ts1 },
                new SdPlate { ShapeName="HATT_WEB_R", XCenter=xWR,  YCenter=yWeb, Angle=90, Width=hWeb,  Thickness=Ts2 },
            };
        }

        internal static List<SdPlate> BuildPlatesFromHsqParams(HsqParams p)
        {
            // Maps the metre-based HsqParams to mm (Tt/Bt to the top flange, Tb/Bb to the bottom)
            // with no horizontal offset, so the HSQ builder's checks apply unchanged.
            var dims = new HsqDims
            {
                H  = p.H  * 1000.0,
                S  = p.S  * 1000.0,
                t1 = p.Tt * 1000.0,
                b1 = p.Bt * 1000.0,
                t2 = p.Tb * 1000.0,
                b2 = p.Bb * 1000.0,
                HasC = false
            };
            return BuildHsqAsPlates_Symmetric_ClearH_OuterWebWidth(dims);
        }

        internal static List<SdPlate> BuildPlatesFromHattParams(HattParams p)
        {
            return BuildHattAsPlates_MetersToMm(p);
        }

        // ----------------------------
        // Batch implementation (one table I/O per operation)
        // ----------------------------

        private struct PresentUnitsSnapshot
        {
            public eForce Force;
            public eLength Length;
            public eTemperature Temp;
            /// <summary>
            /// False when the read failed or threw, which makes RestorePresentUnitsSafe do nothing.
            /// </summary>
            public bool IsValid;
        }

        /// <summary>
        /// Any non-zero return or exception yields a snapshot with IsValid false. The batch still
        /// continues, but the original units are then not restored.
        /// </summary>
        private static PresentUnitsSnapshot GetPresentUnitsSafe(cSapModel sapModel)
        {
            var snap = new PresentUnitsSnapshot();
            try
            {
                eForce force = eForce.kN;
                eLength length = eLength.mm;
                eTemperature temp = eTemperature.C;
                int ret = sapModel.GetPresentUnits_2(ref force, ref length, ref temp);
                if (ret == 0)
                {
                    snap.Force = force;
                    snap.Length = length;
                    snap.Temp = temp;
                    snap.IsValid = true;
                }
            }
            catch
            {
                // ignore
            }
            return snap;
        }

        /// <summary>
        /// Unlike the read and the restore, this throws on failure, because every plate number
        /// written later assumes mm.
        /// </summary>
        private static void SetPresentUnitsMmSafe(cSapModel sapModel)
        {
            int ret = sapModel.SetPresentUnits_2(eForce.kN, eLength.mm, eTemperature.C);
            if (ret != 0)
                throw new InvalidOperationException("SetPresentUnits_2(kN,mm,C) failed. ret=" + ret);
        }

        /// <summary>
        /// Errors are swallowed, so Dispose cannot throw from here.
        /// </summary>
        private static void RestorePresentUnitsSafe(cSapModel sapModel, PresentUnitsSnapshot snap)
        {
            if (!snap.IsValid) return;
            try { sapModel.SetPresentUnits_2(snap.Force, snap.Length, snap.Temp); } catch { }
        }

        /// <summary>
        /// Holds the Section Designer header and steel-plate tables in memory between construction
        /// and Apply. It also sets the app-domain default cultures, which affect threads started
        /// while it is open. The expected order is construct, any number of Queue calls, Apply,
        /// then Dispose.
        /// </summary>
        public sealed class SdBatch : IDisposable
        {
            private readonly cSapModel _sap;
            /// <summary>
            /// The group passed when loading each table for editing.
            /// </summary>
            private readonly string _groupName = "All";
            /// <summary>
            /// Snapshots taken before any change, which Dispose puts back.
            /// </summary>
            private readonly PresentUnitsSnapshot _units0;
            private readonly CultureInfo _c0;
            private readonly CultureInfo _ui0;
            private readonly CultureInfo _def0;
            private readonly CultureInfo _defui0;

            // Detected tables
            private readonly string _tableSdHeader;
            /// <summary>
            /// Keys found by keyword search over the model's available tables.
            /// </summary>
            private readonly string _tableSteelPlate;

            // In-memory tables
            private readonly TableBuffer _bufHeader;
            /// <summary>
            /// Every existing row plus the queued ones, kept row-major until Apply writes them
            /// back.
            /// </summary>
            private readonly TableBuffer _bufPlate;

            // Field indices
            private readonly int _h_iName;
            /// <summary>
            /// Column positions in the loaded tables; -1 means the column was not found, which is
            /// allowed only for Color and ZOrder.
            /// </summary>
            private readonly int _h_iBaseMat;
            private readonly int _h_iDesignType;
            private readonly int _h_iColor;

            private readonly int _p_iSectionType;
            private readonly int _p_iSectionName;
            private readonly int _p_iShapeName;
            private readonly int _p_iMat;
            private readonly int _p_iXCenter;
            private readonly int _p_iYCenter;
            private readonly int _p_iRotation;
            private readonly int _p_iWidth;
            private readonly int _p_iThickness;
            private readonly int _p_iColor;
            private readonly int _p_iZOrder;

            public SdBatch(cSapModel sapModel)
            {
                _sap = sapModel ?? throw new ArgumentNullException(nameof(sapModel));

                // Cultures are saved before the try block, so the Dispose call in the catch always
                // has valid values to restore. If a failure happens before the units are read,
                // _units0 stays invalid and the unit restore is skipped.
                _c0 = Thread.CurrentThread.CurrentCulture;
                _ui0 = Thread.CurrentThread.CurrentUICulture;
                _def0 = CultureInfo.DefaultThreadCurrentCulture;
                _defui0 = CultureInfo.DefaultThreadCurrentUICulture;

                try
                {
                Thread.CurrentThread.CurrentCulture = SdCulture;
                Thread.CurrentThread.CurrentUICulture = SdCulture;
                CultureInfo.DefaultThreadCurrentCulture = SdCulture;
                CultureInfo.DefaultThreadCurrentUICulture = SdCulture;

                _units0 = GetPresentUnitsSafe(_sap);
                SetPresentUnitsMmSafe(_sap);

                // Unlocks the model so the table edits can be applied; a failure here is ignored.
                try { _sap.SetModelIsLocked(false); } catch { }

                // Tries keyword sets in order and keeps the first key found. Each call queries
                // GetAvailableTables again.
                _tableSdHeader =
                    FindFirstTableKeyContaining(_sap, "Frame Section Property Definitions", "Section Designer") ??
                    FindFirstTableKeyContaining(_sap, "Frame Section Property Definitions", "SectionDesigner") ??
                    FindFirstTableKeyContaining(_sap, "Section Designer", "Property Definitions") ??
                    FindFirstTableKeyContaining(_sap, "Frame Section", "Section Designer") ??
                    FindFirstTableKeyContaining(_sap, "Frame Section Property Definitions", "SD");

                if (string.IsNullOrWhiteSpace(_tableSdHeader))
                    throw new InvalidOperationException("Could not find SD header table. Table keys/names differ by ETABS version.");

                _tableSteelPlate =
                    FindFirstTableKeyContaining(_sap, "Section Designer Shapes", "Steel", "Plate") ??
                    FindFirstTableKeyContaining(_sap, "Section Designer", "Shapes", "Steel", "Plate") ??
                    FindFirstTableKeyContaining(_sap, "Section Designer Shapes", "Steel Plate") ??
                    FindFirstTableKeyContaining(_sap, "Steel", "Plate", "Section Designer");

                if (string.IsNullOrWhiteSpace(_tableSteelPlate))
                    throw new InvalidOperationException("Could not find SD steel plate table. Table keys/names differ by ETABS version.");

                // Both whole tables are loaded now; all later edits stay in memory until Apply.
                _bufHeader = TableBuffer.Load(_sap, _tableSdHeader, _groupName);
                _bufPlate = TableBuffer.Load(_sap, _tableSteelPlate, _groupName);

                // Find fields
                _h_iName = FindField(_bufHeader.Fields, "Name");
                _h_iBaseMat = FindField(_bufHeader.Fields, "Base Material", "BaseMaterial", "Material");
                _h_iDesignType = FindField(_bufHeader.Fields, "Design Type", "DesignType");
                _h_iColor = FindField(_bufHeader.Fields, "Color");

                if (_h_iName < 0 || _h_iBaseMat < 0 || _h_iDesignType < 0)
                    throw new InvalidOperationException("SD header table missing required fields.");

                _p_iSectionType = FindField(_bufPlate.Fields, "SectionType", "Section Type");
                _p_iSectionName = FindField(_bufPlate.Fields, "SectionName", "Section Name");
                _p_iShapeName = FindField(_bufPlate.Fields, "ShapeName", "Shape Name");
                _p_iMat = FindField(_bufPlate.Fields, "Material", "Mat");
                _p_iXCenter = FindField(_bufPlate.Fields, "XCenter", "X Center");
                _p_iYCenter = FindField(_bufPlate.Fields, "YCenter", "Y Center");
                _p_iRotation = FindField(_bufPlate.Fields, "Rotation", "Rot");
                _p_iWidth = FindField(_bufPlate.Fields, "Width");
                _p_iThickness = FindField(_bufPlate.Fields, "Thickness", "Thk");
                _p_iColor = FindField(_bufPlate.Fields, "Color");
                _p_iZOrder = FindField(_bufPlate.Fields, "ZOrder", "Z Order");

                if (_p_iSectionType < 0 || _p_iSectionName < 0 || _p_iShapeName < 0 || _p_iMat < 0 ||
                    _p_iXCenter < 0 || _p_iYCenter < 0 || _p_iRotation < 0 || _p_iWidth < 0 || _p_iThickness < 0)
                    throw new InvalidOperationException("SD steel plate table missing required fields.");
                }
                catch
                {
                    // A constructor that throws leaves the caller's using block with nothing to
                    // dispose, so units and cultures are restored here before rethrowing.
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Chooses the builder from the prefix and throws for any prefix other than HK or HSQ.
            /// A parse failure throws rather than returning false.
            /// </summary>
            public void QueueSection(string sectionName, string steelMaterial, string profileString)
            {
                if (string.IsNullOrWhiteSpace(profileString))
                    throw new ArgumentException("profileString is empty.", nameof(profileString));

                sectionName = NormalizeSectionName(sectionName);
                steelMaterial = ResolveExistingMaterialName(_sap, steelMaterial);

                // Trimming first keeps leading spaces from defeating the prefix checks.
                profileString = profileString.Trim();

                List<SdPlate> plates;
                if (profileString.StartsWith("HK", StringComparison.OrdinalIgnoreCase))
                {
                    if (!TryParseHk(profileString, out var dims))
                        throw new ArgumentException("Invalid HK string: " + profileString);

                    plates = BuildHkAsPlates(dims);
                }
                else if (profileString.StartsWith("HSQ", StringComparison.OrdinalIgnoreCase))
                {
                    if (!TryParseHsq(profileString, out var dims))
                        throw new ArgumentException("Invalid HSQ string: " + profileString);

                    plates = BuildHsqAsPlates_Symmetric_ClearH_OuterWebWidth(dims);
                }
                else
                {
                    throw new ArgumentException("Unsupported profile prefix: " + profileString);
                }

                QueueSectionFromPlates(sectionName, steelMaterial, plates);
            }

            /// <summary>
            /// Replaces the section and then appends it. The removal scans the buffer including
            /// rows queued earlier in this batch, so queuing the same name twice keeps only the
            /// last geometry.
            /// </summary>
            internal void QueueSectionFromPlates(string sectionName, string steelMaterial, List<SdPlate> plates)
            {
                if (plates == null) throw new ArgumentNullException(nameof(plates));

                sectionName = NormalizeSectionName(sectionName);
                steelMaterial = ResolveExistingMaterialName(_sap, steelMaterial);

                // remove existing rows for this section (so re-creating updates geometry)
                RemoveRowsByStringMatch(_bufHeader.Flat, _bufHeader.FieldsPerRow, _h_iName, sectionName, ref _bufHeader.Records);
                RemoveRowsByStringMatch(_bufPlate.Flat, _bufPlate.FieldsPerRow, _p_iSectionName, sectionName, ref _bufPlate.Records);

                // Header row
                {
                    // Columns left unset are sent as empty strings.
                    string[] row = Enumerable.Repeat("", _bufHeader.FieldsPerRow).ToArray();
                    row[_h_iName] = sectionName;
                    row[_h_iBaseMat] = steelMaterial;
                    row[_h_iDesignType] = "General Steel Section";
                    if (_h_iColor >= 0) row[_h_iColor] = "Green";

                    _bufHeader.Flat.AddRange(row);
                    _bufHeader.Records++;
                }

                // Plate rows
                int z = 1;
                foreach (var pl in plates)
                {
                    string[] row = Enumerable.Repeat("", _bufPlate.FieldsPerRow).ToArray();

                    row[_p_iSectionType] = "Frame";
                    row[_p_iSectionName] = sectionName;
                    row[_p_iShapeName] = pl.ShapeName;
                    row[_p_iMat] = steelMaterial;

                    // SdNum writes comma decimals, matching the nb-NO culture the constructor set.
                    row[_p_iXCenter] = SdNum(pl.XCenter);
                    row[_p_iYCenter] = SdNum(pl.YCenter);
                    row[_p_iRotation] = SdNum(pl.Angle);
                    row[_p_iWidth] = SdNum(pl.Width);
                    row[_p_iThickness] = SdNum(pl.Thickness);

                    if (_p_iColor >= 0) row[_p_iColor] = "Gray4";
                    if (_p_iZOrder >= 0) row[_p_iZOrder] = z.ToString(CultureInfo.InvariantCulture);

                    _bufPlate.Flat.AddRange(row);
                    _bufPlate.Records++;
                    z++;
                }
            }

            /// <summary>
            /// Writes the header table before the plate table, then commits both with one
            /// ApplyEditedTables call. Warnings and info messages are tolerated, while a non-zero
            /// return, any fatal error or any error message throws with the import log attached.
            /// </summary>
            public void Apply()
            {
                // Write back all edits
                _bufHeader.SetBack(_sap);
                _bufPlate.SetBack(_sap);

                bool fillImportLog = true;
                int numFatalErrors = 0, numErrorMsgs = 0, numWarnMsgs = 0, numInfoMsgs = 0;
                string importLog = "";
                int ret = _sap.DatabaseTables.ApplyEditedTables(
                    fillImportLog,
                    ref numFatalErrors,
                    ref numErrorMsgs,
                    ref numWarnMsgs,
                    ref numInfoMsgs,
                    ref importLog
                );

                if (ret != 0 || numFatalErrors > 0 || numErrorMsgs > 0)
                    throw new InvalidOperationException("ApplyEditedTables errors. ret=" + ret + " Fatal=" + numFatalErrors + " Err=" + numErrorMsgs + Environment.NewLine + importLog);

                // Refresh views
                try { _sap.View.RefreshView(0, true); } catch { }
            }

            /// <summary>
            /// May also run from the constructor's catch with later fields unset. Units are
            /// restored before cultures, and an invalid unit snapshot is skipped.
            /// </summary>
            public void Dispose()
            {
                RestorePresentUnitsSafe(_sap, _units0);
                Thread.CurrentThread.CurrentCulture = _c0;
                Thread.CurrentThread.CurrentUICulture = _ui0;
                CultureInfo.DefaultThreadCurrentCulture = _def0;
                CultureInfo.DefaultThreadCurrentUICulture = _defui0;
            }
        }

        // Normalization
        private static string NormalizeSectionName(string sectionName)
        {
            // Trims the name, rejects an empty one, then replaces every x and X with *: "HK400x10"
            // becomes "HK400*10" and "Box1" becomes "Bo*1".
            sectionName = (sectionName ?? "").Trim();
            if (sectionName.Length == 0) throw new ArgumentException("sectionName is empty.");
            return sectionName.Replace("x", "*").Replace("X", "*");
        }

        private static string ResolveExistingMaterialName(cSapModel sapModel, string material)
        {
            material = (material ?? "").Trim();
            // An empty material falls back to S355 before the search.
            if (material.Length == 0) material = "S355";

            int n = 0;
            string[] names = null;

            // All material types
            int ret = sapModel.PropMaterial.GetNameList(ref n, ref names);
            if (ret != 0 || names == null || names.Length == 0)
                throw new InvalidOperationException("Could not read material list from ETABS.");

            // 0) exact match first
            string found = names.FirstOrDefault(x => (x ?? "").Trim()
                .Equals(material, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(found))
                return found;

            // For example, "s 355-j2" gives the key "S355J2".
            string key = NormalizeMatKey(material);

            // 1) exact norm-key match
            found = names.FirstOrDefault(x => NormalizeMatKey(x) == key);
            if (!string.IsNullOrWhiteSpace(found))
                return found;

            // 2) if ETABS has base SxxxGrade but your profile says SxxxRYY, try base first
            //    e.g. wants S420RY48 but model has S420
            string baseSteel = TryGetBaseSteelGrade(material);
            if (!string.IsNullOrWhiteSpace(baseSteel))
            {
                found = names.FirstOrDefault(x =>
                    (x ?? "").Trim().Equals(baseSteel, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(found))
                    return found;

                var baseKey = NormalizeMatKey(baseSteel);
                found = names.FirstOrDefault(x => NormalizeMatKey(x).StartsWith(baseKey));
                if (!string.IsNullOrWhiteSpace(found))
                    return found;
            }

            // 3) fallback: contains (lower priority)
            found = names.FirstOrDefault(x => NormalizeMatKey(x).Contains(key));
            if (!string.IsNullOrWhiteSpace(found))
                return found;

            // 4) final fallback S355
            found = names.FirstOrDefault(x => (x ?? "").Trim()
                .Equals("S355", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(found))
                return found;

            return (names[0] ?? "").Trim();
        }

        private static string NormalizeMatKey(string s)
        {
            // Removes spaces, hyphens, underscores and both slash kinds, then upper-cases; null or
            // blank gives "".
            if (string.IsNullOrWhiteSpace(s)) return "";
            s = s.Trim();
            s = s.Replace(" ", "")
                 .Replace("-", "")
                 .Replace("_", "")
                 .Replace("/", "")
                 .Replace("\\", "");
            return s.ToUpperInvariant();
        }

        private static string TryGetBaseSteelGrade(string material)
        {
            // Keeps "S" and the digits that follow it: "s420ry48" gives "S420". "Steel" or a bare
            // "S" gives null.
            if (string.IsNullOrWhiteSpace(material)) return null;

            string t = material.Trim().ToUpperInvariant();
            if (!t.StartsWith("S")) return null;

            int i = 1;
            while (i < t.Length && char.IsDigit(t[i])) i++;

            if (i <= 1) return null; // no digits
            return "S" + t.Substring(1, i - 1);
        }

        private static void RemoveRowsByStringMatch(List<string> flat, int fieldsPerRow, int matchCol, string matchValue, ref int nRecords)
        {
            // Rows are assumed fixed-width, fieldsPerRow cells each, stored back to back in flat.
            if (flat == null || flat.Count == 0 || nRecords <= 0) return;
            matchValue = (matchValue ?? "").Trim();

            // Walking backward means removing a row does not shift the rows still to be checked.
            // Comparison is trimmed and case-insensitive.
            for (int i = nRecords - 1; i >= 0; i--)
            {
                int start = i * fieldsPerRow;
                int cell = start + matchCol;
                // A row whose match cell lies past the end of the list is skipped rather than
                // failing.
                if (start < 0 || cell >= flat.Count) continue;

                string v = (flat[cell] ?? "").Trim();
                if (string.Equals(v, matchValue, StringComparison.OrdinalIgnoreCase))
                {
                    flat.RemoveRange(start, fieldsPerRow);
                    nRecords -= 1;
                }
            }
        }

        /// <summary>
        /// Every non-blank token must appear, case-insensitively, in either the table key or its
        /// display name. A multi-word token must appear as one run of text. The first match in
        /// ETABS order wins, and its key is returned.
        /// </summary>
        private static string FindFirstTableKeyContaining(cSapModel sapModel, params string[] contains)
        {
            int n = 0;
            string[] keys = null;
            string[] names = null;
            int[] importType = null;

            int ret = sapModel.DatabaseTables.GetAvailableTables(ref n, ref keys, ref names, ref importType);
            if (ret != 0 || keys == null || names == null) return null;

            var tokens = (contains ?? new string[0]).Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();
            int m = Math.Min(keys.Length, names.Length);

            for (int i = 0; i < m; i++)
            {
                var k = keys[i] ?? "";
                var nm = names[i] ?? "";

                bool match = true;
                for (int j = 0; j < tokens.Length; j++)
                {
                    var tok = tokens[j];
                    bool inKey = k.IndexOf(tok, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool inNm = nm.IndexOf(tok, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!inKey && !inNm) { match = false; break; }
                }

                if (match && !string.IsNullOrWhiteSpace(keys[i])) return keys[i];
            }
            return null;
        }

        /// <summary>
        /// Returns the index of the first field, in table order, that contains any candidate as a
        /// case-insensitive substring, or -1.
        /// </summary>
        private static int FindField(string[] fieldKeys, params string[] candidates)
        {
            if (fieldKeys == null) return -1;
            if (candidates == null || candidates.Length == 0) return -1;

            for (int i = 0; i < fieldKeys.Length; i++)
            {
                var fk = fieldKeys[i] ?? "";
                for (int c = 0; c < candidates.Length; c++)
                {
                    var cand = candidates[c];
                    if (string.IsNullOrWhiteSpace(cand)) continue;

                    if (fk.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0)
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// One database table for editing: Records rows of FieldsPerRow cells in Flat. Callers keep
        /// Records equal to Flat.Count / FieldsPerRow whenever they add or remove rows.
        /// </summary>
        private sealed class TableBuffer
        {
            public string TableKey;
            public int Version;
            public string[] Fields;
            public int Records;
            public List<string> Flat;
            public int FieldsPerRow => Fields == null ? 0 : Fields.Length;

            public static TableBuffer Load(cSapModel sap, string tableKey, string groupName)
            {
                int version = 0;
                string[] fields = null;

                int nRecords = 0;
                string[] tableData = null;

                // Loads the rows that the group selects.
                int ret = sap.DatabaseTables.GetTableForEditingArray(tableKey, groupName, ref version, ref fields, ref nRecords, ref tableData);
                if (ret != 0)
                    throw new InvalidOperationException("GetTableForEditingArray failed for '" + tableKey + "'. ret=" + ret);

                if (fields == null)
                    throw new InvalidOperationException("FieldKeys is null for table: " + tableKey);

                var buf = new TableBuffer();
                buf.TableKey = tableKey;
                buf.Version = version;
                buf.Fields = fields;
                buf.Records = nRecords;
                buf.Flat = (tableData ?? new string[0]).ToList();

                // Safety: normalize empty flat if records == 0
                if (buf.Records == 0) buf.Flat = new List<string>();

                return buf;
            }

            /// <summary>
            /// Sends the whole table back with its current record count. The returned version and
            /// fields are stored so that a later SetBack starts from them.
            /// </summary>
            public void SetBack(cSapModel sap)
            {
                string[] data = (Flat ?? new List<string>()).ToArray();

                int version = Version;
                string[] fields = Fields;
                int records = Records;

                int ret = sap.DatabaseTables.SetTableForEditingArray(TableKey, ref version, ref fields, records, ref data);
                if (ret != 0)
                    throw new InvalidOperationException("SetTableForEditingArray failed for '" + TableKey + "'. ret=" + ret);

                Version = version;
                Fields = fields;
            }
        }
    }
}
