/*
 * Holds the per-span lateral-torsional buckling inputs and results for the advanced design window,
 * plus the row type shown in its result table. SpanLtbInput pairs each editable value with a
 * manual-override flag or a nullable override. Every setter compares before storing, so an
 * unchanged value raises no PropertyChanged. Setters also raise notifications for the computed
 * properties that depend on them: LbEff_m, the absolute moments, the section-class texts and
 * HasAnyManualOverride. Loading code can set SuppressManualFlags so profile assignments are not
 * marked as manual, and ApplyAnnexIMomentsFromAnalysisIfAllowed leaves the four moments untouched
 * once they are flagged as manual.
 */
using System;
using System.ComponentModel;
using System.Windows;
using FemBeam.BeamGeometry;
using FemBeam.Design;
using static FemBeam.Design.Eurocode3;
using static FemBeam.Design.LateralTorsionalBuckling;

namespace FemBeam.Views
{
    public partial class AdvancedDesignWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// One instance per span; bindings see edits through PropertyChanged, and each manual flag
        /// or nullable override feeds HasAnyManualOverride, which turns true as soon as any one of
        /// them is set.
        /// </summary>
        public sealed class SpanLtbInput : INotifyPropertyChanged
        {
            /// <summary>
            /// Set by ProfileOverride unless SuppressManualFlags is on; its own setter also
            /// refreshes HasAnyManualOverride.
            /// </summary>
            private bool _profileManuallyOverridden;

            /// <summary>
            /// While true, assigning ProfileOverride leaves ProfileManuallyOverridden unchanged,
            /// and assigning Lb_m writes the Lb flag field directly without a LbManuallyOverridden
            /// notification; the Lb flag itself is still updated. It is a plain auto-property,
            /// raises no notification, and nothing in this class resets it.
            /// </summary>
            public bool SuppressManualFlags { get; set; }

            private int _spanIndex;
            private double _lspan_m;
            private SteelProfile _profileOverride;
            private string _profileNameFallback;

            private bool _lbManuallyOverridden;
            /// <summary>
            /// Null means no explicit length, so LbEff_m falls back to the span length.
            /// </summary>
            private double? _lb_m;

            private string _materialName;
            private string _materialSource;
            private double? _fy_MPa;

            /// <summary>
            /// Defaults hold until a caller assigns values: Class2 for SectionClass, and Class4 for
            /// the MPlus and MMinus classes, which display as a dash until their Has flag is true.
            /// </summary>
            private SectionClass _sectionClass = SectionClass.Class2;

            private bool _hasSectionClassMPlus;
            private SectionClass _sectionClassMPlus = SectionClass.Class4;
            /// <summary>
            /// Plain auto-property, so changing it raises no PropertyChanged, unlike the class
            /// value it accompanies.
            /// </summary>
            public string SectionClassMPlusSource { get; set; }
            private bool _hasSectionClassMMinus;
            private SectionClass _sectionClassMMinus = SectionClass.Class4;
            public string SectionClassMMinusSource { get; set; }

            private BucklingCurve _bucklingCurve = BucklingCurve.b;

            private bool _editMaterialEG;
            /// <summary>
            /// Defaults of 210000 and 81000 MPa; the E and G setters do not check EditMaterialEG.
            /// </summary>
            private double _e_MPa = 210000.0;
            private double _g_MPa = 81000.0;

            private double _kLTB = 1.0;
            private double _kw = 1.0;

            private double? _psiOverride;

            /// <summary>
            /// The *Used values take no part in HasAnyManualOverride, while every *Override below
            /// does.
            /// </summary>
            private double? _psiLT;
            private double? _c1Used;
            private double? _c2Used;
            private double? _c3Used;
            private double? _c1Override;
            private double? _c2Override;
            private double? _c3Override;
            private bool _hasHoggingEnd;

            private string _info;

            private int _segs;
            private bool _useSegments;

            private string _restraintsRelText;

            private LoadApplicationPoint _loadPoint;
            private double? _customZg_mm;
            private double? _customZj_mm;

            private double? _mcrUsed_kNm;

