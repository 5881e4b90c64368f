/*
 * Offers a fixed palette and a hex text box for one colour. Clicking a swatch copies its Tag into
 * the box, and each text change re-parses the text to colour the preview and enable OK. OK parses
 * once more and stores the normalised value in SelectedHex.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FemBeam.Views
{
    /// <summary>
    /// Picks a colour for a floor load set or a slab type: a swatch of the palette or a typed hex value
    /// (#RRGGBB or #AARRGGBB). <see cref="SelectedHex"/> holds the choice, as #RRGGBB where it is opaque.
    /// </summary>
    public partial class ColorPickerWindow : Window
    {
        private static readonly string[] Palette =
        {
            "#E6194B", "#F58231", "#FFE119", "#BFEF45", "#3CB44B", "#42D4F4", "#4363D8", "#911EB4",
            "#F032E6", "#A9A9A9", "#800000", "#9A6324", "#808000", "#469990", "#000075", "#000000",
            "#FABED4", "#FFD8B1", "#FFFAC8", "#AAFFC3", "#DCBEFF", "#B0C4DE", "#D2B48C", "#FFFFFF"
        };

        public ColorPickerWindow(string hex)
        {
            InitializeComponent();
            PaletteItems.ItemsSource = Palette;

            Color initial;
            // An empty or unreadable initial value starts the box at the first palette colour; a
            // readable one is normalised, so "ff0000" shows as #FF0000.
            HexBox.Text = TryParse(hex, out initial) ? ToHex(initial) : Palette[0];
        }

        /// <summary>The chosen colour, after OK.</summary>
        public string SelectedHex { get; private set; }

        private void Swatch_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string hex)
                HexBox.Text = hex;
        }

        private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            Color c;
            bool ok = TryParse(HexBox.Text, out c);
            PreviewSwatch.Background = ok ? new SolidColorBrush(c) : null;
            OkButton.IsEnabled = ok;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Color c;
            // Parsed again so OK never closes the dialog with text that is not a colour.
            if (!TryParse(HexBox.Text, out c))
                return;

            SelectedHex = ToHex(c);
            DialogResult = true;
        }

        private static bool TryParse(string hex, out Color color)
        {
            color = Colors.Transparent;
            string s = (hex ?? "").Trim();
            if (s.Length == 0)
                return false;
            // The "#" is added so bare digits parse; ColorConverter also takes short forms, so
            // "f00" reads as opaque red.
            if (!s.StartsWith("#", StringComparison.Ordinal))
                s = "#" + s;

            try
            {
                color = (Color)ColorConverter.ConvertFromString(s);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is NotSupportedException)
            {
                return false;
            }
        }

        private static string ToHex(Color c)
        {
            // Opaque colours drop the alpha digits and others keep them first: red at alpha 128
            // gives #80FF0000.
            return c.A == 255
                ? string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B)
                : string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }
    }
}
