/*
 * Provides an attached boolean property for TextBox controls. Once the control has loaded, it
 * swaps the existing Text binding for one routed through BothDecimalSeparatorConverter. The
 * replacement keeps the original path and source, forces two-way updates on lost focus and drops
 * any StringFormat.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace FemBeam.Infrastructure
{
    public static class NumericBindingHelper
    {
        public static readonly DependencyProperty EnableFlexibleDecimalProperty =
            DependencyProperty.RegisterAttached(
                "EnableFlexibleDecimal",
                typeof(bool),
                typeof(NumericBindingHelper),
                new PropertyMetadata(false, OnEnableFlexibleDecimalChanged));

        public static void SetEnableFlexibleDecimal(DependencyObject element, bool value)
        {
            element.SetValue(EnableFlexibleDecimalProperty, value);
        }

        public static bool GetEnableFlexibleDecimal(DependencyObject element)
        {
            return (bool)element.GetValue(EnableFlexibleDecimalProperty);
        }

        /// <summary>
        /// Targets other than TextBox are ignored. Removing the handler before adding it keeps a
        /// single Loaded handler when true is set more than once. Setting false only unsubscribes
        /// and leaves an already replaced binding in place.
        /// </summary>
        private static void OnEnableFlexibleDecimalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is TextBox tb))
                return;

            if (e.NewValue is bool b && b)
            {
                tb.Loaded -= TextBox_OnLoaded;
                tb.Loaded += TextBox_OnLoaded;
            }
            else
            {
                tb.Loaded -= TextBox_OnLoaded;
            }
        }

        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree. By then the replaced
        /// binding has a converter, so the early return below prevents a second rebind.
        /// </summary>
        private static void TextBox_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox tb))
                return;

            var olb = BindingOperations.GetBinding(tb, TextBox.TextProperty);
            if (olb == null)
                return;

            // If already using a converter, do not create another binding.
            if (olb.Converter != null)
                return;

            Binding nb = new Binding
            {
                Path = olb.Path,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                Converter = new FemBeam.Views.BothDecimalSeparatorConverter(),
                ConverterCulture = CultureInfo.CurrentCulture,
                TargetNullValue = olb.TargetNullValue,
                FallbackValue = olb.FallbackValue,
                StringFormat = null,
                ValidatesOnExceptions = true,
                NotifyOnValidationError = true
            };

            // Only one source kind is copied, checked in this order. When none is set, the new
            // binding resolves against the DataContext just as the original did.
            if (olb.ElementName != null)
                nb.ElementName = olb.ElementName;
            else if (olb.RelativeSource != null)
                nb.RelativeSource = olb.RelativeSource;
            else if (olb.Source != null)
                nb.Source = olb.Source;

            BindingOperations.SetBinding(tb, TextBox.TextProperty, nb);
        }
    }
}