            private double? _muCrUsed;
            private double? _kappaWtUsed;
            private double? _zetaGUsed;
            private double? _zetaJUsed;

            private bool _cantileverManuallyOverridden;
            private bool _isCantilever;

            // |M| at quarter points
            private bool _annexIMomentsManuallyOverridden;
            private double? _mmaxSigned_kNm;
            private double? _m025_kNm;
            private double? _m05_kNm;
            private double? _m075_kNm;

            /// <summary>
            /// Null means no override of the method or C2 mode; a value counts toward
            /// HasAnyManualOverride.
            /// </summary>
            private LtbFactorsWindow.CFactorMethod? _cFactorMethodOverride;
            private LtbFactorsWindow.DefaultC2ModeKind? _defaultC2ModeOverride;

            private double? _psiRaw;
            private double? _manualC1Raw;
            private double? _manualC2Raw;
            private double? _manualC3Raw;

            /// <summary>
            /// Default transverse load case until a caller assigns another.
            /// </summary>
            private CantileverTransverseLoad _cantileverLoad = CantileverTransverseLoad.UniformLoadQ;
public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Does nothing when no handler is attached; the name passed must match the property
            /// exactly for bindings to refresh, which nameof keeps in step.
            /// </summary>
            private void OnPropertyChanged(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

            public bool ProfileManuallyOverridden
            {
                get => _profileManuallyOverridden;
                set
                {
                    // The same equality guard opens every setter here, so reassigning the current
                    // value stores nothing and raises no notification.
                    if (_profileManuallyOverridden == value) return;
                    _profileManuallyOverridden = value;
                    OnPropertyChanged(nameof(ProfileManuallyOverridden));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public int SpanIndex
            {
                get => _spanIndex;
                set
                {
                    if (_spanIndex == value) return;
                    _spanIndex = value;
                    OnPropertyChanged(nameof(SpanIndex));
                }
            }

            public double Lspan_m
            {
                get => _lspan_m;
                set
                {
                    // Doubles are compared with a 1e-9 tolerance, so changing 6.0 to 6.0000000001
                    // is dropped without storing it.
                    if (Math.Abs(_lspan_m - value) < 1e-9) return;
                    _lspan_m = value;

                    // if Lb wasn't manually overridden, keep it synced to span length (so "E" always has a value)
                    if (!LbManuallyOverridden)
                    {
                        // Writes the field rather than Lb_m so the manual flag stays false; the
                        // old length is discarded and LbEff_m follows the new span, e.g. a 6 m
                        // span gives LbEff_m of 6 m.
                        _lb_m = null;
                        OnPropertyChanged(nameof(Lb_m));
                    }

                    OnPropertyChanged(nameof(Lspan_m));
                    // LbEff_m is raised on every span change, whichever branch above ran.
                    OnPropertyChanged(nameof(LbEff_m));
                }
            }

            public SteelProfile ProfileOverride
            {
                get => _profileOverride;
                set
                {
                    // Reference comparison: a different object with identical data still counts as
                    // a change and re-raises all three notifications.
                    if (ReferenceEquals(_profileOverride, value)) return;
                    _profileOverride = value;
                    if (!SuppressManualFlags)
                    {
                        // A non-null profile marks the span manual and null clears the mark, but
                        // only when SuppressManualFlags is false.
                        ProfileManuallyOverridden = (_profileOverride != null);
                    }
                    OnPropertyChanged(nameof(ProfileOverride));
                    OnPropertyChanged(nameof(ProfileName));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public string ProfileName
            {
                // Preference order: the override's Profile, then its Series, then an empty string;
                // with no override, the stored fallback name, or empty when that is null.
                get => ProfileOverride != null ? (ProfileOverride.Profile ?? ProfileOverride.Series ?? string.Empty) : (_profileNameFallback ?? string.Empty);
                // The setter stores only the fallback, so while an override exists an assignment
                // changes nothing visible, although a notification is still raised.
                set
                {
                    if (_profileNameFallback == value) return;
                    _profileNameFallback = value;
                    OnPropertyChanged(nameof(ProfileName));
                }
            }

            public bool LbManuallyOverridden
            {
                get => _lbManuallyOverridden;
                set
                {
                    if (_lbManuallyOverridden == value) return;
                    _lbManuallyOverridden = value;
                    OnPropertyChanged(nameof(LbManuallyOverridden));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public double? Lb_m
            {
                get => _lb_m;
                set
                {
                    // Nullable comparison: null against null is equal, and null against any number
                    // is a change.
                    if (_lb_m == value) return;
                    _lb_m = value;
                    if (!SuppressManualFlags)
                    {
                        // Only a length above 1e-9 counts as manual; null, 0 or a negative value
                        // clears the flag, e.g. Lb_m = 0 leaves LbEff_m at the span length.
                        LbManuallyOverridden = (_lb_m.HasValue && _lb_m.Value > 1e-9);
                    }
                    else
                    {
                        // The field is written directly, so LbManuallyOverridden raises no
                        // notification of its own here; HasAnyManualOverride below is still
                        // raised.
                        _lbManuallyOverridden = (_lb_m.HasValue && _lb_m.Value > 1e-9);
                    }
                    OnPropertyChanged(nameof(Lb_m));
                    OnPropertyChanged(nameof(LbEff_m));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            /// <summary>
            /// An explicit length above 1e-9 wins, otherwise the span length with a 0.1 m floor,
            /// e.g. Lb_m 3.5 gives 3.5 whatever the span, while Lb_m null and Lspan_m 0.05 gives
            /// 0.1.
            /// </summary>
            public double LbEff_m => (Lb_m.HasValue && Lb_m.Value > 1e-9) ? Lb_m.Value : Math.Max(0.1, Lspan_m);

            public string MaterialName
            {
                get => _materialName;
                set { if (_materialName == value) return; _materialName = value; OnPropertyChanged(nameof(MaterialName)); }
            }

            public string MaterialSource
            {
                get => _materialSource;
                set { if (_materialSource == value) return; _materialSource = value; OnPropertyChanged(nameof(MaterialSource)); }
            }

            public double? Fy_MPa
            {
                get => _fy_MPa;
                set { if (_fy_MPa == value) return; _fy_MPa = value; OnPropertyChanged(nameof(Fy_MPa)); }
            }

            public SectionClass SectionClass
            {
                get => _sectionClass;
                set { if (_sectionClass == value) return; _sectionClass = value; OnPropertyChanged(nameof(SectionClass)); }
            }

            public bool HasSectionClassMPlus
            {
                get => _hasSectionClassMPlus;
                // The Has flag drives the text property, so both are raised together.
                set { if (_hasSectionClassMPlus == value) return; _hasSectionClassMPlus = value; OnPropertyChanged(nameof(HasSectionClassMPlus)); OnPropertyChanged(nameof(SectionClassMPlusText)); }
            }

            public SectionClass SectionClassMPlus
            {
                get => _sectionClassMPlus;
                set
                {
                    if (_sectionClassMPlus == value) return;
                    _sectionClassMPlus = value;
                    OnPropertyChanged(nameof(SectionClassMPlus));
                    OnPropertyChanged(nameof(SectionClassMPlusText));
                }
            }

            /// <summary>
            /// Shows the enum name only once HasSectionClassMPlus is true, so the Class4 default
            /// never appears on its own.
            /// </summary>
            public string SectionClassMPlusText => HasSectionClassMPlus ? SectionClassMPlus.ToString() : "—";

            public bool HasSectionClassMMinus
            {
                get => _hasSectionClassMMinus;
                set { if (_hasSectionClassMMinus == value) return; _hasSectionClassMMinus = value; OnPropertyChanged(nameof(HasSectionClassMMinus)); OnPropertyChanged(nameof(SectionClassMMinusText)); }
            }

            public SectionClass SectionClassMMinus
            {
                get => _sectionClassMMinus;
                set
                {
                    if (_sectionClassMMinus == value) return;
                    _sectionClassMMinus = value;
                    OnPropertyChanged(nameof(SectionClassMMinus));
                    OnPropertyChanged(nameof(SectionClassMMinusText));
                }
            }

            /// <summary>
            /// Same rule as the MPlus text: a dash until HasSectionClassMMinus is true.
            /// </summary>
            public string SectionClassMMinusText => HasSectionClassMMinus ? SectionClassMMinus.ToString() : "—";


            public BucklingCurve BucklingCurve
            {
                get => _bucklingCurve;
                set { if (_bucklingCurve == value) return; _bucklingCurve = value; OnPropertyChanged(nameof(BucklingCurve)); }
            }

            public bool EditMaterialEG
            {
                get => _editMaterialEG;
                set { if (_editMaterialEG == value) return; _editMaterialEG = value; OnPropertyChanged(nameof(EditMaterialEG)); }
            }

            public double E_MPa
            {
                get => _e_MPa;
                // Same 1e-9 tolerance as the other double setters; values are stored without range
                // checks.
                set { if (Math.Abs(_e_MPa - value) < 1e-9) return; _e_MPa = value; OnPropertyChanged(nameof(E_MPa)); }
            }

            public double G_MPa
            {
                get => _g_MPa;
                set { if (Math.Abs(_g_MPa - value) < 1e-9) return; _g_MPa = value; OnPropertyChanged(nameof(G_MPa)); }
            }

            public double kLTB
            {
                get => _kLTB;
                set { if (Math.Abs(_kLTB - value) < 1e-9) return; _kLTB = value; OnPropertyChanged(nameof(kLTB)); }
            }

            public double kw
            {
                get => _kw;
                set { if (Math.Abs(_kw - value) < 1e-9) return; _kw = value; OnPropertyChanged(nameof(kw)); }
            }

            /// <summary>
            /// A set psi override marks the span manual, whereas PsiLT below does not.
            /// </summary>
            public double? PsiOverride
            {
                get => _psiOverride;
                set
                {
                    if (_psiOverride == value) return;
                    _psiOverride = value;
                    OnPropertyChanged(nameof(PsiOverride));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public double? PsiLT
            {
                get => _psiLT;
                set { if (_psiLT == value) return; _psiLT = value; OnPropertyChanged(nameof(PsiLT)); }
            }

            public double? C1Used
            {
                get => _c1Used;
                set { if (_c1Used == value) return; _c1Used = value; OnPropertyChanged(nameof(C1Used)); }
            }

            public double? C2Used
            {
                get => _c2Used;
                set { if (_c2Used == value) return; _c2Used = value; OnPropertyChanged(nameof(C2Used)); }
            }

            public double? C3Used
            {
                get => _c3Used;
                set { if (_c3Used == value) return; _c3Used = value; OnPropertyChanged(nameof(C3Used)); }
            }

            public double? C1Override
            {
                get => _c1Override;
                set
                {
                    if (_c1Override == value) return;
                    _c1Override = value;
                    OnPropertyChanged(nameof(C1Override));
                    // Each C override refreshes both summaries, because HasAnyManualOverride
                    // includes HasAnyCOverride.
                    OnPropertyChanged(nameof(HasAnyCOverride));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public double? C2Override
            {
                get => _c2Override;
                set
                {
                    if (_c2Override == value) return;
                    _c2Override = value;
                    OnPropertyChanged(nameof(C2Override));
                    OnPropertyChanged(nameof(HasAnyCOverride));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public double? C3Override
            {
                get => _c3Override;
                set
                {
                    if (_c3Override == value) return;
                    _c3Override = value;
                    OnPropertyChanged(nameof(C3Override));
                    OnPropertyChanged(nameof(HasAnyCOverride));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            /// <summary>
            /// True when any single factor is overridden; the other two may remain null.
            /// </summary>
            public bool HasAnyCOverride =>
                C1Override.HasValue || C2Override.HasValue || C3Override.HasValue;

            public bool HasHoggingEnd
            {
                get => _hasHoggingEnd;
                set { if (_hasHoggingEnd == value) return; _hasHoggingEnd = value; OnPropertyChanged(nameof(HasHoggingEnd)); OnPropertyChanged(nameof(HasHoggingEndText)); }
            }

            /// <summary>
            /// The bool setter raises this text alongside itself, so the display stays in step.
            /// </summary>
            public string HasHoggingEndText => HasHoggingEnd ? "YES" : "NO";

            public string Info
            {
                get => _info;
                set { if (_info == value) return; _info = value; OnPropertyChanged(nameof(Info)); }
            }

            public int Segs
            {
                get => _segs;
                // Stored as given, with no check for zero or negative counts.
                set { if (_segs == value) return; _segs = value; OnPropertyChanged(nameof(Segs)); }
            }

            public bool UseSegments
            {
                get => _useSegments;
                set { if (_useSegments == value) return; _useSegments = value; OnPropertyChanged(nameof(UseSegments)); }
            }

            public string RestraintsRelText
            {
                get => _restraintsRelText;
                set { if (_restraintsRelText == value) return; _restraintsRelText = value; OnPropertyChanged(nameof(RestraintsRelText)); }
            }

            public LoadApplicationPoint LoadPoint
            {
                get => _loadPoint;
                set
                {
                    if (_loadPoint == value) return;
                    _loadPoint = value;
                    OnPropertyChanged(nameof(LoadPoint));
                }
            }

            public double? CustomZg_mm
            {
                get => _customZg_mm;
                set { if (_customZg_mm == value) return; _customZg_mm = value; OnPropertyChanged(nameof(CustomZg_mm)); }
            }

            public double? CustomZj_mm
            {
                get => _customZj_mm;
                set { if (_customZj_mm == value) return; _customZj_mm = value; OnPropertyChanged(nameof(CustomZj_mm)); }
            }

            public double? McrUsed_kNm
            {
                get => _mcrUsed_kNm;
                set { if (_mcrUsed_kNm == value) return; _mcrUsed_kNm = value; OnPropertyChanged(nameof(McrUsed_kNm)); }
            }

            public double? MuCrUsed
            {
                get => _muCrUsed;
                set { if (_muCrUsed == value) return; _muCrUsed = value; OnPropertyChanged(nameof(MuCrUsed)); }
            }

            public double? KappaWtUsed
            {
                get => _kappaWtUsed;
                set { if (_kappaWtUsed == value) return; _kappaWtUsed = value; OnPropertyChanged(nameof(KappaWtUsed)); }
            }

            public double? ZetaGUsed
            {
                get => _zetaGUsed;
                set { if (_zetaGUsed == value) return; _zetaGUsed = value; OnPropertyChanged(nameof(ZetaGUsed)); }
            }

            public double? ZetaJUsed
            {
                get => _zetaJUsed;
                set { if (_zetaJUsed == value) return; _zetaJUsed = value; OnPropertyChanged(nameof(ZetaJUsed)); }
            }

            /// <summary>
            /// Only this flag feeds HasAnyManualOverride; IsCantilever does not, and its setter
            /// leaves this flag unchanged.
            /// </summary>
            public bool CantileverManuallyOverridden
            {
                get => _cantileverManuallyOverridden;
                set
                {
                    if (_cantileverManuallyOverridden == value) return;
                    _cantileverManuallyOverridden = value;
                    OnPropertyChanged(nameof(CantileverManuallyOverridden));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }
            public bool IsCantilever
            {
                get => _isCantilever;
                set
                {
                    if (_isCantilever == value) return;
                    _isCantilever = value;
                    OnPropertyChanged(nameof(IsCantilever));
                }
            }

            public CantileverTransverseLoad CantileverLoad
            {
                get => _cantileverLoad;
                set
                {
                    if (_cantileverLoad == value) return;
                    _cantileverLoad = value;
                    OnPropertyChanged(nameof(CantileverLoad));
                }
            }

            public bool AnnexIMomentsManuallyOverridden
            {
                get => _annexIMomentsManuallyOverridden;
                set
                {
                    if (_annexIMomentsManuallyOverridden == value) return;
                    _annexIMomentsManuallyOverridden = value;
                    OnPropertyChanged(nameof(AnnexIMomentsManuallyOverridden));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public double? MmaxSigned_kNm
            {
                get => _mmaxSigned_kNm;
                set
                {
                    // Assigning any of the four moments through its setter does not mark them
                    // manual; only AnnexIMomentsManuallyOverridden does, set directly or through
                    // MarkAnnexIMomentsManuallyOverridden.
                    if (_mmaxSigned_kNm == value) return;
                    _mmaxSigned_kNm = value;
                    OnPropertyChanged(nameof(MmaxSigned_kNm));
                    OnPropertyChanged(nameof(MmaxAbs_kNm));
                }
            }

            /// <summary>
            /// Magnitude view, e.g. -45.2 becomes 45.2; null stays null.
            /// </summary>
            public double? MmaxAbs_kNm => _mmaxSigned_kNm.HasValue ? Math.Abs(_mmaxSigned_kNm.Value) : (double?)null;

            public double? M025_kNm
            {
                get => _m025_kNm;
                set
                {
                    if (_m025_kNm == value) return;
                    _m025_kNm = value;
                    OnPropertyChanged(nameof(M025_kNm));
                    OnPropertyChanged(nameof(M025Abs_kNm));
                }
            }

            public double? M05_kNm
            {
                get => _m05_kNm;
                set
                {
                    if (_m05_kNm == value) return;
                    _m05_kNm = value;
                    OnPropertyChanged(nameof(M05_kNm));
                    OnPropertyChanged(nameof(M05Abs_kNm));
                }
            }

            public double? M075_kNm
            {
                get => _m075_kNm;
                set
                {
                    if (_m075_kNm == value) return;
                    _m075_kNm = value;
                    OnPropertyChanged(nameof(M075_kNm));
                    OnPropertyChanged(nameof(M075Abs_kNm));
                }
            }

            /// <summary>
            /// Each absolute value is null when its signed moment is null and is raised by that
            /// moment's setter.
            /// </summary>
            public double? M025Abs_kNm => M025_kNm.HasValue ? Math.Abs(M025_kNm.Value) : (double?)null;
            public double? M05Abs_kNm => M05_kNm.HasValue ? Math.Abs(M05_kNm.Value) : (double?)null;
            public double? M075Abs_kNm => M075_kNm.HasValue ? Math.Abs(M075_kNm.Value) : (double?)null;

            /// <summary>
            /// Ignored entirely once the moments are marked manual, so this method cannot replace
            /// user-entered values.
            /// </summary>
            public void ApplyAnnexIMomentsFromAnalysisIfAllowed(double mmaxSigned_kNm, double m025_kNm, double m05_kNm, double m075_kNm)
            {
                if (_annexIMomentsManuallyOverridden) return;

                // Fields are written directly, skipping the per-property guards, so all four come
                // from the same call.
                _mmaxSigned_kNm = mmaxSigned_kNm;
                _m025_kNm = m025_kNm;
                _m05_kNm = m05_kNm;
                _m075_kNm = m075_kNm;

                // All eight notifications are raised even when the new values equal the old ones.
                OnPropertyChanged(nameof(MmaxSigned_kNm));
                OnPropertyChanged(nameof(MmaxAbs_kNm));
                OnPropertyChanged(nameof(M025_kNm));
                OnPropertyChanged(nameof(M05_kNm));
                OnPropertyChanged(nameof(M075_kNm));
                OnPropertyChanged(nameof(M025Abs_kNm));
                OnPropertyChanged(nameof(M05Abs_kNm));
                OnPropertyChanged(nameof(M075Abs_kNm));
            }

            /// <summary>
            /// Afterwards ApplyAnnexIMomentsFromAnalysisIfAllowed is a no-op until the property is
            /// set back to false.
            /// </summary>
            public void MarkAnnexIMomentsManuallyOverridden()
            {
                if (_annexIMomentsManuallyOverridden) return;
                AnnexIMomentsManuallyOverridden = true;
            }

            public LtbFactorsWindow.CFactorMethod? CFactorMethodOverride
            {
                get => _cFactorMethodOverride;
                set
                {
                    if (_cFactorMethodOverride == value) return;
                    _cFactorMethodOverride = value;
                    OnPropertyChanged(nameof(CFactorMethodOverride));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public LtbFactorsWindow.DefaultC2ModeKind? DefaultC2ModeOverride
            {
                get => _defaultC2ModeOverride;
                set
                {
                    if (_defaultC2ModeOverride == value) return;
                    _defaultC2ModeOverride = value;
                    OnPropertyChanged(nameof(DefaultC2ModeOverride));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public double? PsiRaw
            {
                get => _psiRaw;
                set
                {
                    // Each raw value, like the overrides above, counts toward HasAnyManualOverride
                    // as soon as it is non-null.
                    if (_psiRaw == value) return;
                    _psiRaw = value;
                    OnPropertyChanged(nameof(PsiRaw));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public double? ManualC1Raw
            {
                get => _manualC1Raw;
                set
                {
                    if (_manualC1Raw == value) return;
                    _manualC1Raw = value;
                    OnPropertyChanged(nameof(ManualC1Raw));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public double? ManualC2Raw
            {
                get => _manualC2Raw;
                set
                {
                    if (_manualC2Raw == value) return;
                    _manualC2Raw = value;
                    OnPropertyChanged(nameof(ManualC2Raw));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }

            public double? ManualC3Raw
            {
                get => _manualC3Raw;
                set
                {
                    if (_manualC3Raw == value) return;
                    _manualC3Raw = value;
                    OnPropertyChanged(nameof(ManualC3Raw));
                    OnPropertyChanged(nameof(HasAnyManualOverride));
                }
            }
            /// <summary>
            /// Any one manual flag or non-null override makes this true; computed values such as
            /// C1Used, PsiLT, McrUsed_kNm and IsCantilever are not part of it. Every member listed
            /// raises this name from its own setter, and the C overrides also reach it through
            /// HasAnyCOverride.
            /// </summary>
            public bool HasAnyManualOverride =>
                LbManuallyOverridden ||
                ProfileManuallyOverridden ||
                CantileverManuallyOverridden ||
                HasAnyCOverride ||
                PsiOverride.HasValue ||
                AnnexIMomentsManuallyOverridden ||
                CFactorMethodOverride.HasValue ||
                DefaultC2ModeOverride.HasValue ||
                PsiRaw.HasValue ||
                ManualC1Raw.HasValue ||
                ManualC2Raw.HasValue ||
                ManualC3Raw.HasValue;

        }

        public sealed partial class AdvancedDesignRow
        {
            /// <summary>
            /// Plain auto-properties with no change notification in this part of the class; values
            /// are read exactly as assigned.
            /// </summary>
            public int SpanIndex { get; set; }

            public string Governing { get; set; }

            public string CombinationName { get; set; }
            /// <summary>
            /// Nullable, so a row can carry no station number.
            /// </summary>
            public int? StationNo { get; set; }

            // Station coordinates for traceability
            // x is stored in meters (global and span-local).
            public double? XLocal_m { get; set; }
            public double? XGlobal_m { get; set; }

            public double MEd_kNm { get; set; }
            public double VEd_kN { get; set; }

            // Pure strength utilizations for MEd and VEd separately
            public double EtaM { get; set; }
            public double EtaV { get; set; }

            /// <summary>
            /// EtaM, EtaV and EtaMax are non-nullable and stay 0 unless assigned, while the
            /// buckling values below may be null.
            /// </summary>
            public double EtaMax { get; set; }
            public double? Lb_m { get; set; }

            public double? ChiLT { get; set; }
            public double? EtaLT { get; set; }
            public double? MbRd_kNm { get; set; }

            // Critical elastic moment
            public double? Mcr_kNm { get; set; }

            /// <summary>
            /// Free text, stored as assigned.
            /// </summary>
            public string MomentSideText { get; set; }

            public string SectionClass { get; set; }
            public string SectionClassSource { get; set; }
            /// <summary>
            /// Kept separately from the SectionClass text and set independently of it.
            /// </summary>
            public bool HasUsableSectionClass { get; set; }


            // EN 1993-1-1 6.2.6, 6.2.8
            public double M_other_kNm { get; set; }
            public double V_other_kN { get; set; }

            public string Note { get; set; }
        }

    }
}
