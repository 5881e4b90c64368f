/*
 * Holds the LTB factors dialog's inputs and results, and recomputes after every change. Input
 * setters go through SetInput, which raises PropertyChanged and then calls Recalculate.
 * Recalculate resolves the load heights, picks C1/C2/C3 by the selected method, builds
 * LateralTorsionalBuckling Inputs and runs Compute for Mcr. It writes the results through
 * SetOutput, which only raises. The _recalculating flag stops a setter called during a
 * recalculation from starting a nested one. Profile is the one input compared by reference rather
 * than by value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using FemBeam.BeamGeometry;
using FemBeam.Design;
using static FemBeam.Design.LateralTorsionalBuckling;

namespace FemBeam.Views
{
    public partial class LtbFactorsWindow
    {
        /// <summary>
        /// The dialog's state: the span's LTB basis (profile, Lb, kz = kLTB, kw, E, G, load height, cantilever),
        /// the moments, the method, and the C1/C2/C3, Mcr, μcr, κwt, ζg, ζj they give. Every input recalculates;
        /// the C-factors come from LateralTorsionalBuckling's tables and Mcr from its Annex I Compute.
        /// </summary>
        public sealed class Vm : INotifyPropertyChanged
        {
            private string _titleLine;
            private string _subtitleLine;
            private SteelProfile _profile;
            private double _lb_m;
            private double _kLTB = 1.0;
            private double _kw = 1.0;
            /// <summary>
            /// These are the starting moduli. Setting E_MPa or G_MPa through its property
            /// recalculates at once.
            /// </summary>
            private double _e_MPa = 210000.0;
            private double _g_MPa = 81000.0;
            private bool _isCantilever;
            private CantileverTransverseLoad _cantileverLoad = CantileverTransverseLoad.UniformLoadQ;
            private LoadApplicationPoint _loadPoint = LoadApplicationPoint.TopFlange;
            /// <summary>
            /// These are inputs for a custom load point. For every other point, Recalculate
            /// overwrites them with values derived from the profile.
            /// </summary>
            private double _zg_mm;
            private double _zj_mm;
            private CFactorMethod _selectedMethod = CFactorMethod.Annex_A_BS_EN_1993_1_1_2005;
            private DefaultC2ModeKind _defaultC2Mode = DefaultC2ModeKind.Quarter;
            private double _psi = 1.0;
            private double _mmax_kNm;
            private double _m025_kNm;
            private double _m05_kNm;
            private double _m075_kNm;
            /// <summary>
            /// The manual factors start at C1 = 1, C2 = 0, C3 = 0, which is what the Manual method
            /// uses until the user types others.
            /// </summary>
            private double _manualC1 = 1.0;
            private double _manualC2;
            private double _manualC3;

            private double _c1Calc = 1.0;
            private double _c2Calc;
            private double _c3Calc;
            private double _mcr_kNm;
            private double _muCr;
            private double _kappaWt;
            private double _zetaG;
            private double _zetaJ;
            private string _notes;
            /// <summary>
            /// True only while Recalculate runs. The finally block resets it even if the
            /// calculation throws.
            /// </summary>
            private bool _recalculating;

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Every value of each enum, in declaration order, offered as the dialog's choices.
            /// </summary>
            public CFactorMethod[] Methods { get; } = (CFactorMethod[])Enum.GetValues(typeof(CFactorMethod));
            public DefaultC2ModeKind[] C2Modes { get; } = (DefaultC2ModeKind[])Enum.GetValues(typeof(DefaultC2ModeKind));
            public LoadApplicationPoint[] LoadPoints { get; } = (LoadApplicationPoint[])Enum.GetValues(typeof(LoadApplicationPoint));
            public CantileverTransverseLoad[] CantileverLoads { get; } = (CantileverTransverseLoad[])Enum.GetValues(typeof(CantileverTransverseLoad));

            /// <summary>
            /// Title and subtitle use SetOutput, so setting them never starts a recalculation.
            /// </summary>
            public string TitleLine { get { return _titleLine; } set { SetOutput(ref _titleLine, value, nameof(TitleLine)); } }
            public string SubtitleLine { get { return _subtitleLine; } set { SetOutput(ref _subtitleLine, value, nameof(SubtitleLine)); } }

            public SteelProfile Profile
            {
                get { return _profile; }
                set
                {
                    // Only assigning the same instance is ignored. A different object with equal
                    // data still recalculates.
                    if (ReferenceEquals(_profile, value)) return;
                    _profile = value;
                    Raise(nameof(Profile));
                    // ProfileText is derived from the profile, so its change is raised as well.
                    Raise(nameof(ProfileText));
                    Recalculate();
                }
            }

            public string ProfileText
            {
                get
                {
                    if (_profile == null) return "(no profile)";
                    // Falls back from the profile name to the series, then to a placeholder when
                    // the series is null.
                    return !string.IsNullOrWhiteSpace(_profile.Profile) ? _profile.Profile : (_profile.Series ?? "(profile)");
                }
            }

            public double Lb_m { get { return _lb_m; } set { SetInput(ref _lb_m, value, nameof(Lb_m)); } }
            public double kLTB { get { return _kLTB; } set { SetInput(ref _kLTB, value, nameof(kLTB)); } }
            public double kw { get { return _kw; } set { SetInput(ref _kw, value, nameof(kw)); } }
            public double E_MPa { get { return _e_MPa; } set { SetInput(ref _e_MPa, value, nameof(E_MPa)); } }
            public double G_MPa { get { return _g_MPa; } set { SetInput(ref _g_MPa, value, nameof(G_MPa)); } }
            public bool IsCantilever { get { return _isCantilever; } set { SetInput(ref _isCantilever, value, nameof(IsCantilever)); } }
            public CantileverTransverseLoad CantileverLoad { get { return _cantileverLoad; } set { SetInput(ref _cantileverLoad, value, nameof(CantileverLoad)); } }

            public LoadApplicationPoint LoadPoint
            {
                get { return _loadPoint; }
                set
                {
                    SetInput(ref _loadPoint, value, nameof(LoadPoint));
                    // Raised after SetInput has already recalculated, so the custom z fields are
                    // enabled or disabled to match.
                    Raise(nameof(IsCustomLoadPoint));
                }
            }

            /// <summary>z_g and z_j are typed in only for a custom load point; otherwise they follow the profile depth.</summary>
            public bool IsCustomLoadPoint => _loadPoint == LoadApplicationPoint.Custom;

            public double Zg_mm { get { return _zg_mm; } set { SetInput(ref _zg_mm, value, nameof(Zg_mm)); } }
            public double Zj_mm { get { return _zj_mm; } set { SetInput(ref _zj_mm, value, nameof(Zj_mm)); } }

            public CFactorMethod SelectedMethod
            {
                get { return _selectedMethod; }
                set
                {
                    SetInput(ref _selectedMethod, value, nameof(SelectedMethod));
                    // Both of these are derived from the method, so they are raised as well.
                    Raise(nameof(IsManual));
                    Raise(nameof(MethodDescription));
                }
            }

            public bool IsManual => _selectedMethod == CFactorMethod.Manual;

            public string MethodDescription
            {
                get
                {
                    switch (_selectedMethod)
                    {
                        case CFactorMethod.Manual:
                            return "Manual: C1, C2 and C3 as entered.";
                        case CFactorMethod.Annex_B_B1_BS_EN_1993_1_1_2005:
                            return "Cantilever (Annex I): C1 and C2 from κwt and ζg for the tip or uniform load, C3 = 0.";
                        case CFactorMethod.Table_F11_ENV_1993_1_1_1992:
                            return "Table F.1.1 (end moments, legacy): C1 and C3 from ψ and kz, with the selected C2.";
                        default:
                            return "General beam: C1 from the quarter-point moments M0.25/M0.5/M0.75 and Mmax, the selected C2, C3 = 0.";
                    }
                }
            }

            public DefaultC2ModeKind DefaultC2Mode { get { return _defaultC2Mode; } set { SetInput(ref _defaultC2Mode, value, nameof(DefaultC2Mode)); } }
            public double Psi { get { return _psi; } set { SetInput(ref _psi, value, nameof(Psi)); } }
            public double Mmax_kNm { get { return _mmax_kNm; } set { SetInput(ref _mmax_kNm, value, nameof(Mmax_kNm)); } }
            public double M025_kNm { get { return _m025_kNm; } set { SetInput(ref _m025_kNm, value, nameof(M025_kNm)); } }
            public double M05_kNm { get { return _m05_kNm; } set { SetInput(ref _m05_kNm, value, nameof(M05_kNm)); } }
            public double M075_kNm { get { return _m075_kNm; } set { SetInput(ref _m075_kNm, value, nameof(M075_kNm)); } }
            public double ManualC1 { get { return _manualC1; } set { SetInput(ref _manualC1, value, nameof(ManualC1)); } }
            public double ManualC2 { get { return _manualC2; } set { SetInput(ref _manualC2, value, nameof(ManualC2)); } }
            public double ManualC3 { get { return _manualC3; } set { SetInput(ref _manualC3, value, nameof(ManualC3)); } }

            public double C1Calc { get { return _c1Calc; } private set { SetOutput(ref _c1Calc, value, nameof(C1Calc)); } }
            public double C2Calc { get { return _c2Calc; } private set { SetOutput(ref _c2Calc, value, nameof(C2Calc)); } }
            public double C3Calc { get { return _c3Calc; } private set { SetOutput(ref _c3Calc, value, nameof(C3Calc)); } }
            public double Mcr_kNm { get { return _mcr_kNm; } private set { SetOutput(ref _mcr_kNm, value, nameof(Mcr_kNm)); } }
            public double MuCr { get { return _muCr; } private set { SetOutput(ref _muCr, value, nameof(MuCr)); } }
            public double KappaWt { get { return _kappaWt; } private set { SetOutput(ref _kappaWt, value, nameof(KappaWt)); } }
            public double ZetaG { get { return _zetaG; } private set { SetOutput(ref _zetaG, value, nameof(ZetaG)); } }
            public double ZetaJ { get { return _zetaJ; } private set { SetOutput(ref _zetaJ, value, nameof(ZetaJ)); } }
            public string Notes { get { return _notes; } private set { SetOutput(ref _notes, value, nameof(Notes)); } }

            /// <summary>C1/C2/C3 by the selected method, then Mcr with them (EN 1993-1-1 Annex I).</summary>
            public void Recalculate()
            {
                if (_recalculating) return;
                _recalculating = true;
                try
                {
                    List<string> notes = new List<string>();
                    // A kLTB of zero or below (for example 0) becomes 1.0 for the C-factor tables.
                    // BuildInputs still passes the raw _kLTB on to the builder.
                    double k = _kLTB > 1e-9 ? _kLTB : 1.0;

                    // Load height: a custom point keeps the typed z-values; the others follow the profile.
                    if (_profile != null && _loadPoint != LoadApplicationPoint.Custom)
                    {
                        double zg, zj;
                        // Written through SetOutput, so the resolved values appear in the dialog
                        // without starting another recalculation.
                        LtbInputBuilder.ResolveZgZj_mm(_profile, _loadPoint, _zg_mm, _zj_mm, out zg, out zj);
                        SetOutput(ref _zg_mm, zg, nameof(Zg_mm));
                        SetOutput(ref _zj_mm, zj, nameof(Zj_mm));
                    }

                    double c1, c2, c3;
                    switch (_selectedMethod)
                    {
                        case CFactorMethod.Manual:
                            c1 = _manualC1;
                            c2 = _manualC2;
                            c3 = _manualC3;
                            break;

                        case CFactorMethod.Annex_B_B1_BS_EN_1993_1_1_2005:
                            // Preset to 0 so that the fallback path leaves C2 at 0.
                            c2 = 0.0;
                            c3 = 0.0;
                            double a1, a2;
                            string annexNote = null;
                            Inputs cantilever = BuildInputs(1.0, 0.0, 0.0);
                            if (cantilever != null)
                                cantilever.CantileverLoad = _cantileverLoad;

                            if (cantilever != null && TryComputeCantileverC1C2_AnnexI(cantilever, out a1, out a2, out annexNote))
                            {
                                c1 = a1;
                                c2 = a2;
                            }
                            else
                            {
                                // As LtbUnbracedSegmentDesign: Table F.1.1 when Annex I cannot be applied.
                                c1 = ComputeC1_TableF11_Public(_psi, k);
                                // Fallback: C1 and C3 come from the ψ table, and C2 stays 0.
                                c3 = ComputeC3_TableF11_Public(_psi, k);
                                notes.Add("Cantilever Annex I not applicable; Table F.1.1 used.");
                            }

                            if (!string.IsNullOrWhiteSpace(annexNote))
                                notes.Add(annexNote);
                            break;

                        case CFactorMethod.Table_F11_ENV_1993_1_1_1992:
                            c1 = ComputeC1_TableF11_Public(_psi, k);
                            c2 = SelectedC2(k);
                            c3 = ComputeC3_TableF11_Public(_psi, k);
                            break;

                        default:
                            // Absolute values are used, so sagging and hogging moments of the same
                            // size give the same C1. Example: Mmax = −80 is read as 80.
                            c1 = ComputeC1_QuarterMoments_Public(Math.Abs(_mmax_kNm), Math.Abs(_m025_kNm), Math.Abs(_m05_kNm), Math.Abs(_m075_kNm), k);
                            c2 = SelectedC2(k);
                            c3 = 0.0;
                            break;
                    }

                    // The factors are shown even when Mcr cannot be computed below.
                    C1Calc = c1;
                    C2Calc = c2;
                    C3Calc = c3;

                    // Built again, now with the final factors, for the Mcr calculation.
                    Inputs inputs = BuildInputs(c1, c2, c3);
                    if (inputs == null)
                    {
                        // A missing profile is reported before a non-positive Lb, matching the
                        // order of the checks in BuildInputs.
                        notes.Add(_profile == null ? "No profile: Mcr not computed." : "Lb must be > 0: Mcr not computed.");
                        Mcr_kNm = 0.0;
                        MuCr = 0.0;
                        KappaWt = 0.0;
                        ZetaG = 0.0;
                        ZetaJ = 0.0;
                    }
                    else
                    {
                        Result r = Compute(inputs);
                        // A NaN or non-positive Mcr is shown as 0. N·mm ÷ 1e6 gives kN·m, so 250e6
                        // N·mm becomes 250 kNm.
                        bool hasMcr = !double.IsNaN(r.Mcr_Nmm) && r.Mcr_Nmm > 0.0;
                        Mcr_kNm = hasMcr ? r.Mcr_Nmm / 1e6 : 0.0;
                        MuCr = r.MuCr;
                        KappaWt = r.KappaWt;
                        ZetaG = r.ZetaG;
                        ZetaJ = r.ZetaJ;
                        notes.AddRange(r.Notes);
                    }

                    // The method's notes come first and Compute's notes follow, one per line.
                    Notes = string.Join(Environment.NewLine, notes);
                }
                finally
                {
                    _recalculating = false;
                }
            }

            private double SelectedC2(double k)
            {
                // Mid gives a single point load at mid-span. Any other mode gives point loads at
                // the quarter points.
                return _defaultC2Mode == DefaultC2ModeKind.Mid
                    ? LtbTransverseLoadC2.PointLoadAtMidSpan(k)
                    : LtbTransverseLoadC2.PointLoadsAtQuarterPoints(k);
            }

            // The span's Annex I inputs with the given C-factors; z_g/z_j as resolved above. Mcr does not use
            // fy or the section class: the builder gets LateralTorsionalBuckling's own defaults for them.
            private Inputs BuildInputs(double c1, double c2, double c3)
            {
                // Written as !(x > 1e-9) so that a NaN length is also rejected.
                if (_profile == null || !(_lb_m > 1e-9))
                    return null;

                Inputs defaults = new Inputs();
                return LtbInputBuilder.ForMajorBendingYy(
                    _profile, _lb_m, defaults.Fy_MPa, defaults.SecClass, defaults.GammaM1, _e_MPa, _g_MPa,
                    _kLTB, _kw, _psi, defaults.Curve, null, _isCantilever, c1, c2, c3,
                    LoadApplicationPoint.Custom, _zg_mm, _zj_mm);
            }

            private void SetInput<T>(ref T field, T value, string name)
            {
                // The check uses exact equality, so writing back an identical value neither raises
                // nor recalculates.
                if (EqualityComparer<T>.Default.Equals(field, value)) return;
                field = value;
                Raise(name);
                Recalculate();
            }

            private void SetOutput<T>(ref T field, T value, string name)
            {
                if (EqualityComparer<T>.Default.Equals(field, value)) return;
                field = value;
                Raise(name);
            }

            private void Raise(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
