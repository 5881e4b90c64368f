/*
 * Replaces torsion, warping and shear-area values on properties already computed from section
 * contours, using closed-form formulas for I, hollow box and solid rectangle families. Area,
 * centroid, second moments and moduli stay as computed. Apply chooses the family first by the
 * I-section test, then by family code or topology. Dimensions come from the section's named
 * Dimensions, with fallbacks to the computed bounding box or to vertical contour edges read by
 * TryInferISectionDimensions. Nothing changes when properties are missing or invalid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZennoDor.SectionLibrary
{
    internal static class KnownFamilyPropertySupplement
    {
        /// <summary>
        /// warnings must be a list, since the I-section and box branches append to it; loops is
        /// read only in the box branch.
        /// </summary>
        public static void Apply(SectionDefinition section, List<PolygonLoop> loops,
            SectionProperties properties, List<string> warnings)
        {
            if (section == null || properties == null || !properties.IsValid)
                return;

            if (ParametricSectionMath.IsISection(section))
            {
                double h = ParametricSectionMath.Dimension(section, "h");
                double b = ParametricSectionMath.Dimension(section, "b");
                double tw = ParametricSectionMath.Dimension(section, "tw");
                double tf = ParametricSectionMath.Dimension(section, "tf");
                // A missing or non-positive h or b falls back to the contour bounding box, so a
                // 200 mm deep profile with no h entry still gets h = 200.
                if (h <= 0)
                    h = properties.MaxYmm - properties.MinYmm;
                if (b <= 0)
                    b = properties.MaxXmm - properties.MinXmm;
                // Both tw and tf are replaced by the inferred values, so a supplied tw is also
                // overwritten when only tf is missing; unfound values come back as 0 and lead to
                // the else branch.
                if (tw <= 0 || tf <= 0)
                {
                    double inferredRadius;
                    TryInferISectionDimensions(section, b, h, out tw, out tf, out inferredRadius);
                }
                if (h > 0 && b > 0 && tw > 0 && tf > 0 && 2.0 * tf < h)
                {
                    double hw = h - 2.0 * tf;
                    // It sums b·t³/3 over two flanges and the web, and Iw reuses the contour Iz
                    // with flange centre distance h − tf; h=200, b=100, tw=6, tf=10 gives hw=180
                    // and It=(200,000+38,880)/3≈79,627 mm4.
                    properties.ItMm4 = (2.0 * b * Math.Pow(tf, 3.0) + hw * Math.Pow(tw, 3.0)) / 3.0;
                    properties.IwMm6 = properties.IzMm4 * Math.Pow(h - tf, 2.0) / 4.0;
                    properties.AyMm2 = 2.0 * b * tf;
                    properties.AzMm2 = tw * hw;
                    warnings.Add("It, Iw and shear areas use the I-family plate formula; A, centroid, Iy, Iz and W are contour-derived.");
                }
                else
                {
                    warnings.Add("Torsion, warping and shear areas were not derived because I-section plate dimensions were unavailable.");
                }
                return;
            }

            string family = (section.Family ?? string.Empty).Trim();
            if (string.Equals(family, "RHS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(family, "SHS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(family, "WeldedBox", StringComparison.OrdinalIgnoreCase) ||
                section.Topology == SectionTopology.RhsShs ||
                section.Topology == SectionTopology.WeldedBox)
            {
                // The largest solid loop is the outer wall and the largest hole the inner wall;
                // without both, the box keeps its contour values and gets no warning.
                PolygonLoop outer = loops.Where(x => x.MaterialSign > 0)
                    .OrderByDescending(PolygonSectionMath.SignedAreaMagnitude).FirstOrDefault();
                PolygonLoop inner = loops.Where(x => x.MaterialSign < 0)
                    .OrderByDescending(PolygonSectionMath.SignedAreaMagnitude).FirstOrDefault();
                if (outer != null && inner != null)
                {
                    double xMin, xMax, yMin, yMax, jMin, jMax, kMin, kMax;
                    PolygonSectionMath.GetBounds(outer, out xMin, out xMax, out yMin, out yMax);
                    PolygonSectionMath.GetBounds(inner, out jMin, out jMax, out kMin, out kMax);
                    double h = yMax - yMin;
                    double b = xMax - xMin;
                    double innerH = kMax - kMin;
                    double innerB = jMax - jMin;
                    // Wall thickness is the mean of the vertical and horizontal walls measured
                    // from bounding boxes, so corner rounding does not change it.
                    double wallH = 0.5 * (h - innerH);
                    double wallB = 0.5 * (b - innerB);
                    double t = 0.5 * (wallH + wallB);
                    if (h > 0 && b > 0 && innerH > 0 && innerB > 0 && t > 0)
                    {
                        // inner0 and inner1 are the mid-wall width and depth: outer 200×100 with
                        // hole 180×80 gives t=10, inner0=90, inner1=190, area 17,100, perimeter 56
                        // and It≈20,886,429 mm4.
                        double inner0 = 0.5 * (b + innerB);
                        double inner1 = 0.5 * (h + innerH);
                        double area = inner0 * inner1;
                        double perimeter = 2.0 * inner0 / t + 2.0 * inner1 / t;
                        // perimeter is the Σ(s/t) term of the closed-cell formula 4A²/Σ(s/t); a
                        // zero value leaves It null.
                        properties.ItMm4 = perimeter > 1e-12 ? 4.0 * area * area / perimeter : (double?)null;
                        properties.IwMm6 = 0.0;
                        properties.AyMm2 = 2.0 * t * innerB;
                        properties.AzMm2 = 2.0 * t * innerH;
                        warnings.Add("RHS/SHS torsion and shear areas use a thin-wall family formula; A, centroid, Iy, Iz and W are contour-derived.");
                    }
                }
            }
            else if (string.Equals(family, "Plate", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(family, "Rectangle", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(family, "Square", StringComparison.OrdinalIgnoreCase) ||
                section.Topology == SectionTopology.Plate ||
                section.Topology == SectionTopology.Rectangle)
            {
                double width = properties.MaxXmm - properties.MinXmm;
                double height = properties.MaxYmm - properties.MinYmm;
                if (width > 0 && height > 0)
                {
                    // thickness is the long side and smaller the short side: a 10×200 bar gives
                    // ratio 0.05, factor≈0.3228 and It≈64,567 mm4.
                    double thickness = Math.Max(width, height);
                    double smaller = Math.Min(width, height);
                    double ratio = smaller / thickness;
                    double factor = 1.0 / 3.0 - 0.21 * ratio * (1.0 - Math.Pow(ratio, 4.0) / 12.0);
                    properties.ItMm4 = Math.Max(0.0, factor) * thickness * Math.Pow(smaller, 3.0);
                    properties.IwMm6 = 0.0;
                    // Only plates take the gross area as both shear areas; Rectangle and Square
                    // keep their existing shear areas.
                    if (section.Topology == SectionTopology.Plate || string.Equals(family, "Plate", StringComparison.OrdinalIgnoreCase))
                    {
                        properties.AyMm2 = properties.AreaMm2;
                        properties.AzMm2 = properties.AreaMm2;
                    }
                }
            }
        }

        /// <summary>
        /// tf comes from short vertical edges at the flange tips, tw from the span of long vertical
        /// edges near the centre, radius from arc entries; returns true only when tw and tf are
        /// both positive, and outputs default to 0.
        /// </summary>
        private static bool TryInferISectionDimensions(SectionDefinition section, double b, double h,
            out double tw, out double tf, out double radius)
        {
            tw = 0.0;
            tf = 0.0;
            radius = 0.0;
            if (section == null || section.Contours == null || section.Contours.Count == 0)
                return false;

            // centerX stays 0, so the tests below expect the web centre at x = 0 in contour
            // coordinates.
            double centerX = 0.0;
            List<Tuple<double, double>> verticals = new List<Tuple<double, double>>();
            List<double> arcs = new List<double>();
            for (int contourIndex = 0; contourIndex < section.Contours.Count; contourIndex++)
            {
                CompactContour contour = section.Contours[contourIndex];
                if (contour == null || contour.Edges == null)
                    continue;
                for (int edgeIndex = 0; edgeIndex < contour.Edges.Count; edgeIndex++)
                {
                    JArray edge = contour.Edges[edgeIndex];
                    if (edge == null || edge.Count == 0)
                        continue;
                    // The first entry is the edge kind; L edges hold x0, y0, x1, y1 in entries 1
                    // to 4, and entry 3 of an A edge is kept by absolute value.
                    string kind = Convert.ToString(edge[0], CultureInfo.InvariantCulture);
                    if (string.Equals(kind, "L", StringComparison.OrdinalIgnoreCase) && edge.Count >= 5)
                    {
                        double x0 = Number(edge[1]), y0 = Number(edge[2]), x1 = Number(edge[3]), y1 = Number(edge[4]);
                        if (Math.Abs(x1 - x0) <= 0.00001)
                            verticals.Add(Tuple.Create(0.5 * (x0 + x1), Math.Abs(y1 - y0)));
                    }
                    else if (string.Equals(kind, "A", StringComparison.OrdinalIgnoreCase) && edge.Count >= 4)
                    {
                        arcs.Add(Math.Abs(Number(edge[3])));
                    }
                }
            }

            // The tip tolerance is 0.05 until b exceeds 500, where b·0.0001 is larger.
            double outerTolerance = Math.Max(0.05, b * 0.0001);
            List<double> flanges = verticals.Where(x => Math.Abs(Math.Abs(x.Item1 - centerX) - 0.5 * b) <= outerTolerance && x.Item2 < 0.5 * h)
                .Select(x => x.Item2).Where(x => x > 0.0).ToList();
            if (flanges.Count > 0)
                tf = Median(flanges);

            // Web faces must be longer than 0.3·h and within b/4 of the centre; one face, or faces
            // at a single x, give tw = 0.
            List<double> webs = verticals.Where(x => x.Item2 > 0.30 * h && Math.Abs(x.Item1 - centerX) < 0.25 * b)
                .Select(x => x.Item1).OrderBy(x => x).ToList();
            if (webs.Count >= 2)
                tw = webs[webs.Count - 1] - webs[0];

            if (arcs.Count > 0)
                radius = Median(arcs);
            return tw > 0 && tf > 0;
        }

        /// <summary>
        /// Sorts the caller's list in place; {8, 10, 12, 10} gives 10, an empty list gives 0.
        /// </summary>
        private static double Median(List<double> values)
        {
            values.Sort();
            int count = values.Count;
            if (count == 0) return 0.0;
            if ((count % 2) == 1) return values[count / 2];
            return 0.5 * (values[count / 2 - 1] + values[count / 2]);
        }

        /// <summary>
        /// The token must be a JValue or the cast throws; strings are converted with the invariant
        /// culture.
        /// </summary>
        private static double Number(JToken token)
        {
            return Convert.ToDouble(((JValue)token).Value, CultureInfo.InvariantCulture);
        }
    }
}
