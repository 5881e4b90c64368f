/*
 * Computes section properties in closed form from nominal dimensions for I, circular hollow, solid
 * circle, rectangular hollow, HK, plate and rectangle families. TryCalculate tests the families in
 * a fixed order, reads named dimensions through Dimension and, for most families, falls back to
 * numbers parsed from the Size text. Each builder hands its results to Symmetric, which centres
 * the section on the origin. Dimension and IsISection are also called by
 * KnownFamilyPropertySupplement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ZennoDor.SectionLibrary
{
    internal static class ParametricSectionMath
    {
        public static bool TryCalculate(SectionDefinition section, List<string> warnings, out SectionProperties properties)
        {
            properties = null;
            if (section == null)
                return false;

            string family = (section.Family ?? string.Empty).Trim();
            // Size numbers are fallbacks: "200x100x8" yields [200, 100, 8].
            List<double> numbers = ReadPositiveNumbers(section.Size);

            if (IsISection(section))
            {
                double h = Dimension(section, "h");
                double b = Dimension(section, "b");
                double tw = Dimension(section, "tw");
                double tf = Dimension(section, "tf");
                if (h > 0 && b > 0 && tw > 0 && tf > 0)
                {
                    properties = ISection(h, b, tw, tf);
                    return properties != null;
                }
            }

            if (string.Equals(family, "CHS", StringComparison.OrdinalIgnoreCase) || section.Topology == SectionTopology.CircularHollow)
            {
                double diameter = Dimension(section, "d");
                double thickness = Dimension(section, "t");
                if (diameter <= 0 && numbers.Count >= 1) diameter = numbers[0];
                if (thickness <= 0 && numbers.Count >= 2) thickness = numbers[1];
                // 2t < d keeps a positive bore; "CHS 168.3x5" reads d=168.3, t=5.
                if (diameter > 0 && thickness > 0 && 2.0 * thickness < diameter)
                {
                    properties = CircularHollow(diameter, thickness);
                    return true;
                }
            }

            if (string.Equals(family, "Circle", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(family, "RoundBar", StringComparison.OrdinalIgnoreCase) ||
                section.Topology == SectionTopology.Circle)
            {
                double diameter = Dimension(section, "d");
                if (diameter <= 0 && numbers.Count >= 1) diameter = numbers[0];
                if (diameter > 0)
                {
                    properties = SolidCircle(diameter);
                    return true;
                }
            }

            if (string.Equals(family, "RHS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(family, "SHS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(family, "WeldedBox", StringComparison.OrdinalIgnoreCase) ||
                section.Topology == SectionTopology.RhsShs ||
                section.Topology == SectionTopology.WeldedBox)
            {
                double h = Dimension(section, "h");
                double b = Dimension(section, "b");
                double t = Dimension(section, "t");
                // Three size numbers fill h, b, t in order; an SHS with two numbers uses the first
                // for both sides, so "SHS 100x5" gives h=b=100, t=5.
                if (numbers.Count >= 3)
                {
                    if (h <= 0) h = numbers[0];
                    if (b <= 0) b = numbers[1];
                    if (t <= 0) t = numbers[2];
                }
                else if (numbers.Count >= 2 && string.Equals(family, "SHS", StringComparison.OrdinalIgnoreCase))
                {
                    if (h <= 0) h = numbers[0];
                    if (b <= 0) b = numbers[0];
                    if (t <= 0) t = numbers[1];
                }

                // 2t below both h and b keeps both inner dimensions positive.
                if (h > 0 && b > 0 && t > 0 && 2.0 * t < h && 2.0 * t < b)
                {
                    properties = RectangularHollow(h, b, t);
                    warnings.Add("RHS/SHS properties were calculated with sharp corners because exact contours were unavailable.");
                    return true;
                }
            }

            if (section.Topology == SectionTopology.HkWithCantilever ||
                string.Equals(family, "HSQ", StringComparison.OrdinalIgnoreCase))
            {
                double h = Dimension(section, "h");
                double b = Dimension(section, "b");
                // tw falls back to s and tf to t; a missing c reads as 0 and passes, only a
                // negative c is rejected.
                double tw = FirstPositive(Dimension(section, "tw"), Dimension(section, "s"));
                double tf = FirstPositive(Dimension(section, "tf"), Dimension(section, "t"));
                double c = Dimension(section, "c");
                if (h > 0 && b > 0 && tw > 0 && tf > 0 && c >= 0 && 2.0 * tf < h)
                {
                    properties = HkSection(h, b, tw, tf, c);
                    return properties != null;
                }
            }

            if (string.Equals(family, "Plate", StringComparison.OrdinalIgnoreCase) || section.Topology == SectionTopology.Plate)
            {
                double h = Dimension(section, "h");
                double t = Dimension(section, "t");
                if (h <= 0 && numbers.Count >= 1) h = numbers[0];
                if (t <= 0 && numbers.Count >= 2) t = numbers[1];
                if (h > 0 && t > 0)
                {
                    // A plate is a rectangle of width t and depth h with gross shear areas.
                    properties = Rectangle(t, h, true);
                    return true;
                }
            }

            if (string.Equals(family, "Rectangle", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(family, "Square", StringComparison.OrdinalIgnoreCase) ||
                section.Topology == SectionTopology.Rectangle)
            {
                double b = Dimension(section, "b");
                double h = Dimension(section, "h");
                if (numbers.Count >= 2)
                {
                    if (b <= 0) b = numbers[0];
                    if (h <= 0) h = numbers[1];
                }
                else if (numbers.Count >= 1 && string.Equals(family, "Square", StringComparison.OrdinalIgnoreCase))
                {
                    b = numbers[0];
                    h = numbers[0];
                }
                if (b > 0 && h > 0)
                {
                    properties = Rectangle(b, h, false);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Flat plates without root fillets; returns null when 2·tf ≥ h or tw ≥ b. Example h=200,
        /// b=100, tw=6, tf=10: hw=180, A=2·1000+1080=3080 mm².
        /// </summary>
        private static SectionProperties ISection(double h, double b, double tw, double tf)
        {
            if (2.0 * tf >= h || tw >= b) return null;
            double hw = h - 2.0 * tf;
            double flange = b * tf;
            double web = tw * hw;
            double a = 2.0 * flange + web;
            // ea is the distance from the centroid to each flange's mid-thickness, used in the
            // parallel-axis term.
            double ea = 0.5 * h - 0.5 * tf;
            double iy = 2.0 * (b * Math.Pow(tf, 3.0) / 12.0 + flange * ea * ea) + tw * Math.Pow(hw, 3.0) / 12.0;
            double iz = 2.0 * (tf * Math.Pow(b, 3.0) / 12.0) + hw * Math.Pow(tw, 3.0) / 12.0;
            double arm = 0.5 * h - tf;
            // Plastic moduli: each flange area times ea plus each half web tw·arm times arm/2;
            // about z the flanges give tf·b²/2 and the web hw·tw²/4.
            double wpy = 2.0 * (flange * ea + tw * arm * (0.5 * arm));
            double wpz = tf * b * b / 2.0 + hw * tw * tw / 4.0;
            double it = (2.0 * b * Math.Pow(tf, 3.0) + hw * Math.Pow(tw, 3.0)) / 3.0;
            // Iw is Iz times the squared flange centre distance h − tf, divided by 4.
            double iw = iz * Math.Pow(h - tf, 2.0) / 4.0;
            return Symmetric(a, iy, iz, b, h, wpy, wpz, it, iw, 2.0 * b * tf, tw * hw);
        }

        /// <summary>
        /// i and j are the clear inner depth and width; h=200, b=100, t=10 gives i=180, j=80,
        /// A=20,000−14,400=5600 mm².
        /// </summary>
        private static SectionProperties RectangularHollow(double h, double b, double t)
        {
            double i = h - 2.0 * t;
            double j = b - 2.0 * t;
            double a = b * h - j * i;
            double iy = (b * Math.Pow(h, 3.0) - j * Math.Pow(i, 3.0)) / 12.0;
            double iz = (h * Math.Pow(b, 3.0) - i * Math.Pow(j, 3.0)) / 12.0;
            // wy and wz are plastic moduli, outer rectangle minus hole; elastic moduli come later
            // from Symmetric.
            double wy = (b * h * h - j * i * i) / 4.0;
            double wz = (h * b * b - i * j * j) / 4.0;
            // Torsion uses 4A²/Σ(s/t) over the mid-wall rectangle d×e: d=90, e=190, A=17,100,
            // Σ(s/t)=56, It≈20,886,429 mm4.
            double d = b - t;
            double e = h - t;
            double area = d * e;
            double perimeter = 2.0 * d / t + 2.0 * e / t;
            double it = 4.0 * area * area / perimeter;
            double iw = 0.0;
            return Symmetric(a, iy, iz, b, h, wy, wz, it, iw, 2.0 * t * j, 2.0 * t * i);
        }

        /// <summary>
        /// i is the bore; modulus is the plastic modulus (D³ − i³)/6 and It the polar moment 2I;
        /// shear areas stay null.
        /// </summary>
        private static SectionProperties CircularHollow(double diameter, double thickness)
        {
            double i = diameter - 2.0 * thickness;
            double a = Math.PI * (diameter * diameter - i * i) / 4.0;
            double inertia = Math.PI * (Math.Pow(diameter, 4.0) - Math.Pow(i, 4.0)) / 64.0;
            double modulus = (Math.Pow(diameter, 3.0) - Math.Pow(i, 3.0)) / 6.0;
            double it = 2.0 * inertia;
            return Symmetric(a, inertia, inertia, diameter, diameter, modulus, modulus, it, 0.0, null, null);
        }

        /// <summary>
        /// The hollow case with no bore: It is 2I and shear areas stay null.
        /// </summary>
        private static SectionProperties SolidCircle(double diameter)
        {
            double a = Math.PI * diameter * diameter / 4.0;
            double inertia = Math.PI * Math.Pow(diameter, 4.0) / 64.0;
            double modulus = Math.Pow(diameter, 3.0) / 6.0;
            return Symmetric(a, inertia, inertia, diameter, diameter, modulus, modulus, 2.0 * inertia, 0.0, null, null);
        }

        /// <summary>
        /// wy and wz are plastic moduli; the torsion factor takes the long side as thickness, so
        /// 10×200 gives ratio 0.05 and It≈64,567 mm4, and the clamp keeps It non-negative.
        /// </summary>
        private static SectionProperties Rectangle(double b, double h, bool useGrossShearArea)
        {
            double a = b * h;
            double iy = b * Math.Pow(h, 3.0) / 12.0;
            double iz = h * Math.Pow(b, 3.0) / 12.0;
            double wy = b * h * h / 4.0;
            double wz = h * b * b / 4.0;
            double thickness = Math.Max(b, h);
            double width = Math.Min(b, h);
            double ratio = width / thickness;
            double factor = 1.0 / 3.0 - 0.21 * ratio * (1.0 - Math.Pow(ratio, 4.0) / 12.0);
            if (factor < 0) factor = 0.0;
            double it = factor * thickness * Math.Pow(width, 3.0);
            double? shearArea = useGrossShearArea ? (double?)a : null;
            return Symmetric(a, iy, iz, b, h, wy, wz, it, 0.0, shearArea, shearArea);
        }

        /// <summary>
        /// Two webs at ±arm from the centre between two full-width flanges, with arm = b/2 − c −
        /// tw/2; returns null when arm or the web height is not positive.
        /// </summary>
        private static SectionProperties HkSection(double h, double b, double tw, double tf, double c)
        {
            double hw = h - 2.0 * tf;
            double arm = b / 2.0 - c - tw / 2.0;
            if (hw <= 0 || arm <= 0) return null;
            double flange = b * tf;
            double web = tw * hw;
            double a = 2.0 * flange + 2.0 * web;
            double ea = 0.5 * h - 0.5 * tf;
            double iy = 2.0 * (b * Math.Pow(tf, 3.0) / 12.0 + flange * ea * ea) + 2.0 * (tw * Math.Pow(hw, 3.0) / 12.0);
            // Each web adds its parallel-axis term web·arm² to Iz.
            double iz = 2.0 * (tf * Math.Pow(b, 3.0) / 12.0) + 2.0 * (hw * Math.Pow(tw, 3.0) / 12.0 + web * arm * arm);
            double flangeArm = 0.5 * h - tf;
            double horizontalWeb = tw * flangeArm;
            double wpy = 2.0 * (flange * ea + 2.0 * horizontalWeb * (0.5 * flangeArm));
            double wpz = tf * b * b / 2.0 + 2.0 * arm * tw * hw;
            // Torsion treats the cell between the webs, 2·arm wide and h − tf deep, with tf on the
            // flange sides and tw on the web sides of Σ(s/t).
            double thickness = 2.0 * arm;
            double width = h - tf;
            double area = thickness * width;
            double perimeter = 2.0 * thickness / tf + 2.0 * width / tw;
            double it = perimeter > 1e-12 ? 4.0 * area * area / perimeter : 0.0;
            return Symmetric(a, iy, iz, b, h, wpy, wpz, it, 0.0, 2.0 * b * tf, 2.0 * tw * hw);
        }

        private static SectionProperties Symmetric(double area, double iy, double iz, double b, double h,
            double? wpy, double? wpz, double? it, double? iw, double? ay, double? az)
        {
            return new SectionProperties
            {
                AreaMm2 = area,
                CentroidXmm = 0.0,
                CentroidYmm = 0.0,
                IyMm4 = iy,
                IzMm4 = iz,
                IyzMm4 = 0.0,
                WyMm3 = iy / (0.5 * h),
                WzMm3 = iz / (0.5 * b),
                WpyMm3 = wpy,
                WpzMm3 = wpz,
                ItMm4 = it,
                IwMm6 = iw,
                AyMm2 = ay,
                AzMm2 = az,
                MinXmm = -0.5 * b,
                MaxXmm = 0.5 * b,
                MinYmm = -0.5 * h,
                MaxYmm = 0.5 * h
            };
        }

        /// <summary>
        /// Returns the first case-insensitive name match that parses as an invariant number, else
        /// 0; callers treat 0 and negatives as missing, and a non-JValue value makes the cast
        /// throw.
        /// </summary>
        internal static double Dimension(SectionDefinition section, string name)
        {
            if (section == null || section.Dimensions == null)
                return 0.0;
            foreach (JProperty property in section.Dimensions.Properties())
            {
                if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                double value;
                if (double.TryParse(Convert.ToString(((JValue)property.Value).Value, CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return value;
            }
            return 0.0;
        }

        /// <summary>
        /// Splits text into runs of digits, dots and commas with commas turned into dots; minus
        /// signs are skipped so all values are non-negative, "6,3" gives 6.3, and runs that fail to
        /// parse are dropped.
        /// </summary>
        internal static List<double> ReadPositiveNumbers(string text)
        {
            List<double> values = new List<double>();
            if (string.IsNullOrWhiteSpace(text))
                return values;
            int i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && !char.IsDigit(text[i]) && text[i] != '.' && text[i] != ',') i++;
                if (i >= text.Length) break;
                int start = i;
                while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.' || text[i] == ',')) i++;
                double value;
                if (double.TryParse(text.Substring(start, i - start).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    values.Add(value);
            }
            return values;
        }

        /// <summary>
        /// True for HotRolledI or WeldedI topology, or a listed family code compared trimmed and
        /// upper-case.
        /// </summary>
        internal static bool IsISection(SectionDefinition section)
        {
            if (section == null) return false;
            if (section.Topology == SectionTopology.HotRolledI || section.Topology == SectionTopology.WeldedI)
                return true;
            string family = (section.Family ?? string.Empty).Trim().ToUpperInvariant();
            return family == "HEA" || family == "HEB" || family == "HEM" || family == "IPE" ||
                family == "IPN" || family == "INP" || family == "UB" || family == "UC" ||
                family == "UKB" || family == "UKC" || family == "WELDEDI";
        }

        /// <summary>
        /// Returns a when positive, otherwise b, which may itself be 0.
        /// </summary>
        private static double FirstPositive(double a, double b)
        {
            return a > 0 ? a : b;
        }
    }
}
