/*
 * Reads loosely typed snapshot objects by trying several member names in turn, for example when
 * the export code in AddPointLoads reads a span from "Beam", "Span" or "SpanIndex". Reads go
 * through TryGetMemberValue and then through the nullable converters, so a missing, null or
 * unconvertible member gives null and the caller falls back to a value of its own choosing. Text
 * input is parsed by TryParseBothSeparators, which ParseDouble, ParseDoubleOrDefault,
 * ParseIntOrDefault and ToNullableDouble all share. The rest are shared numeric, mesh-lookup and
 * WPF tree helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FemBeam.Solver;

namespace FemBeam
{
    /// <summary>Small helpers of MainWindow's slices: reflection reads, parsing, clamping, visual-tree search.</summary>
    public partial class MainWindow
    {
        // ---------------------------------------------------------------------
        // Reflection reads: the first of the given property/field names that holds a value.
        // ---------------------------------------------------------------------

        /// <summary>Value of the first property or field of <paramref name="obj"/> among <paramref name="names"/> that exists.</summary>
        private static object GetProp(object obj, params string[] names)
        {
            return TryGetMemberValue(obj, names);
        }

        /// <summary>
        /// The names are tried in the given order, and the first non-null value wins. A member that
        /// exists but holds null is passed over like a missing one. An exception while reading one
        /// name only skips that name.
        /// </summary>
        private static object TryGetMemberValue(object obj, params string[] names)
        {
            if (obj == null || names == null)
                return null;

            for (int i = 0; i < names.Length; i++)
            {
                object value;
                try { value = GetOptionalMemberValue(obj, names[i]); }
                catch { continue; }
                if (value != null)
                    return value;
            }
            return null;
        }

        /// <summary>First member among <paramref name="names"/> that converts to a finite number; null if none.</summary>
        private static double? GetDouble(object obj, params string[] names)
        {
            if (obj == null || names == null)
                return null;

            for (int i = 0; i < names.Length; i++)
            {
                // Each name is converted on its own, so a member that holds text that is no number
                // falls through to the next name: with Beam = "abc" and Span = 2, the result is 2.
                double? v = ToNullableDouble(TryGetMemberValue(obj, names[i]));
                if (v.HasValue)
                    return v;
            }
            return null;
        }

        private static bool? GetBool(object obj, params string[] names)
        {
            if (obj == null || names == null)
                return null;

            for (int i = 0; i < names.Length; i++)
            {
                bool? v = ToNullableBool(TryGetMemberValue(obj, names[i]));
                if (v.HasValue)
                    return v;
            }
            return null;
        }

        /// <summary>
        /// These wrappers turn a missing value into a default: 0.0, 0 or false. The int form
        /// rounds, so 2.6 gives 3.
        /// </summary>
        private static double? TryGetNumberProp(object obj, params string[] names)
        {
            return GetDouble(obj, names);
        }

        private static double TryGetDoubleByNames(object obj, params string[] names)
        {
            return GetDouble(obj, names) ?? 0.0;
        }

        private static int TryGetIntByNames(object obj, params string[] names)
        {
            double? v = GetDouble(obj, names);
            return v.HasValue ? (int)Math.Round(v.Value) : 0;
        }

        private static bool TryGetBoolByNames(object obj, params string[] names)
        {
            return GetBool(obj, names) ?? false;
        }

        private static string TryGetStringByNames(object obj, params string[] names)
        {
            return GetOptionalString(obj, names);
        }

        private static double? ToNullableDouble(object value)
        {
            if (value == null)
                return null;

            try
            {
                double d;
                // Numeric types are widened directly, bool becomes 1.0 or 0.0, and an enum gives
                // its underlying number. Anything else is turned into invariant text and parsed.
                if (value is double dv) d = dv;
                else if (value is float f) d = f;
                else if (value is int iv) d = iv;
                else if (value is long l) d = l;
                else if (value is decimal m) d = (double)m;
                else if (value is bool b) d = b ? 1.0 : 0.0;
                else if (value is Enum) d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                else
                {
                    string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (!TryParseBothSeparators(text, out d))
                        return null;
                }

                // NaN and infinities count as no value, so callers' ?? fallbacks apply to them
                // too.
                return double.IsNaN(d) || double.IsInfinity(d) ? (double?)null : d;
            }
            catch
            {
                return null;
            }
        }

        private static bool? ToNullableBool(object value)
        {
            if (value == null)
                return null;
            if (value is bool b)
                return b;

            // Text such as "true" or "False" is parsed first. Otherwise any number other than zero
            // is true, so 0.5 gives true and "0" gives false.
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (bool.TryParse(text, out bool parsed))
                return parsed;

            double? d = ToNullableDouble(value);
            if (d.HasValue)
                return Math.Abs(d.Value) > 1e-12;

            return null;
        }

        /// <summary>Sets a property of the diagram renderer by name (no-op when the renderer lacks it).</summary>
        private void TrySetRendererProp(string propName, object value)
        {
            TrySetRendererPropOn(_renderer, propName, value);
        }

        // ---------------------------------------------------------------------
        // Parsing
        // ---------------------------------------------------------------------

        /// <summary>Parses a number typed with either decimal separator.</summary>
        private static bool TryParseBothSeparators(string text, out double value)
        {
            // On failure, value is left at 0.0.
            value = 0.0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string s = text.Trim();
            // With NumberStyles.Float a comma is not accepted as a group separator. So "1,5" fails
            // the invariant parse, succeeds in a culture that uses a comma decimal separator, and
            // otherwise becomes "1.5" in the third step. Text with both a comma and a point, such
            // as "1,234.5", only gets the first two attempts.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return true;
            if (s.IndexOf(',') >= 0 && s.IndexOf('.') < 0
                && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;

            return false;
        }

        /// <summary>Parses a number from a text box; throws FormatException when the text is no number.</summary>
        private static double ParseDouble(string text)
        {
            if (TryParseBothSeparators(text, out double value))
                return value;
            throw new FormatException("Not a number: '" + (text ?? string.Empty) + "'.");
        }

        private static double ParseDoubleOrDefault(string text, double fallback)
        {
            // Texts such as "NaN" or "Infinity" parse successfully, so the explicit checks are
            // what make them fall back.
            return TryParseBothSeparators(text, out double value) && !double.IsNaN(value) && !double.IsInfinity(value)
                ? value
                : fallback;
        }

        private static int ParseIntOrDefault(string text, int fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
                return fallback;
            // An exact integer is taken first. A decimal text is rounded with Math.Round's
            // default, so "2.6" gives 3 and "2.5" gives 2. The magnitude check keeps the cast to
            // int within range.
            if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                return i;
            if (TryParseBothSeparators(text, out double d) && Math.Abs(d) < int.MaxValue)
                return (int)Math.Round(d);
            return fallback;
        }

        // ---------------------------------------------------------------------
        // Numbers
        // ---------------------------------------------------------------------

        private static bool IsFinitePositive(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0;
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>Adds <paramref name="x"/> unless a value within 1e-9 m is already in the list.</summary>
        private static void AddUniqueTol(List<double> xs, double x, double tol = 1e-9)
        {
            // The search is linear, and the first value within tol is kept. Adding 1.0 and then
            // 1.0000000005 leaves only 1.0 in the list.
            if (xs == null || double.IsNaN(x) || double.IsInfinity(x))
                return;

            for (int i = 0; i < xs.Count; i++)
            {
                if (Math.Abs(xs[i] - x) <= tol)
                    return;
            }
            xs.Add(x);
        }

        // ---------------------------------------------------------------------
        // FE mesh lookups (the solver's own rules)
        // ---------------------------------------------------------------------

        /// <summary>Index of the node nearest to <paramref name="x"/>.</summary>
        public int FindNodeIndexAtX(double[] nodeX, double x)
        {
            // An empty or null mesh returns -1 here before the solver is asked.
            if (nodeX == null || nodeX.Length == 0)
                return -1;
            return BeamSolver.FindNodeIndexAtX(nodeX, x);
        }

        /// <summary>Index of the element [nodeX[i], nodeX[i+1]] that holds <paramref name="x"/> (clamped to the mesh).</summary>
        private static int FindElementIndex(double[] nodeX, double x)
        {
            // nodeX must be ascending. Points outside the mesh are clamped to the first or last
            // element.
            if (nodeX == null || nodeX.Length < 2)
                return -1;

            int last = nodeX.Length - 2;
            if (x <= nodeX[0]) return 0;
            if (x >= nodeX[nodeX.Length - 1]) return last;

            // The loop keeps nodeX[lo] <= x < nodeX[hi]. A point exactly on an inner node goes to
            // the element that starts there: with nodeX {0, 2, 5, 9} and x = 5 the result is 2,
            // meaning the element from 5 to 9. FindExportBarIndex applies the same rule with a
            // 1e-9 tolerance and a linear scan.
            int lo = 0, hi = nodeX.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (nodeX[mid] <= x) lo = mid; else hi = mid;
            }
            return Math.Min(lo, last);
        }

        private static int GetDofIndex(int nodeIndex, int localDof, int dofPerNode)
        {
            return BeamSolver.GetDofIndex(nodeIndex, localDof, dofPerNode);
        }

        // ---------------------------------------------------------------------
        // WPF helpers
        // ---------------------------------------------------------------------

        /// <summary>Nearest visual (or logical) ancestor of type T, null if none.</summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject current = child;
            while (current != null)
            {
                DependencyObject parent = null;
                try
                {
                    // VisualTreeHelper.GetParent is only asked for Visual or Visual3D objects.
                    // Other elements, and visuals without a visual parent, are tried through the
                    // logical tree. The walk ends when neither tree gives a parent.
                    parent = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                        ? VisualTreeHelper.GetParent(current)
                        : null;
                }
                catch { }
                if (parent == null)
                {
                    try { parent = LogicalTreeHelper.GetParent(current); } catch { }
                }
                // The starting element itself is never tested, only its ancestors.
                if (parent is T found)
                    return found;
                current = parent;
            }
            return null;
        }

        /// <summary>First visual descendant of type T (depth first), the element itself included.</summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;
            if (parent is T self)
                return self;

            int count;
            // Children are searched depth first in index order, so the first matching branch wins
            // over a nearer match in a later sibling. A failing child count ends that branch with
            // null.
            try { count = VisualTreeHelper.GetChildrenCount(parent); }
            catch { return null; }

            for (int i = 0; i < count; i++)
            {
                T found = FindVisualChild<T>(VisualTreeHelper.GetChild(parent, i));
                if (found != null)
                    return found;
            }
            return null;
        }

        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            if (root is FrameworkElement fe)
            {
                // Applying the template first lets the search reach template parts of a control
                // that has not been laid out yet. A failure there is ignored, and the search runs
                // on whatever tree exists.
                try { fe.ApplyTemplate(); } catch { }
            }
            return FindVisualChild<T>(root);
        }

        /// <summary>Tag of the selected ComboBoxItem as T (the report options dialog keeps enum values in the tags).</summary>
        private static T vt<T>(ComboBox combo, T fallback)
        {
            return GetComboTag(combo, fallback);
        }

        private void ShowInfo(string message)
        {
            // The window is the owner of the box. A null message shows as empty text, and the
            // title falls back to "FemBeam".
            MessageBox.Show(this, message ?? string.Empty, Title ?? "FemBeam", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
