using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace FemBeam.Views
{
    /// <summary>
    /// Plain mutable options object; every property has a default, so a new instance is usable
    /// without further setup.
    /// </summary>
    public sealed class DiagramSettings
    {
        public bool FixedDecimals { get; set; } = false;

        /// <summary>Liczba miejsc po przecinku dla etykiet.</summary>
        public int Decimals { get; set; } = 2;

        /// <summary>Krok siatki w metrach.</summary>
        public double GridStep { get; set; } = 0.5;

        /// <summary>Pokazywać linie przekrojów na wykresach?</summary>
        public bool SectionLines { get; set; } = true;

        /// <summary>Pokazywać opisy przekrojów?</summary>
        public bool SectionLabels { get; set; } = true;
    }
}
