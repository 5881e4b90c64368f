/*
 * Data carriers for the web-to-flange weld check of welded sections: a weld material preset, a
 * shear station along the beam, the check input, a result per weld line, a result per station, and
 * an envelope over stations. The input holds a profile and shear force directly and also a Station
 * with its own profile, shear and labels. A flag sits beside these that concerns the station
 * profile. A check result owns its line results and points to one of them as governing. The
 * envelope owns station summaries, and each summary points back to its full check result.
 */
using System.Collections.Generic;
using FemBeam.BeamGeometry;

namespace FemBeam.Design
{
    /// <summary>
    /// Groups strength values, a weld factor and a partial factor with a grade label; the check
    /// input has its own Fu_MPa, BetaW and GammaM2 fields and holds no reference to a preset.
    /// </summary>
    public sealed class WeldMaterialPreset
    {
        public double Fy_MPa { get; set; }
        public double Fu_MPa { get; set; }
        public double BetaW { get; set; }
        public double GammaM2 { get; set; }
        public string SteelGradeLabel { get; set; }
    }

    /// <summary>
    /// One position along the beam with its shear and profile; X_m, VEd_kN and the three label
    /// strings are mirrored on the line result, the check result and the station summary.
    /// </summary>
    public sealed class JointsShearStation
    {
        public double X_m { get; set; }
        public double VEd_kN { get; set; }
        public int SpanIndex { get; set; }
        public SteelProfile Profile { get; set; }
        public string StationLabel { get; set; }
        public string CombinationName { get; set; }
        public string SourceLabel { get; set; }
    }

    /// <summary>
    /// Input for one weld check at one shear value.
    /// </summary>
    public sealed class HattWebFlangeWeldCheckInput
    {
        public SteelProfile Profile { get; set; }
        public double VEd_kN { get; set; }
        public JointsShearStation Station { get; set; }
        public WeldCheckMethod Method { get; set; }
        /// <summary>
        /// This flag sits beside both Profile and Station.Profile, so a maintainer must keep both
        /// consistent when building an input.
        /// </summary>
        public bool UseStationProfileIfAvailable { get; set; }
        /// <summary>
        /// A single throat with per-web line counts for top and bottom sits alongside four
        /// per-corner throat and line-count fields; UseDifferentWelds is the flag next to them. The
        /// corner names (top/bottom, left/right) match IsTopFlange and IsLeftWeb on the line
        /// result.
        /// </summary>
        public double ProvidedThroat_mm { get; set; }
        public int TopWeldLinesPerWeb { get; set; }
        public int BottomWeldLinesPerWeb { get; set; }
        public bool UseDifferentWelds { get; set; }
        public double TopLeftProvidedThroat_mm { get; set; }
        public double TopRightProvidedThroat_mm { get; set; }
        public double BottomLeftProvidedThroat_mm { get; set; }
        public double BottomRightProvidedThroat_mm { get; set; }
        public int TopLeftWeldLines { get; set; }
        public int TopRightWeldLines { get; set; }
        public int BottomLeftWeldLines { get; set; }
        public int BottomRightWeldLines { get; set; }
        public double Fu_MPa { get; set; }
        public double BetaW { get; set; }
        public double GammaM2 { get; set; }

        /// <summary>
        /// Six additional force components per unit length, three for the top and three for the
        /// bottom flange, correspond to ExtraParallel, ExtraTransverse and ExtraNormal on each line
        /// result.
        /// </summary>
        public WeldShearDistributionMode DistributionMode { get; set; }
        public double TopExtraParallel_NPerMm { get; set; }
        public double TopExtraTransverse_NPerMm { get; set; }
        public double TopExtraNormal_NPerMm { get; set; }
        public double BottomExtraParallel_NPerMm { get; set; }
        public double BottomExtraTransverse_NPerMm { get; set; }
        public double BottomExtraNormal_NPerMm { get; set; }

        /// <summary>
        /// The shelf line loads are in kN per m, while the line result holds
        /// BottomShelfVertical_NPerMm; the two units are numerically equal, since 1 kN/m = 1000 N /
        /// 1000 mm = 1 N/mm.
        /// </summary>
        public bool UseBottomShelfLoadModel { get; set; }
        public double BottomShelfLoadLeft_kNPerM { get; set; }
        public double BottomShelfLoadRight_kNPerM { get; set; }

        /// <summary>
        /// Matches BottomShelfEccentricity_mm and BottomShelfEccentricityConsidered on the line
        /// result.
        /// </summary>
        public bool ConsiderBottomShelfEccentricity { get; set; }
    }

    /// <summary>
    /// Result for one weld line, located by IsTopFlange and IsLeftWeb. Fields run from shear-flow
    /// inputs (Q, total flow, share, parallel flow) through added and design force components,
    /// stresses and limits, to provided and required sizes and utilisations.
    /// </summary>
    public sealed class HattWebFlangeWeldLineResult
    {
        public string Name { get; set; }
        public bool IsTopFlange { get; set; }
        public bool IsLeftWeb { get; set; }
        public double X_m { get; set; }
        public double VEd_kN { get; set; }
        public string StationLabel { get; set; }
        public string CombinationName { get; set; }
        public string SourceLabel { get; set; }
        public WeldCheckMethod Method { get; set; }
        public double Q_mm3 { get; set; }
        public double TotalShearFlow_NPerMm { get; set; }
        public double Share { get; set; }
        public double ShearFlowParallel_NPerMm { get; set; }
        public double ExtraParallel_NPerMm { get; set; }
        public double ExtraTransverse_NPerMm { get; set; }
        public double ExtraNormal_NPerMm { get; set; }

