/*
 * Reads beam cross-section outlines from an XML section library and also builds I-shaped outlines
 * from dimensions, both as lists of line and arc edges. ZallarexSectionsGeometryProvider loads the
 * XML once and caches it. It takes the first section element whose type and size attributes
 * loosely match the requested keys. It then turns that section's contour elements into
 * SectionEdgeMm values, multiplying positions and radius by 1000. SectionContourBuilder fills the
 * same edge representation, so one drawing path can evaluate any arc through ArcPointAt. Element
 * lookups try the document's root namespace first and then fall back to matching by local name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace FemBeam.Views
{
    /// <summary>
    /// Real section edge list (polyline behaviour):
    /// - Line edges: P0->P1
    /// - Arc edges: center + radius + X/Z axes + start/end angles
    ///
    /// All coordinates are in mm.
    /// </summary>
    public sealed class SectionEdgeMm
    {
        /// <summary>
        /// Selects which field group is meaningful: X0..Y1 for Line, the centre, radius, angle and
        /// axis fields for Arc; the other group stays at zero.
        /// </summary>
        public SectionEdgeType Type;

        // Line
        public double X0, Y0, X1, Y1;

        // Arc
        public double Cx, Cy, RadiusMm;
        /// <summary>
        /// Radians measured from the local X axis towards the local Y axis, as ArcPointAt evaluates
        /// them; the reader copies them unscaled from the file.
        /// </summary>
        public double StartAngleRad, EndAngleRad;
        public bool SweepClockwise; // z.z lt 0 => clockwise (ccw = false)

        // Arc axes (unit)
        public double AxX, AxY; // X direction
        /// <summary>
        /// Both the reader and the builder derive this as (-z*AxY, z*AxX): the X axis turned a
        /// quarter turn one way for a positive normal z and the other way for a negative z.
        /// </summary>
        public double AyX, AyY; // Y direction = Z x X

        /// <summary>
        /// Returns centre + R*(cos a * X + sin a * Y) and ignores SweepClockwise. The turning sense
        /// therefore lives in the Y axis. With centre (0,0), R=10, X=(1,0) and Y=(0,1), a=pi/2
        /// gives (0,10); with Y=(0,-1) the same angle gives (0,-10).
        /// </summary>
        public PointD ArcPointAt(double angRad)
        {
            double c = Math.Cos(angRad);
            double s = Math.Sin(angRad);
            double x = Cx + RadiusMm * (c * AxX + s * AyX);
            double y = Cy + RadiusMm * (c * AxY + s * AyY);
            return new PointD(x, y);
        }
    }

    /// <summary>
    /// Reads <c>loesections.struxml</c>.
    /// Picks &lt;section&gt; whose fd_name_type / fd_name_size match fd_input keys.
    ///   - Sections with a region_group: every contour of every region (one polygon per contour).
    ///   - Sections without a region_group: the first contour found.
    /// </summary>
    public sealed class ZallarexSectionsGeometryProvider : ISectionGeometryProvider
    {
        /// <summary>
        /// Fixed at construction; _doc stays null until the first successful load and is then
        /// reused by every later lookup.
        /// </summary>
        private readonly string _path;
        private XDocument _doc;

        public string LastError { get; private set; }
        /// <summary>
        /// Taken from the root element on load; every query tries this namespace first, then
        /// retries by local name.
        /// </summary>
        private XNamespace _ns = XNamespace.None;

        public ZallarexSectionsGeometryProvider(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Clears LastError on every call, so LastError describes only the latest attempt. A failed
        /// load leaves _doc null, so the next call tries the file again.
        /// </summary>
        private bool EnsureLoaded()
        {
            LastError = null;
            if (_doc != null) return true;

            if (string.IsNullOrWhiteSpace(_path) || !File.Exists(_path))
            {
                LastError = "Cannot find loesections.struxml at:\n" + (_path ?? "(null)");
                return false;
            }
            try
            {
                _doc = XDocument.Load(_path);
                _ns = _doc.Root != null ? _doc.Root.Name.Namespace : XNamespace.None;
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Failed to load loesections.struxml: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Convenience wrapper: the first contour of the first matching section, or null whenever
        /// the list form yields null.
        /// </summary>
        public SectionContourMm TryGetContourMm(string fdNameType, string fdNameSize)
        {
            var all = TryGetContoursMm(fdNameType, fdNameSize);
            return (all != null && all.Count > 0) ? all[0] : null;
        }

        /// <summary>
        /// Returns null when loading fails, either key is blank after trimming, no section matches,
        /// no contour has edges, or any exception occurs, which is swallowed. Sections are scanned
        /// in document order and the first match wins.
        /// </summary>
        public List<SectionContourMm> TryGetContoursMm(string fdNameType, string fdNameSize)
        {
            if (!EnsureLoaded()) return null;

            fdNameType = (fdNameType ?? "").Trim();
            fdNameSize = (fdNameSize ?? "").Trim();
            if (fdNameType.Length == 0 || fdNameSize.Length == 0) return null;

            try
            {
                XElement section = null;
                // If the namespaced query finds nothing, sections are searched by local name, so
                // elements in another namespace are still found.
                List<XElement> sections = _doc.Descendants(_ns + "section").ToList();
                if (sections.Count == 0)
                    sections = _doc.Descendants().Where(x => x.Name.LocalName == "section").ToList();

                for (int i = 0; i < sections.Count; i++)
                {
                    var sec = sections[i];
                    string t = ((string)sec.Attribute("fd_name_type") ?? "").Trim();
                    string s = ((string)sec.Attribute("fd_name_size") ?? "").Trim();

                    // Match type+size, full key, or numeric size part.
                    if (SectionKeyMatches(fdNameType, fdNameSize, t, s))
                    {
                        section = sec;
                        break;
                    }
                }

                if (section == null) return null;

                var regionGroup = section.Element(_ns + "region_group")
                                 ?? section.Elements().FirstOrDefault(x => x.Name.LocalName == "region_group");
                if (regionGroup == null)
                {
                    // Fallback: no region_group, take contour directly.
                    var anyContour = section.Descendants(_ns + "contour").FirstOrDefault()
                                     ?? section.Descendants().FirstOrDefault(x => x.Name.LocalName == "contour");
                    var one = ReadContour(anyContour);
                    return one != null ? new List<SectionContourMm> { one } : null;
                }

                // Only direct region children of the group are read, and only direct contour
                // children of each region.
                var regions = regionGroup.Elements(_ns + "region").ToList();
                if (regions.Count == 0)
                    regions = regionGroup.Elements().Where(x => x.Name.LocalName == "region").ToList();

                if (regions.Count == 0) return null;

                var contours = new List<SectionContourMm>();
                for (int k = 0; k < regions.Count; k++)
                {
                    var reg = regions[k];
                    var cts = reg.Elements(_ns + "contour").ToList();
                    if (cts.Count == 0)
                        cts = reg.Elements().Where(x => x.Name.LocalName == "contour").ToList();
                    for (int i = 0; i < cts.Count; i++)
                    {
                        var c = ReadContour(cts[i]);
                        // A contour with no usable edges is dropped; ReadContour already returns
                        // null in that case.
                        if (c != null && c.Edges.Count > 0) contours.Add(c);
                    }
                }

                return contours.Count > 0 ? contours : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loose key comparison. Norm upper-cases the text and strips spaces, underscores and
        /// hyphens, so "HE-B"/"200" equals "heb"/"200". The second rule compares the joined keys
        /// without requiring the series to match, so "HE"/"B200" matches "HEB"/"200". The numeric
        /// rules need equal series and equal digits, so "IPE"/"300" matches "IPE"/"300 mm".
        /// </summary>
        private static bool SectionKeyMatches(string libSeries, string libDim, string fdType, string fdSize)
        {
            string Norm(string s)
            {
                s = (s ?? "").Trim().ToUpperInvariant();
                s = s.Replace(" ", "").Replace("_", "").Replace("-", "");
                return s;
            }

            // Keeps only digit characters, e.g. "300MM" becomes "300"; a size without digits never
            // passes the numeric rules.
            string Digits(string s)
            {
                if (string.IsNullOrEmpty(s)) return "";
                return new string(s.Where(char.IsDigit).ToArray());
            }

            libSeries = (libSeries ?? "").Trim();
            libDim = (libDim ?? "").Trim();
            fdType = (fdType ?? "").Trim();
            fdSize = (fdSize ?? "").Trim();
            // A blank key on either side never matches, so sections missing either attribute are
            // skipped.
            if (libSeries.Length == 0 || libDim.Length == 0 || fdType.Length == 0 || fdSize.Length == 0)
                return false;

            var a = Norm(libSeries);
            var b = Norm(libDim);
            var c = Norm(fdType);
            var d = Norm(fdSize);

            // Exact type+size, e.g. IPN300 / IPN300.
            if (a == c && b == d) return true;

            // Concatenated full key, e.g. HEB + 200.
            if (Norm(libSeries + libDim) == Norm(fdType + fdSize)) return true;

            // Aggressive: numeric only on both sides, e.g. 200 vs 200.
            string libNum = Digits(b);
            string sizeNum = Digits(d);
            if (a == c && libNum.Length > 0 && libNum == sizeNum) return true;

            // Also accept complete numeric key comparison, e.g. 300 vs IPN300 numeric part.
            string aNum = Digits(Norm(libSeries + libDim));
            string cNum = Digits(Norm(fdType + fdSize));
            if (a == c && aNum.Length > 0 && aNum == cNum) return true;

            return false;
        }

        private SectionContourMm ReadContour(XElement contour)
        {
            if (contour == null) return null;

            // Edges keep document order; edges whose type is neither line nor arc are skipped
            // without error.
            var edges = contour.Elements(_ns + "edge").ToList();
            if (edges.Count == 0)
                edges = contour.Elements().Where(x => x.Name.LocalName == "edge").ToList();
            if (edges.Count == 0) return null;

            var c = new SectionContourMm();

            foreach (var e in edges)
            {
                // The type comparison ignores case and surrounding spaces.
                string type = ((string)e.Attribute("type") ?? "").Trim().ToLowerInvariant();
                if (type == "line")
                {
                    var pts = e.Elements(_ns + "point").ToList();
                    if (pts.Count < 2)
                        pts = e.Elements().Where(x => x.Name.LocalName == "point").ToList();
                    // A line edge needs at least two points; only the first two are used.
                    if (pts.Count < 2) continue;

                    // Missing coordinates parse as 0; values are multiplied by 1000 to give the
                    // millimetre values this class stores.
                    double x0 = ParseDouble(pts[0], "x") * 1000.0;
                    double y0 = ParseDouble(pts[0], "y") * 1000.0;
                    double x1 = ParseDouble(pts[1], "x") * 1000.0;
                    double y1 = ParseDouble(pts[1], "y") * 1000.0;

                    c.Edges.Add(new SectionEdgeMm
                    {
                        Type = SectionEdgeType.Line,
                        X0 = x0, Y0 = y0, X1 = x1, Y1 = y1
                    });
                }
                else if (type == "arc")
                {
                    // The first point child is taken as the arc centre, x_axis as the angle
                    // origin, and normal as the direction of turning.
                    var cEl = e.Element(_ns + "point") ?? e.Elements().FirstOrDefault(x => x.Name.LocalName == "point");
                    var xEl = e.Element(_ns + "x_axis") ?? e.Elements().FirstOrDefault(x => x.Name.LocalName == "x_axis");
                    var zEl = e.Element(_ns + "normal") ?? e.Elements().FirstOrDefault(x => x.Name.LocalName == "normal");
                    if (cEl == null || xEl == null || zEl == null) continue;

                    double cx = ParseDouble(cEl, "x") * 1000.0;
                    double cy = ParseDouble(cEl, "y") * 1000.0;
                    double r = ParseAttrDouble(e, "radius") * 1000.0;

                    // Angles are stored as read, with no scaling or normalisation.
                    double startA = ParseAttrDouble(e, "start_angle");
                    double endA = ParseAttrDouble(e, "end_angle");

                    double axX = ParseDouble(xEl, "x");
                    double axY = ParseDouble(xEl, "y");

                    // Normalize X axis
                    double lx = Math.Sqrt(axX * axX + axY * axY);
                    // A zero-length x_axis cannot define a direction, so the arc is skipped.
                    if (lx < 1e-12) continue;
                    axX /= lx; axY /= lx;

                    // Only the normal's z component is used; a normal with z = 0 gives a zero Y
                    // axis and is skipped below.
                    double zz = ParseDouble(zEl, "z");

                    // Y = Z x X (2D projection)
                    double ayX = -zz * axY;
                    double ayY = zz * axX;

                    // Dividing by the length removes the size of z, so any nonzero z yields a unit
                    // Y axis.
                    double ly = Math.Sqrt(ayX * ayX + ayY * ayY);
                    if (ly < 1e-12) continue;
                    ayX /= ly; ayY /= ly;

                    bool sweepCW = zz < 0.0;

                    c.Edges.Add(new SectionEdgeMm
                    {
                        Type = SectionEdgeType.Arc,
                        Cx = cx, Cy = cy, RadiusMm = r,
                        StartAngleRad = startA,
                        EndAngleRad = endA,
                        SweepClockwise = sweepCW,
                        AxX = axX, AxY = axY,
                        AyX = ayX, AyY = ayY
                    });
                }
            }

            return c.Edges.Count > 0 ? c : null;
        }

        /// <summary>
        /// First swaps commas for dots and parses invariantly, so "0,15" gives 0.15. Then it tries
        /// the current culture. It returns 0 when the attribute is missing or both attempts fail.
        /// </summary>
        private static double ParseDouble(XElement el, string attr)
        {
            string s = (string)el.Attribute(attr) ?? "0";
            double v;
            if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out v)) return v;
            return 0.0;
        }

        /// <summary>
        /// Same parsing rules as ParseDouble, applied to attributes on the edge element itself.
        /// </summary>
        private static double ParseAttrDouble(XElement el, string attr)
        {
            // radius/start_angle/end_angle attrs may use , or . depending on path; accept both
            string s = (string)el.Attribute(attr) ?? "0";
            double v;
            if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out v)) return v;
            return 0.0;
        }
    }

    public static class SectionContourBuilder
    {
        /// <summary>
        /// Symmetric overload: both flanges get width B.
        /// </summary>
        public static SectionContourMm BuildIpeContourMm(double H, double B, double tf, double tw, double r)
        {
            return BuildIpeContourMm(H, B, B, tf, tw, r);
        }

        public static SectionContourMm BuildIpeContourMm(
            double H, double bTop, double bBottom, double tf, double tw, double r)
        {
            var c = new SectionContourMm();

            void Line(double x0, double y0, double x1, double y1)
            {
                c.Edges.Add(new SectionEdgeMm
                {
                    Type = SectionEdgeType.Line,
                    X0 = x0, Y0 = y0, X1 = x1, Y1 = y1
                });
            }

            void Arc(double cx, double cy, double radius,
                     double sa, double ea,
                     double axx, double axy, double nz)
            {
                // Normalize local X
                double lx = Math.Sqrt(axx * axx + axy * axy);
                if (lx < 1e-12) return;
                axx /= lx; axy /= lx;

                // Local Y = Z x X
                double zx = -nz * axy;
                double zy = nz * axx;

                double lz = Math.Sqrt(zx * zx + zy * zy);
                if (lz < 1e-12) return;
                zx /= lz; zy /= lz;

                bool cw = nz < 0.0;

                c.Edges.Add(new SectionEdgeMm
                {
                    Type = SectionEdgeType.Arc,
                    Cx = cx,
                    Cy = cy,
                    RadiusMm = radius,
                    StartAngleRad = sa,
                    EndAngleRad = ea,
                    SweepClockwise = cw,
                    AxX = axx,
                    AxY = axy,
                    AyX = zx,
                    AyY = zy
                });
            }

            // Clear web height between the flanges; any non-positive dimension or web height
            // returns an empty contour.
            double hw = H - 2.0 * tf;
            if (H <= 0.0 || bTop <= 0.0 || bBottom <= 0.0 || tf <= 0.0 || tw <= 0.0 || hw <= 0.0)
                return c;

            // Caps r at half the smaller of the flange overhang and the web height. Example:
            // B=100, tw=6, H=200, tf=10 gives overhang 47 and hw 180, so the cap is 23.5; r=30
            // becomes 23.5. With r=0, zero-radius arc edges are still added.
            double maxRBySide = Math.Min((Math.Min(bTop, bBottom) - tw) * 0.5, hw) * 0.5;
            if (r < 0.0) r = 0.0;
            if (r > maxRBySide) r = maxRBySide;

            double x0 = bTop / 2.0;
            double x1 = bBottom / 2.0;
            double xw = tw / 2.0;

            double yTop = H / 2.0;
            double yBot = -H / 2.0;
            double yWebTop = yTop - tf;
            double yWebBot = yBot + tf;

            // Start at the bottom flange outer edge and go around the profile.
            Line(-x1, yBot, x1, yBot);
            Line(x1, yBot, x1, yWebBot);
            Line(x1, yWebBot, xw + r, yWebBot);
            // Check: X=(0,-1) and nz=-1 give Y=(-1,0). Angle 0 lands on (xw+r, yWebBot), the end
            // of the previous line, and pi/2 lands on (xw, yWebBot+r), the start of the next line.
            Arc(xw + r, yWebBot + r, r, 0.0, Math.PI / 2.0, 0.0, -1.0, -1.0);
            Line(xw, yWebBot + r, xw, yWebTop - r);
            // X=(-1,0) and nz=-1 give Y=(0,1). The arc runs from (xw, yWebTop-r) to (xw+r,
            // yWebTop).
            Arc(xw + r, yWebTop - r, r, 0.0, Math.PI / 2.0, -1.0, 0.0, -1.0);
            Line(xw + r, yWebTop, x0, yWebTop);
            Line(x0, yWebTop, x0, yTop);
            Line(x0, yTop, -x0, yTop);
            Line(-x0, yTop, -x0, yWebTop);
            Line(-x0, yWebTop, -xw - r, yWebTop);
            // The left-hand fillets mirror the right-hand ones by flipping the X axis; nz stays
            // -1.
            Arc(-xw - r, yWebTop - r, r, 0.0, Math.PI / 2.0, 0.0, 1.0, -1.0);
            Line(-xw, yWebTop - r, -xw, yWebBot + r);
            Arc(-xw - r, yWebBot + r, r, 0.0, Math.PI / 2.0, 1.0, 0.0, -1.0);
            Line(-xw - r, yWebBot, -x1, yWebBot);
            Line(-x1, yWebBot, -x1, yBot);

            return c;
        }
    }

    // Local compat: finite check without relying on other files.
    internal static class DoubleFiniteCompat
    {
        /// <summary>
        /// False for NaN and for both infinities; true for every other value.
        /// </summary>
        public static bool IsFinite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }
    }
}
