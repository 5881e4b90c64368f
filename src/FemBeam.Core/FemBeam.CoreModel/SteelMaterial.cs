using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FemBeam.CoreModel
{
    /// <summary>
    /// A material of the project's material list. E in kN/m², density in t/m³. For steel the
    /// characteristic strengths follow from the grade (StrengthClass, else Name) and the element
    /// thickness, per EN 1993-1-1 Table 3.1.
    /// </summary>
    public class SteelMaterial
    {
        // EN 1993-1-1 Table 3.1: grade, product standard ("" EN 10025-2, "N" -3, "M" -4),
        // fy and fu for t <= 40 mm, fy and fu for 40 mm < t <= 80 mm.
        private static readonly (int Grade, string Standard, double Fy40, double Fu40, double Fy80, double Fu80)[] Table31 =
        {
            (235, "", 235.0, 360.0, 215.0, 360.0),
            (275, "", 275.0, 430.0, 255.0, 410.0),
            (355, "", 355.0, 510.0, 335.0, 470.0),
            (450, "", 440.0, 550.0, 410.0, 550.0),
            (275, "N", 275.0, 390.0, 255.0, 370.0),
            (355, "N", 355.0, 490.0, 335.0, 470.0),
            (420, "N", 420.0, 520.0, 390.0, 520.0),
            (460, "N", 460.0, 540.0, 430.0, 540.0),
            (275, "M", 275.0, 370.0, 255.0, 360.0),
            (355, "M", 355.0, 470.0, 335.0, 450.0),
            (420, "M", 420.0, 520.0, 390.0, 500.0),
            (460, "M", 460.0, 540.0, 430.0, 530.0)
        };

        public string Name { get; set; }
        public BeamMaterialKind Kind { get; set; } = BeamMaterialKind.Steel;
        public string StrengthClass { get; set; }
        public double E_kNpm2 { get; set; } = 210000000.0;
        public double Nu { get; set; } = 0.30;
        public double Rho_tpm3 { get; set; } = 7.85;

        /// <summary>What the program does with a span of this material (steel: design; others: analysis only).</summary>
        public string AnalysisStatusText => FemBeam.Design.MaterialDesignModuleFactory.GetStatusText(Kind);

        public SteelMaterial Clone()
        {
            return (SteelMaterial)MemberwiseClone();
        }

        /// <summary>Yield strength f_y (MPa) for an element of the given thickness; 0 when not steel.</summary>
        public double GetFyk_MPa(double thickness_mm)
        {
            return Strength(thickness_mm, true);
        }

        /// <summary>Ultimate strength f_u (MPa) for an element of the given thickness; 0 when not known.</summary>
        public double GetFuk_MPa(double thickness_mm)
        {
            return Strength(thickness_mm, false);
        }

        private double Strength(double thickness_mm, bool yield)
        {
            if (Kind != BeamMaterialKind.Steel)
                return 0.0;

            string grade = !string.IsNullOrWhiteSpace(StrengthClass) ? StrengthClass : Name;
            Match m = Regex.Match(grade ?? string.Empty, @"S\s*(\d{3})\s*([A-Z]*)", RegexOptions.IgnoreCase);
            if (!m.Success)
                return 0.0;

            int nominal = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            string suffix = m.Groups[2].Value.ToUpperInvariant();
            string standard = suffix.StartsWith("N", StringComparison.Ordinal) ? "N"
                : suffix.StartsWith("M", StringComparison.Ordinal) ? "M"
                : string.Empty;
            if (standard.Length == 0 && nominal >= 420 && nominal != 450)
                standard = "N";

            bool thick = thickness_mm > 40.0;
            foreach (var row in Table31)
            {
                if (row.Grade == nominal && row.Standard == standard)
                    return yield ? (thick ? row.Fy80 : row.Fy40) : (thick ? row.Fu80 : row.Fu40);
            }

            return yield ? nominal : 0.0;
        }
    }
}
