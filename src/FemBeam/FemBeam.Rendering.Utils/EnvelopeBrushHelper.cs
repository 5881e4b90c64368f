using System;
using System.Windows.Media;

namespace FemBeam.Rendering.Utils
{
    /// <summary>
    /// Hover read-outs of the envelopes: picks, of the values at a point (min and max, or the
    /// left and right side of a node), the one of greatest magnitude, with the brush of its sign.
    /// </summary>
    public static class EnvelopeBrushHelper
    {
        public static double PickExtremeByMagnitude(double first, double second, out Brush brush)
        {
            return PickExtremeByMagnitude(new[] { first, second }, out brush);
        }

        /// <summary>
        /// A null array, or one with no finite values, gives 0 with the DarkRed brush, and 0 counts
        /// as positive. For example, {-3, 3} gives 3 with DarkRed, and {-4, 2} gives -4 with
        /// SteelBlue.
        /// </summary>
        public static double PickExtremeByMagnitude(double[] values, out Brush brush)
        {
            double best = 0.0;
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    double v = values[i];
                    if (double.IsNaN(v) || double.IsInfinity(v))
                        continue;

                    // On equal magnitude the later value wins (max after min, as the envelope samples do).
                    if (Math.Abs(v) >= Math.Abs(best))
                        best = v;
                }
            }

            brush = best >= 0.0 ? Brushes.DarkRed : Brushes.SteelBlue;
            return best;
        }
    }
}