        public double BottomShelfVertical_NPerMm { get; set; }
        public double BottomShelfEccentricity_mm { get; set; }
        public bool BottomShelfEccentricityConsidered { get; set; }

        public double SigmaBending_MPa { get; set; }
        public double DesignParallel_NPerMm { get; set; }
        public double DesignTransverse_NPerMm { get; set; }
        public double DesignNormal_NPerMm { get; set; }
        public double ResultantForce_NPerMm { get; set; }
        public double ProvidedThroat_mm { get; set; }
        public double ProvidedLeg_mm { get; set; }
        public int WeldLines { get; set; }
        public double FvwD_MPa { get; set; }
        public double BasicLimit_MPa { get; set; }
        public double SigmaPerpLimit_MPa { get; set; }
        public double SigmaPerp_MPa { get; set; }
        public double TauPerp_MPa { get; set; }
        public double TauParallel_MPa { get; set; }
        public double EquivalentStress_MPa { get; set; }
        public double ProvidedCapacity_NPerMm { get; set; }
        public double RequiredThroat_mm { get; set; }
        public double RequiredLeg_mm { get; set; }
        /// <summary>
        /// Three separate utilisations are kept, overall, equivalent-stress and
        /// perpendicular-normal-stress, with one IsOk flag for the line.
        /// </summary>
        public double Utilization { get; set; }
        public double EquivalentUtilization { get; set; }
        public double SigmaPerpUtilization { get; set; }
        public bool IsOk { get; set; }
    }

    /// <summary>
    /// Check result for one station: section data, strength limits, provided and required weld
    /// sizes, and per-line results.
    /// </summary>
    public sealed class HattWebFlangeWeldCheckResult
    {
        public string ProfileName { get; set; }
        public string TopologyLabel { get; set; }
        public WeldedSectionWeldTopology Topology { get; set; }
        public bool ShelfEffectsApplicable { get; set; }
        public WeldCheckMethod Method { get; set; }
        public double X_m { get; set; }
        public double VEd_kN { get; set; }
        public string StationLabel { get; set; }
        public string CombinationName { get; set; }
        public string SourceLabel { get; set; }
        public double Iy_mm4 { get; set; }
        public double Zbar_mm { get; set; }
        public double FvwD_MPa { get; set; }
        public double BasicLimit_MPa { get; set; }
        public double SigmaPerpLimit_MPa { get; set; }
        public bool UseDifferentWelds { get; set; }
        public double ProvidedThroat_mm { get; set; }
        public double ProvidedLeg_mm { get; set; }
        public double RequiredThroat_mm { get; set; }
        public double RequiredLeg_mm { get; set; }
        /// <summary>
        /// Required throat and utilisation are kept separately for the top and bottom flanges as
        /// well as overall.
        /// </summary>
        public double TopRequiredThroat_mm { get; set; }
        public double BottomRequiredThroat_mm { get; set; }
        public double TopUtilization { get; set; }
        public double BottomUtilization { get; set; }
        public double GoverningUtilization { get; set; }
        public bool IsOk { get; set; }
        public HattWebFlangeWeldLineResult GoverningLine { get; set; }
        /// <summary>
        /// Both lists have private setters and are created in the constructor, so outside code can
        /// add items but cannot leave them null.
        /// </summary>
        public List<HattWebFlangeWeldLineResult> Lines { get; private set; }
        public List<string> Warnings { get; private set; }

        public HattWebFlangeWeldCheckResult()
        {
            Lines = new List<HattWebFlangeWeldLineResult>();
            Warnings = new List<string>();
        }
    }

    /// <summary>
    /// Headline numbers of one station's check, with the full check result kept in Result.
    /// </summary>
    public sealed class HattWebFlangeWeldStationSummary
    {
        public double X_m { get; set; }
        public double VEd_kN { get; set; }
        public string StationLabel { get; set; }
        public string CombinationName { get; set; }
        public string SourceLabel { get; set; }
        public string ProfileName { get; set; }
        public double TopUtilization { get; set; }
        public double BottomUtilization { get; set; }
        public double GoverningUtilization { get; set; }
        public double TopRequiredThroat_mm { get; set; }
        public double BottomRequiredThroat_mm { get; set; }
        public double RequiredThroat_mm { get; set; }
        public bool IsOk { get; set; }
        public HattWebFlangeWeldCheckResult Result { get; set; }
    }

    /// <summary>
    /// Envelope over stations; GoverningResult, GoverningStation and GoverningLine point into the
    /// Stations list and its results rather than holding separate data.
    /// </summary>
    public sealed class HattWebFlangeWeldEnvelopeResult
    {
        public string ProfileName { get; set; }
        public WeldCheckMethod Method { get; set; }
        /// <summary>
        /// Private setters with constructor initialisation keep both lists non-null for callers.
        /// </summary>
        public List<HattWebFlangeWeldStationSummary> Stations { get; private set; }
        public List<string> Warnings { get; private set; }
        public HattWebFlangeWeldCheckResult GoverningResult { get; set; }
        public HattWebFlangeWeldStationSummary GoverningStation { get; set; }
        public HattWebFlangeWeldLineResult GoverningLine { get; set; }
        public double GoverningUtilization { get; set; }
        public double RequiredThroat_mm { get; set; }
        public double RequiredLeg_mm { get; set; }
        public bool IsOk { get; set; }

        public HattWebFlangeWeldEnvelopeResult()
        {
            Stations = new List<HattWebFlangeWeldStationSummary>();
            Warnings = new List<string>();
        }
    }
}
