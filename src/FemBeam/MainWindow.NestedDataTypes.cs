/*
 * Holds the data types that MainWindow nests: plain classes grouped by PersistenceExtrasDto,
 * bindable rows and inputs that raise PropertyChanged for the UI, a natural-order comparer for
 * steel profiles, two attached-property holders, and small private holders for slab geometry and
 * cached results. The types share no state and need no call order, apart from SimpleUdlInput,
 * whose case key follows its beam number and load type until a custom key is entered.
 * DesignUlsSpanRow works out its status, label and tooltip from the same fields, checked in the
 * same order.
 */
using System;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.FloorLoads;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Collections.Generic;
using System.ComponentModel;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// Profiles starts as an empty list, so a fresh instance never holds a null list.
        /// </summary>
        public sealed class CustomProfilesDto
        {
            public List<SteelProfile> Profiles { get; set; } = new List<SteelProfile>();
        }

        /// <summary>
        /// Pairs a string key with an X/Y offset, and TemporaryStructurePersistenceDto keeps a list
        /// of these.
        /// </summary>
        public sealed class TemporaryStructureLabelOffsetDto
        {
            public string Key { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
        }

        /// <summary>
        /// Groups the input, display options, label offsets, last combination name and summary
        /// text. Only LabelOffsets has an initializer, so the other references start as null.
        /// </summary>
        public sealed class TemporaryStructurePersistenceDto
        {
            public FemBeam.TemporaryStructures.Input.TemporaryStructureInput Input { get; set; }
            public FemBeam.TemporaryStructuresUi.TemporaryStructureDisplayOptions DisplayOptions { get; set; }
            public List<TemporaryStructureLabelOffsetDto> LabelOffsets { get; set; } = new List<TemporaryStructureLabelOffsetDto>();
            public string LastCombinationName { get; set; }
            public string SummaryText { get; set; }
        }

        /// <summary>
        /// Aggregates the optional sections into one object. Unlike CustomProfilesDto.Profiles,
        /// none of these properties is initialized, so LoadCases and LoadCombinations are null
        /// until they are assigned.
        /// </summary>
        public sealed class PersistenceExtrasDto
        {
            public MaterialLibraryDto Materials { get; set; }
            public ReportCoverDto ReportCover { get; set; }
            public SlsSettingsDto Sls { get; set; }
            public CustomProfilesDto CustomProfiles { get; set; }
            public MainCanvasStateDto MainCanvas { get; set; }
            public FloorLayoutCanvasStateDto FloorLayoutCanvas { get; set; }
            public List<LoadCase> LoadCases { get; set; }
            public List<LoadCombination> LoadCombinations { get; set; }
            public TemporaryStructurePersistenceDto TemporaryStructures { get; set; }
        }

        /// <summary>
        /// Pairs a slab with a polygon of points, with both fields left unset by this type.
        /// </summary>
        private sealed class AreaHostPart
        {
            public FloorSlabModel Slab;
            public List<Point> Polygon;
        }

        /// <summary>
        /// Pairs a slab with a start point, an end point and two parameters T0 and T1. This type
        /// sets none of them.
        /// </summary>
        private sealed class FloorLineSlabClipPart
        {
            public FloorSlabModel Slab;
            public Point Start;
            public Point End;
            public double T0;
            public double T1;
        }

        // ===== SLS checks (for combination) =====
        public class SpanSlsCheck : INotifyPropertyChanged
        {
            /// <summary>
            /// The default of 250 means a span passes when its length divided by its deflection is
            /// at least 250.
            /// </summary>
            public double Limit { get; set; } = 250.0; // Deflection limit L/250.
            /// <summary>
            /// The 1e-9 tolerance lets a ratio that falls short of Limit only by rounding still
            /// pass. For example, 249.9999999999 against 250 passes. L_over_Delta is stored as
            /// given and is not computed here.
            /// </summary>
            public bool Pass => L_over_Delta >= Limit - 1e-9;

            public int SpanIndex { get; set; }
            public string Combination { get; set; }
            public double L_m { get; set; }
            public double Delta_mm { get; set; }
            public double L_over_Delta { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void Raise([CallerMemberName] string p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }


        /// <summary>
        /// Orders profiles by Series, then by Dim (or by Profile when Dim is blank), then by
        /// Profile, then by Profilnr. Each string key uses natural comparison. The private
        /// constructor leaves Instance as the only object.
        /// </summary>
        private sealed class SteelProfileNaturalComparer : IComparer<SteelProfile>
        {
            public static readonly SteelProfileNaturalComparer Instance = new SteelProfileNaturalComparer();

            private SteelProfileNaturalComparer()
            {
            }

            public int Compare(SteelProfile left, SteelProfile right)
            {
                // The same reference, or two nulls, compare as equal. A null profile sorts before
                // any non-null one.
                if (ReferenceEquals(left, right))
                    return 0;
                if (left == null)
                    return -1;
                if (right == null)
                    return 1;

                int cmp = CompareNatural(left.Series, right.Series);
                if (cmp != 0)
                    return cmp;

                // When Dim is blank, Profile stands in for it, so profiles with and without Dim
                // are still ordered by their size text.
                string leftDim = string.IsNullOrWhiteSpace(left.Dim) ? left.Profile : left.Dim;
                string rightDim = string.IsNullOrWhiteSpace(right.Dim) ? right.Profile : right.Dim;
                cmp = CompareNatural(leftDim, rightDim);
                if (cmp != 0)
                    return cmp;

                cmp = CompareNatural(left.Profile, right.Profile);
                if (cmp != 0)
                    return cmp;

                // Profilnr breaks the tie only after all three text keys are equal.
                return left.Profilnr.CompareTo(right.Profilnr);
            }

            /// <summary>
            /// Walks both strings together. Runs of digits are compared by numeric value, and other
            /// characters are compared after ToUpperInvariant. For example, "IPE80" against
            /// "IPE100" matches "IPE", then compares 80 with 100 and returns a negative result,
            /// whereas an ordinal compare would put "IPE100" first.
            /// </summary>
            private static int CompareNatural(string left, string right)
            {
                // A null string is treated as empty, so it sorts before any non-empty string.
                left = left ?? string.Empty;
                right = right ?? string.Empty;

                int i = 0;
                int j = 0;
                while (i < left.Length && j < right.Length)
                {
                    bool leftIsDigit = char.IsDigit(left[i]);
                    bool rightIsDigit = char.IsDigit(right[j]);

                    if (leftIsDigit && rightIsDigit)
                    {
                        string leftToken = ReadNumberToken(left, ref i);
                        string rightToken = ReadNumberToken(right, ref j);

                        // Commas become points, so "1,5" and "1.5" parse to the same value.
                        // Parsing can still fail, for example with a digit run too long for
                        // decimal or with non-ASCII digits that char.IsDigit accepts. The code
                        // then falls back to the case-insensitive ordinal compare below.
                        if (decimal.TryParse(leftToken.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal leftValue) &&
                            decimal.TryParse(rightToken.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal rightValue))
                        {
                            int numberCmp = leftValue.CompareTo(rightValue);
                            if (numberCmp != 0)
                                return numberCmp;
                            // Numbers that are equal but written differently are ordered by token
                            // length. For example, "5" comes before "05", and "1.5" before "1.50",
                            // which keeps the order total.
                            int lengthCmp = leftToken.Length.CompareTo(rightToken.Length);
                            if (lengthCmp != 0)
                                return lengthCmp;
                            // ReadNumberToken has already moved i and j past both tokens, so the
                            // loop carries on with the characters that follow.
                            continue;
                        }

                        int tokenCmp = string.Compare(leftToken, rightToken, StringComparison.OrdinalIgnoreCase);
                        if (tokenCmp != 0)
                            return tokenCmp;
                        continue;
                    }

                    // Reached when at most one side is a digit. Characters are compared by their
                    // upper-case code, so in ASCII a digit sorts before a letter.
                    char lc = char.ToUpperInvariant(left[i]);
                    char rc = char.ToUpperInvariant(right[j]);
                    int charCmp = lc.CompareTo(rc);
                    if (charCmp != 0)
                        return charCmp;

                    i++;
                    j++;
                }

                // When one string runs out, the side with fewer characters left sorts first. If
                // both run out together the result is 0, so "hea" and "HEA" count as equal and the
                // next key decides.
                int lengthTail = (left.Length - i).CompareTo(right.Length - j);
                return lengthTail;
            }

            /// <summary>
            /// Consumes digits plus at most one '.' or ',' that has a digit directly after it, and
            /// moves index past the token. For example, "12.5x" from 0 returns "12.5" with index 4.
            /// "12." returns "12", and "1.2.3" returns "1.2", leaving the second point for the
            /// caller.
            /// </summary>
            private static string ReadNumberToken(string value, ref int index)
            {
                int start = index;
                bool seenDecimal = false;

                while (index < value.Length)
                {
                    char c = value[index];
                    if (char.IsDigit(c))
                    {
                        index++;
                        continue;
                    }

                    bool possibleDecimal = c == '.' || c == ',';
                    bool next = index + 1 < value.Length && char.IsDigit(value[index + 1]);
                    if (possibleDecimal && !seenDecimal && next)
                    {
                        seenDecimal = true;
                        index++;
                        continue;
                    }

                    break;
                }

                return value.Substring(start, index - start);
            }
        }

        // ----- section class filter item (checkboxes) -----
        public sealed class SectionFamilyFilterItem : INotifyPropertyChanged
        {
            private bool _isChecked;

            /// <summary>
            /// The constructor writes the backing field directly, so creating an item raises no
            /// PropertyChanged.
            /// </summary>
            public SectionFamilyFilterItem(string name, int count, bool isChecked)
            {
                Name = name;
                Count = count;
                _isChecked = isChecked;
            }

            public string Name { get; }
            public int Count { get; }

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    // Notifies only on a real change, so setting the same value again causes no
                    // rebinding.
                    if (_isChecked == value)
                        return;

                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Holds one imported slab piece: X/Y bounds and depths at start and end in metres, a side,
        /// a share value, a transfer mode and two names. Nothing here checks them.
        /// </summary>
        private sealed class ImportedSlabPiece
        {
            public double X0_m;
            public double X1_m;
            public double Y0_m;
            public double Y1_m;
            public double DepthAtStart_m;
            public double DepthAtEnd_m;
            public FloorSide Side;
            public double ShareToMain;
            public FloorLoadTransferMode TransferMode;
            public string LoadSetName;
            public string SlabPropName;
        }

        // ===== Simple uniformly distributed load via UI =====
        public class SimpleUdlInput : INotifyPropertyChanged
        {
            /// <summary>
            /// Beam starts at 1, which together with type "G" gives the initial CaseKey "G1".
            /// </summary>
            private int _beam = 1;

            private bool _wholeBeam = false;

            private double _qkNpm = 5.0; // default: 5 kN/m

            private string _type = "G";
            private string _caseKey = "G1";
            /// <summary>
            /// _caseManuallySet records that CaseKey was assigned from outside.
            /// _suppressCaseManualFlag stops writes made during an automatic update from counting
            /// as manual.
            /// </summary>
            private bool _caseManuallySet = false;
            private bool _suppressCaseManualFlag = false;

            public event PropertyChangedEventHandler PropertyChanged;

            private LoadOrigin _origin;

            /// <summary>
            /// IsAutoGenerated and OriginText are derived from Origin, so the setter raises change
            /// events for all three.
            /// </summary>
            public LoadOrigin Origin
            {
                get => _origin;
                set
                {
                    if (_origin == value)
                        return;
                    _origin = value;
                    OnPropertyChanged(nameof(Origin));
                    OnPropertyChanged(nameof(IsAutoGenerated));
                    OnPropertyChanged(nameof(OriginText));
                }
            }

            public bool IsAutoGenerated => Origin == LoadOrigin.AutoGeneratedFloor;

            public string OriginText => IsAutoGenerated ? "Auto" : "Manual";

            public int Beam
            {
                get => _beam;
                set
                {
                    if (_beam == value)
                        return;

                    _beam = value;
                    OnPropertyChanged(nameof(Beam));

                    // A new beam number can change the default case key. For example, beam 3 with
                    // type "Q" gives "Q3".
                    AutoUpdateCaseKeyFromBeamAndType();
                }
            }

            public double QkNpm
            {
                get => _qkNpm;
                set
                {
                    if (_qkNpm == value)
                        return;

                    _qkNpm = value;
                    OnPropertyChanged(nameof(QkNpm));
                }
            }

            public string Type
            {
                get => _type;
                set
                {
                    // Normalizing before the compare means that setting "q" or "Qk" stores "Q".
                    // Setting any value that normalizes to the current type does nothing.
                    var normalized = NormalizeBaseType(value);
                    if (string.Equals(_type, normalized, StringComparison.Ordinal))
                        return;

                    _type = normalized;
                    OnPropertyChanged(nameof(Type));

                    AutoUpdateCaseKeyFromBeamAndType();
                }
            }

            public string CaseKey
            {
                get => _caseKey;
                set
                {
                    // Any change made from outside marks the key as manual, unless an automatic
                    // update is running.
                    if (string.Equals(_caseKey, value, StringComparison.Ordinal))
                        return;

                    _caseKey = value;

                    if (!_suppressCaseManualFlag)
                        _caseManuallySet = true;

                    OnPropertyChanged(nameof(CaseKey));
                }
            }

            /// <summary>
            /// true = SimpleUdl gælder hele bjælken (fra 0 til bjælkens længde).
            /// </summary>
            public bool WholeBeam
            {
                get => _wholeBeam;
                set
                {
                    if (_wholeBeam == value)
                        return;

                    _wholeBeam = value;
                    OnPropertyChanged(nameof(WholeBeam));
                }
            }

            /// <summary>
            /// Replaces the key with the default when it was never set by hand, is blank, or still
            /// looks like a default key. For example, a manual "Q2" followed by Beam = 3 with type
            /// "G" becomes "G3", while a custom key such as "Roof" is kept. The field is written
            /// directly, and the suppress flag covers any PropertyChanged handler that sets CaseKey
            /// during the notification.
            /// </summary>
            private void AutoUpdateCaseKeyFromBeamAndType()
            {
                var desired = BuildDefaultCaseKey();

                if (!_caseManuallySet ||
                    string.IsNullOrWhiteSpace(_caseKey) ||
                    LooksLikeDefaultCaseKey(_caseKey))
                {
                    _suppressCaseManualFlag = true;
                    try
                    {
                        _caseManuallySet = false;
                        _caseKey = desired;
                        OnPropertyChanged(nameof(CaseKey));
                    }
                    finally
                    {
                        _suppressCaseManualFlag = false;
                    }
                }
            }

            /// <summary>
            /// A beam number of zero or less is treated as 1. For example, beam 0 with type "S"
            /// gives "S1".
            /// </summary>
            private string BuildDefaultCaseKey()
            {
                var n = _beam <= 0 ? 1 : _beam;
                return NormalizeBaseType(_type) + n;
            }

            /// <summary>
            /// A key counts as a default when it is blank, or when, after trimming and
            /// upper-casing, it is G, Q or S followed by text that int.TryParse accepts. For
            /// example, "g12" and "Q-1" count, while "Q" and "QA" do not.
            /// </summary>
            private static bool LooksLikeDefaultCaseKey(string key)
            {
                if (string.IsNullOrWhiteSpace(key))
                    return true;

                key = key.Trim().ToUpperInvariant();
                if (key.Length < 2)
                    return false;

                char p = key[0];
                if (p != 'G' && p != 'Q' && p != 'S')
                    return false;

                return int.TryParse(key.Substring(1), out _);
            }

            /// <summary>
            /// Any value that does not start with Q or S, including null or "X", maps to "G". Type
            /// therefore always holds one of three letters.
            /// </summary>
            private static string NormalizeBaseType(string? t)
            {
                if (string.IsNullOrWhiteSpace(t)) return "G";
                t = t.Trim().ToUpperInvariant();
                if (t.StartsWith("Q")) return "Q";
                if (t.StartsWith("S")) return "S";
                return "G";
            }

            /// <summary>
            /// Every caller passes nameof explicitly, so CallerMemberName only matters for a call
            /// without an argument.
            /// </summary>
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public sealed class DesignUlsSpanRow
        {
            /// <summary>
            /// A value is usable only if it is present, not NaN and not infinite.
            /// </summary>
            private static bool IsValidN(double? value)
                => value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);

            public int SpanIndex { get; set; }
            public string Governing { get; set; }
            public double XEd_m { get; set; }

            public string CombinationName { get; set; }
            public string ProfileName { get; set; }
            public string MaterialName { get; set; }

            public string MaterialKindText { get; set; }
            public string DesignModuleKey { get; set; }
            public string DesignStatusText { get; set; }

            /// <summary>True for rolled/welded steel members designed by the steel module.</summary>
            public bool IsSteelDesignSpan { get; set; } = true;

            /// <summary>False when material-specific design rules are not implemented yet.</summary>
            public bool IsDesignImplemented { get; set; } = true;

            public double Fy_MPa { get; set; }
            public MomentSide MomentSide { get; set; }
            /// <summary>
            /// Any MomentSide other than NegativeEffect is shown as "M+".
            /// </summary>
            public string MomentSideText => MomentSide != MomentSide.NegativeEffect ? "M+" : "M−";
            public string SectionClassText { get; set; }
            public string SectionClassSource { get; set; }
            public bool HasUsableSectionClass { get; set; }

            public double MEd_kNm { get; set; }
            public double MRd_kNm { get; set; }
            public double? MbRd_kNm { get; set; }
            public double EtaM { get; set; }
            public double? EtaLT { get; set; }

            public double VEd_kN { get; set; }
            public double VRd_kN { get; set; }
            public double EtaV { get; set; }

            public double EtaMax { get; set; }

            /// <summary>
            /// An LTB result needs both EtaLT and MbRd_kNm to be finite. If either is missing, the
            /// row can be OK at most with a warning.
            /// </summary>
            public bool HasLtbResult => IsValidN(EtaLT) && IsValidN(MbRd_kNm);

            /// <summary>
            /// Strict utilization test for implemented steel designs.
            /// If material-specific design is not implemented, this row must never look OK.
            /// If LTB is not calculated, the row may pass on M/V, but the dashboard should
            /// call it partial OK rather than full OK.
            /// </summary>
            public bool IsOk => IsDesignImplemented && HasUsableSectionClass && !double.IsNaN(EtaMax) && !double.IsInfinity(EtaMax) && EtaMax <= 1.000000001;

            /// <summary>
            /// Checks run in this order. Unimplemented design gives OkWarning even though IsOk is
            /// false. A missing section class gives NotOk. A failed IsOk gives NotOk, where EtaMax
            /// may reach 1.000000001. A missing LTB gives OkWarning. Otherwise the result is Ok.
            /// For example, EtaMax 0.85 with EtaLT null gives OkWarning.
            /// </summary>
            public UlsResultState ResultState
            {
                get
                {
                    if (!IsDesignImplemented)
                        return UlsResultState.OkWarning;
                    if (!HasUsableSectionClass)
                        return UlsResultState.NotOk;
                    if (!IsOk)
                        return UlsResultState.NotOk;
                    if (!HasLtbResult)
                        return UlsResultState.OkWarning;
                    return UlsResultState.Ok;
                }
            }

            /// <summary>
            /// Uses the same order as ResultState, so each label matches its state: "Analysis",
            /// "N/A", "NOT OK", "! OK" or "OK".
            /// </summary>
            public string ResultText
            {
                get
                {
                    if (!IsDesignImplemented)
                        return "Analysis";
                    if (!HasUsableSectionClass)
                        return "N/A";
                    if (!IsOk)
                        return "NOT OK";
                    if (!HasLtbResult)
                        return "! OK";
                    return "OK";
                }
            }

            public string ResultToolTip
            {
                get
                {
                    // When DesignStatusText is present it replaces the generic message and ".
                    // Analysis results are available." is added after it.
                    if (!IsDesignImplemented)
                        return string.IsNullOrWhiteSpace(DesignStatusText)
                            ? "Material-specific design is not implemented yet. Analysis results are available."
                            : DesignStatusText + ". Analysis results are available.";

                    // SectionClassSource is appended as given, and null becomes an empty string.
                    if (!HasUsableSectionClass)
                        return "Resistance design unavailable: " + MomentSideText + " section class is not calculated or overridden. " + (SectionClassSource ?? string.Empty);
                    if (!IsOk)
                        return "NOT OK: utilization ηmax > 1.0.";
                    if (!HasLtbResult)
                        return "LTB not performed: Mb,Rd and/or ηLT is N/A. Open Advanced design and run/confirm LTB inputs.";

                    return "OK: all checks available, including LTB.";
                }
            }
        }

        /// <summary>
        /// Non-scaling stroke helper.
        /// </summary>
        private static class NonScalingStroke
        {
            /// <summary>
            /// Registers an attached double with a default of NaN, so an element with no value set
            /// can be told apart from any real thickness.
            /// </summary>
            public static readonly DependencyProperty BaseThicknessProperty =
                DependencyProperty.RegisterAttached(
                    "BaseThickness",
                    typeof(double),
                    typeof(NonScalingStroke),
                    new PropertyMetadata(double.NaN));

            public static void SetBaseThickness(DependencyObject obj, double value) => obj.SetValue(BaseThicknessProperty, value);
            public static double GetBaseThickness(DependencyObject obj) => (double)obj.GetValue(BaseThicknessProperty);
        }

        /// <summary>
        /// Non-scaling text helper.
        /// </summary>
        private static class NonScalingText
        {
            /// <summary>
            /// Works the same way as BaseThickness: the NaN default marks elements that have no
            /// base font size stored.
            /// </summary>
            public static readonly DependencyProperty BaseFontSizeProperty =
                DependencyProperty.RegisterAttached(
                    "BaseFontSize",
                    typeof(double),
                    typeof(NonScalingText),
                    new PropertyMetadata(double.NaN));

            public static void SetBaseFontSize(DependencyObject obj, double value) => obj.SetValue(BaseFontSizeProperty, value);
            public static double GetBaseFontSize(DependencyObject obj) => (double)obj.GetValue(BaseFontSizeProperty);
        }

        /// <summary>
        /// Holds one combination term: the key as given, a normalized form of it, and its factor.
        /// </summary>
        private sealed class ReportCombinationTerm
        {
            public string Key { get; set; }
            public string NormalizedKey { get; set; }
            public double Factor { get; set; }
        }

        /// <summary>
        /// Only Value raises PropertyChanged, using an ordinal compare. Changing Key notifies no
        /// one.
        /// </summary>
        public sealed class ReportMetaField : INotifyPropertyChanged
        {
            private string _value;
            public string Key { get; set; }
            public string Value
            {
                get => _value;
                set
                {
                    if (!string.Equals(_value, value, StringComparison.Ordinal))
                    {
                        _value = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        public sealed class SlsSpanRow
        {
            public int Index { get; set; }
            public double L_m { get; set; }
            public double Delta_mm { get; set; }
            /// <summary>
            /// Converts the deflection from millimetres to metres before dividing. For example, L 6
            /// m and Delta 20 mm give 6 / 0.02 = 300. A deflection of zero or less gives 0 instead
            /// of dividing by zero.
            /// </summary>
            public double LoverDelta => Delta_mm > 0.0 ? L_m / (Delta_mm / 1000.0) : 0.0;
        }

        /// <summary>
        /// The polyline and the per-span dictionary start empty rather than null. SpanMaxDelta_mm
        /// maps an int span key to a deflection.
        /// </summary>
        private sealed class CachedCombResult
        {
            public double MaxMoment_kNm { get; set; }
            public List<(double, double)> DeflectionPolyline { get; set; } = new List<(double, double)>();
            public Dictionary<int, double> SpanMaxDelta_mm { get; set; } = new Dictionary<int, double>();
        }

        /// <summary>
        /// Nearly every setting is nullable or a string, so a setting that was never stored stays
        /// null instead of taking a default such as false or 0.
        /// </summary>
        private sealed class UserPrefs
        {
            // Sections
            public string Series { get; set; }
            public int? Profilnr { get; set; }
            public string StartupProfileName { get; set; }

            // Materials / analysis
            public string DefaultMaterialName { get; set; }
            public string BeamSolver { get; set; }
            public double? MaxElementLength_m { get; set; }
            public int? DefaultSpanCount { get; set; }
            public string DefaultLastSupportType { get; set; }

            // Drawing / model display
            public bool? AutoUpdate { get; set; }
            public bool? ShowEnvelope { get; set; }
            public bool? IncludeSelfWeight { get; set; }
            public bool? IncludeDefaultPermanentUdl { get; set; }
            public double? DefaultPermanentUdl_kNpm { get; set; }
            public bool? IncludeDefaultVariableUdl { get; set; }
            public double? DefaultVariableUdl_kNpm { get; set; }
            public string AutoCombinationMode { get; set; }
            public string DefaultDesignBasisPresetId { get; set; }
            public bool? ReportNewPagePerChapter { get; set; }
            public string ReportSummaryVisualPreference { get; set; }

            // Design / code settings persistence
            public string DesignCodeFamily { get; set; }
            public string EurocodeGeneration { get; set; }
            public string NationalAnnex { get; set; }
            public string UlsCombinationMethod { get; set; }
            public bool? DesignBasisManualOverride { get; set; }
            public double? GammaGUnfav { get; set; }
            public double? GammaGFav { get; set; }
            public double? GammaQUnfav { get; set; }
            public double? Xi610a { get; set; }
            public double? Psi0Imposed { get; set; }
            public double? Psi1Imposed { get; set; }
            public double? Psi2Imposed { get; set; }
            public double? Psi0Snow { get; set; }
            public double? Psi1Snow { get; set; }
            public double? Psi2Snow { get; set; }
            public double? SteelGammaM0 { get; set; }
            public double? SteelGammaM1 { get; set; }
            public double? SteelGammaM2 { get; set; }
            public bool? DisplaySectionLines { get; set; }
            public bool? DisplayGridLabels { get; set; }
            public bool? DisplayBeamSectionLabels { get; set; }
            public bool? DisplaySectionLabelUnits { get; set; }
            public bool? DisplayFixedDecimals { get; set; }
            public double? DisplayGridStep_m { get; set; }
            public int? DisplayDecimals { get; set; }
            public bool? DisplayPanelCollapsed { get; set; }
        }

        /// <summary>
        /// Pairs a key with a display name for a load type.
        /// </summary>
        public sealed class LoadTypeDisplayOption
        {
            public string Key { get; set; }
            public string Name { get; set; }
        }
    }
}
