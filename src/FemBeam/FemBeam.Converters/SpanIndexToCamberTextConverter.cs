/*
 * Checks HasCamber, then SpanIndex, then scans the span collection for the first item whose SpanNo
 * equals the index and formats its Camber_mm. Properties are found by reflection on each item,
 * including non-public ones, so the items need no shared type. Any failure along the way yields an
 * empty string. ConvertBack returns null, so the binding is usable one way only.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;

namespace FemBeam.Converters
{
	// Converts (SpanIndex, GenericCamberSpans, HasCamber) -> camber text for the selected span row.
	public sealed class SpanIndexToCamberTextConverter : IMultiValueConverter
	{
		// Signature: convert(SpanIndex, GenericCamberSpans, HasCamber) -> camber text for the selected span row.
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				// Fewer than three bound values gives empty text.
				if (values == null || values.Length < 3)
				{
					return string.Empty;
				}

				// Cheapest guard first: no need to inspect spans when camber is not applicable.
				bool hasCamber = false;
				// Accepts a real bool or any value whose text parses as a bool, ignoring case.
				// Anything else leaves hasCamber false.
				if (values[2] is bool)
				{
					hasCamber = (bool)values[2];
				}
				else if (values[2] != null)
				{
					bool.TryParse(System.Convert.ToString(values[2], CultureInfo.InvariantCulture), out hasCamber);
				}
				if (!hasCamber)
				{
					return string.Empty;
				}

				// Span numbers start at 1, so a zero, negative or unparseable index shows nothing.
				// A failed TryParse leaves the index at 0.
				int spanIndex = 0;
				if (values[0] is int)
				{
					spanIndex = (int)values[0];
				}
				else if (values[0] != null)
				{
					int.TryParse(System.Convert.ToString(values[0], CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out spanIndex);
				}
				if (spanIndex <= 0)
				{
					return string.Empty;
				}

				IEnumerable spansEnum = values[1] as IEnumerable;
				if (spansEnum == null)
				{
					return string.Empty;
				}

				// The first matching item wins, and later duplicates with the same SpanNo are
				// never read.
				foreach (object spanObj in spansEnum)
				{
					if (spanObj == null)
					{
						continue;
					}

					try
					{
						Type t = spanObj.GetType();
						// The lookup runs per item because the collection may hold mixed types.
						PropertyInfo piSpanNo = t.GetProperty("SpanNo", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
						if (piSpanNo == null)
						{
							continue;
						}
						object spanNoObj = piSpanNo.GetValue(spanObj, null);
						int spanNo;
						// A non-int SpanNo, such as a long 2, goes through its invariant text "2"
						// and still matches. Text that does not parse skips the item.
						if (spanNoObj is int)
						{
							spanNo = (int)spanNoObj;
						}
						else if (!int.TryParse(System.Convert.ToString(spanNoObj, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out spanNo))
						{
							continue;
						}
						if (spanNo != spanIndex)
						{
							continue;
						}

						PropertyInfo piCamber = t.GetProperty("Camber_mm", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
						// A matching span without a camber property ends the search with empty
						// text instead of checking later items.
						if (piCamber == null)
						{
							return string.Empty;
						}
						object camberObj = piCamber.GetValue(spanObj, null);

						// Formatting keeps at most two decimals: 10.0 gives "10", 12.5 gives
						// "12.5" and 3.14159 gives "3.14".
						double camberValue;
						if (camberObj is double)
						{
							camberValue = (double)camberObj;
						}
						else if (camberObj is float)
						{
							camberValue = (double)(float)camberObj;
						}
						else if (camberObj is decimal)
						{
							camberValue = (double)(decimal)camberObj;
						}
						else if (!double.TryParse(
							System.Convert.ToString(camberObj, CultureInfo.InvariantCulture),
							NumberStyles.Float | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
							CultureInfo.InvariantCulture,
							out camberValue))
						{
							// An unparseable camber on the matching span also ends the search.
							return string.Empty;
						}

						if (double.IsNaN(camberValue) || double.IsInfinity(camberValue))
						{
							return string.Empty;
						}

						// Invariant culture means a decimal point is shown whatever the UI culture
						// is.
						return camberValue.ToString("0.##", CultureInfo.InvariantCulture);
					}
					catch
					{
						// Ignore malformed/unknown items and continue searching.
					}
				}
			}
			catch
			{
				// Binding must never crash the UI.
			}

			return string.Empty;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
}
