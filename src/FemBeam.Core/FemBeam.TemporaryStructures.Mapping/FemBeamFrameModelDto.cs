using System;
using System.Collections.Generic;
using System.Linq;

namespace FemBeam.TemporaryStructures.Mapping
{
    /// <summary>
    /// The main beam as the temporary-structure tools see it: a straight line from X = 0 to Length_m
    /// with its span boundaries, section zones, supports and loads (by load case), and the library of
    /// profiles the props and lower beams may use.
    /// </summary>
    public sealed class FemBeamFrameModelDto
    {
        public string Name { get; set; } = string.Empty;

        public double Length_m { get; set; }

        public List<double> SpanBoundaryPositions_m { get; set; } = new List<double>();

        public List<FemBeamSectionZoneDto> SectionZones { get; set; } = new List<FemBeamSectionZoneDto>();

        public List<FemBeamSupportDto> Supports { get; set; } = new List<FemBeamSupportDto>();

        public List<FemBeamPointLoadDto> PointLoads { get; set; } = new List<FemBeamPointLoadDto>();

        public List<FemBeamLineLoadDto> LineLoads { get; set; } = new List<FemBeamLineLoadDto>();

        public Dictionary<string, FemBeamSectionDto> ProfilesByName { get; set; } =
            new Dictionary<string, FemBeamSectionDto>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Puts the beam in order: lists present, span boundaries on the beam, sorted and once each,
        /// section zones and loads running from X1 to X2 in order along the beam, supports by X.
        /// </summary>
        public void Normalize()
        {
            if (double.IsNaN(Length_m) || double.IsInfinity(Length_m) || Length_m < 0.0)
                Length_m = 0.0;

            double length = Length_m;
            SpanBoundaryPositions_m = (SpanBoundaryPositions_m ?? new List<double>())
                .Where(x => !double.IsNaN(x) && !double.IsInfinity(x))
                .Select(x => Math.Round(FrameEngine.NetFxCompat.Clamp(x, 0.0, length), 9))
                .Distinct()
                .OrderBy(x => x)
                .ToList();

            SectionZones = (SectionZones ?? new List<FemBeamSectionZoneDto>()).Where(z => z != null && z.Section != null).ToList();
            foreach (FemBeamSectionZoneDto zone in SectionZones)
            {
                if (zone.X2_m < zone.X1_m)
                {
                    double x = zone.X1_m; zone.X1_m = zone.X2_m; zone.X2_m = x;
                }
            }

            SectionZones = SectionZones.OrderBy(z => z.X1_m).ToList();

            LineLoads = (LineLoads ?? new List<FemBeamLineLoadDto>()).Where(l => l != null).ToList();
            foreach (FemBeamLineLoadDto load in LineLoads)
            {
                if (load.X2_m < load.X1_m)
                {
                    double x = load.X1_m; load.X1_m = load.X2_m; load.X2_m = x;
                    double qx = load.Qx1_kNpm; load.Qx1_kNpm = load.Qx2_kNpm; load.Qx2_kNpm = qx;
                    double qz = load.Qz1_kNpm; load.Qz1_kNpm = load.Qz2_kNpm; load.Qz2_kNpm = qz;
                }
            }

            PointLoads = (PointLoads ?? new List<FemBeamPointLoadDto>()).Where(p => p != null).OrderBy(p => p.X_m).ToList();
            Supports = (Supports ?? new List<FemBeamSupportDto>()).Where(s => s != null).OrderBy(s => s.X_m).ToList();
            ProfilesByName = ProfilesByName == null
                ? new Dictionary<string, FemBeamSectionDto>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, FemBeamSectionDto>(ProfilesByName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The load cases the loads of the beam belong to, in the order they first appear.</summary>
        public IEnumerable<string> GetLoadCases()
        {
            return PointLoads.Select(p => p.LoadCase)
                .Concat(LineLoads.Select(l => l.LoadCase))
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The section of the main beam at x: the zone that holds x, else the nearest zone, else the
        /// first profile of the library.
        /// </summary>
        public FemBeamSectionDto GetUpperBeamSectionAt(double x)
        {
            FemBeamSectionZoneDto zone = SectionZones
                .Where(z => z.Section != null)
                .OrderBy(z => x < z.X1_m ? z.X1_m - x : (x > z.X2_m ? x - z.X2_m : 0.0))
                .FirstOrDefault();
            if (zone != null)
                return zone.Section;

            FemBeamSectionDto first = ProfilesByName.Values.FirstOrDefault(p => p != null);
            if (first != null)
                return first;

            throw new InvalidOperationException("The beam has no section: give it a section zone or a profile.");
        }

        /// <summary>The library profile of that name, or the fallback where the name is empty or unknown.</summary>
        public FemBeamSectionDto ResolveProfile(string profileName, FemBeamSectionDto fallback)
        {
            if (!string.IsNullOrWhiteSpace(profileName) &&
                ProfilesByName.TryGetValue(profileName.Trim(), out FemBeamSectionDto section) &&
                section != null)
            {
                return section;
            }

            return fallback;
        }

        /// <summary>
        /// A two-span IPE 300 beam (2 x 6 m) under dead and imposed line loads and a point load,
        /// for the temporary-structure window when it is opened without a beam.
        /// </summary>
        public static FemBeamFrameModelDto CreateSample()
        {
            var ipe300 = new FemBeamSectionDto { ProfileName = "IPE300", E_kNpm2 = 2.1e8, A_m2 = 53.8e-4, I_m4 = 8356e-8 };
            var hea160 = new FemBeamSectionDto { ProfileName = "HEA160", E_kNpm2 = 2.1e8, A_m2 = 38.8e-4, I_m4 = 1673e-8 };

            var dto = new FemBeamFrameModelDto { Name = "Sample beam", Length_m = 12.0 };
            dto.SpanBoundaryPositions_m.AddRange(new[] { 0.0, 6.0, 12.0 });
            dto.SectionZones.Add(new FemBeamSectionZoneDto { X1_m = 0.0, X2_m = 12.0, Section = ipe300 });
            dto.ProfilesByName[ipe300.ProfileName] = ipe300;
            dto.ProfilesByName[hea160.ProfileName] = hea160;
            foreach (double x in dto.SpanBoundaryPositions_m)
            {
                dto.Supports.Add(new FemBeamSupportDto { X_m = x, FixX = x == 0.0, FixZ = true });
            }

            dto.LineLoads.Add(new FemBeamLineLoadDto { X1_m = 0.0, X2_m = 12.0, Qz1_kNpm = -5.0, Qz2_kNpm = -5.0, LoadCase = "G" });
            dto.LineLoads.Add(new FemBeamLineLoadDto { X1_m = 0.0, X2_m = 12.0, Qz1_kNpm = -3.0, Qz2_kNpm = -3.0, LoadCase = "Q" });
            dto.PointLoads.Add(new FemBeamPointLoadDto { X_m = 3.0, Fz_kN = -20.0, LoadCase = "Q" });
            dto.Normalize();
            return dto;
        }
    }
}
