using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.FloorLoads;

namespace FemBeam
{
    /// <summary>MainWindow's model state that the slices use and none of them declares.</summary>
    public partial class MainWindow
    {
        // ---------------------------------------------------------------------
        // Geometry: spans (analysis lengths and hinges) and the per-span section rows
        // ---------------------------------------------------------------------

        /// <summary>Analysis spans (length, hinges, hinge offsets), kept in step with <see cref="SpanProfiles"/>.</summary>
        private readonly ObservableCollection<SpanItem> _spans = new ObservableCollection<SpanItem>();

        /// <summary>One row a span: length, hinges, section, material and section class (the authoritative manifest).</summary>
        public ObservableCollection<SpanProfileRow> SpanProfiles { get; } = new ObservableCollection<SpanProfileRow>();

        /// <summary>Section chosen for one span instead of the common design section (key: span number, 1-based).</summary>
        private readonly Dictionary<int, SteelProfile> _spanProfileOverrides = new Dictionary<int, SteelProfile>();

        private double _maxElementLength = 0.5;

        // ---------------------------------------------------------------------
        // Section catalogue
        // ---------------------------------------------------------------------

        /// <summary>Every section of the catalogue (library, project and user sections); backs SteelProfiles.</summary>
        private BulkObservableCollection<SteelProfile> _allProfiles = new BulkObservableCollection<SteelProfile>();

        private readonly ObservableCollection<string> _designSeriesOptions = new ObservableCollection<string>();

        /// <summary>Span numbers the last auto design changed (a later same-family upgrade starts from them).</summary>
        private readonly List<int> _lastAutoDesignedSpanNos = new List<int>();

        // ---------------------------------------------------------------------
        // Load cases, patterns and the active case
        // ---------------------------------------------------------------------

        /// <summary>Key of the case shown in the diagrams and edited in the Loads tab; "All" shows every case.</summary>
        private string _activeCaseKey = "All";

        private string _activePatternKey = string.Empty;

        /// <summary>Pattern the Loads tab filters its rows by (empty: no filter).</summary>
        private string _activePatternKeyLoadsTab = string.Empty;

        private ObservableCollection<LoadPattern> _patterns = new ObservableCollection<LoadPattern>();

        /// <summary>"All" followed by every load case (the analysis case combo).</summary>
        public ObservableCollection<LoadCase> LoadCasesWithAll { get; } = new ObservableCollection<LoadCase>();

        /// <summary>The cases of the active span (or all cases when that span has none).</summary>
        public ObservableCollection<LoadCase> LoadCasesSpan { get; } = new ObservableCollection<LoadCase>();

        private readonly ObservableCollection<string> _loadCaseKeysWithAll = new ObservableCollection<string>();

        // ---------------------------------------------------------------------
        // Floor model edited in the floor-to-beam window
        // ---------------------------------------------------------------------

        private readonly ObservableCollection<FloorSlabModel> _floorSlabs = new ObservableCollection<FloorSlabModel>();
        private readonly ObservableCollection<TransverseBeamModel> _floorTransverseBeams = new ObservableCollection<TransverseBeamModel>();
        private readonly ObservableCollection<FloorPointLoadModel> _floorPointLoads = new ObservableCollection<FloorPointLoadModel>();
        private readonly ObservableCollection<FloorLineLoadModel> _floorLineLoads = new ObservableCollection<FloorLineLoadModel>();
        private readonly ObservableCollection<FloorAreaLoadModel> _floorAreaLoads = new ObservableCollection<FloorAreaLoadModel>();

        // ---------------------------------------------------------------------
        // Analysis caches
        // ---------------------------------------------------------------------

        /// <summary>Solved combinations by name (cleared whenever the model changes).</summary>
        private readonly Dictionary<string, BeamResult> _comboCache = new Dictionary<string, BeamResult>(StringComparer.Ordinal);

        /// <summary>Deflection polyline, per-span max deflection and max moment of each solved combination.</summary>
        private readonly Dictionary<LoadCombination, CachedCombResult> _combDeflCache = new Dictionary<LoadCombination, CachedCombResult>();

        /// <summary>Scope (SLS situation) the deflection envelope was built for.</summary>
        private string _deflectionEnvelopeSlsScopeKey;

        /// <summary>How the Timoshenko solver got its shear areas in the last run (shown with the results).</summary>
        private string _lastTimoshenkoShearAreaInfo = string.Empty;

        /// <summary>State captured after the last committed loads-grid edit.</summary>
        private AnalysisSnapshot _lastStateSnapshot;

        // ---------------------------------------------------------------------
        // Design (EC3) state
        // ---------------------------------------------------------------------

        private double _designGammaM = 1.05;
        private double _designGammaM1 = 1.05;
        private double _designGammaM2 = 1.25;

        /// <summary>Element thickness for f_y (mm); 0: taken from the section.</summary>
        private double _designThickness_mm;

        private bool _designUseEnvelope = true;
        private string _designMomentSourceInfo = string.Empty;
        private ObservableCollection<SpanSlsCheck> _designSpanChecks = new ObservableCollection<SpanSlsCheck>();
        private ObservableCollection<DesignUlsSpanRow> _designUlsSpanChecks = new ObservableCollection<DesignUlsSpanRow>();
        private DateTime _ulsPerSpanCacheUtc = DateTime.MinValue;

        private FemBeam.Preferences.DesignBasisSettings _projectDesignBasis;

        private string _designMEdSource = string.Empty;
        private string _designVEdSource = string.Empty;
        private string _designSlsSource = string.Empty;

        /// <summary>Where the design M_Ed came from (combination / envelope, governing point).</summary>
        public string DesignMEd_Source
        {
            get => _designMEdSource;
            set
            {
                if (string.Equals(_designMEdSource, value, StringComparison.Ordinal)) return;
                _designMEdSource = value ?? string.Empty;
                Raise(nameof(DesignMEd_Source));
            }
        }

        public string DesignVEd_Source
        {
            get => _designVEdSource;
            set
            {
                if (string.Equals(_designVEdSource, value, StringComparison.Ordinal)) return;
                _designVEdSource = value ?? string.Empty;
                Raise(nameof(DesignVEd_Source));
            }
        }

        public string DesignSls_Source
        {
            get => _designSlsSource;
            set
            {
                if (string.Equals(_designSlsSource, value, StringComparison.Ordinal)) return;
                _designSlsSource = value ?? string.Empty;
                Raise(nameof(DesignSls_Source));
            }
        }

        /// <summary>γM0 of the project (cross-section resistance); the same factor as <see cref="DesignGammaM"/>.</summary>
        public double DesignGammaM0
        {
            get => DesignGammaM;
            set => DesignGammaM = value;
        }

        /// <summary>γM1 of the project (member buckling resistance, LTB).</summary>
        public double DesignGammaM1
        {
            get => _designGammaM1;
            set
            {
                if (_designGammaM1 == value) return;
                _designGammaM1 = value;
                Raise(nameof(DesignGammaM1));
            }
        }

        /// <summary>γM2 of the project (net section and joints).</summary>
        public double DesignGammaM2
        {
            get => _designGammaM2;
            set
            {
                if (_designGammaM2 == value) return;
                _designGammaM2 = value;
                Raise(nameof(DesignGammaM2));
            }
        }

        // ---------------------------------------------------------------------
        // Advanced design (LTB) caches
        // ---------------------------------------------------------------------

        private readonly Dictionary<AdwKey, AdwLtbCache> _adwLtbCache = new Dictionary<AdwKey, AdwLtbCache>();
        private AdvancedDesignComputeSettingsSnapshot _advancedDesignComputeSettingsCache = new AdvancedDesignComputeSettingsSnapshot();
        private readonly List<AdvancedDesignReportRow> _advancedDesignReportRowsCache = new List<AdvancedDesignReportRow>();
        private readonly List<AdvancedDesignSpanLtbInputSnapshot> _advancedDesignSpanLtbInputsCache = new List<AdvancedDesignSpanLtbInputSnapshot>();

        /// <summary>EC3 rule of the Advanced Design window: top flange restrained in sagging, so no LTB there.</summary>
        private bool _advancedDesignTopFlangeRestrainedSaggingNoLtb = true;

        // ---------------------------------------------------------------------
        // Plot canvas and report preview
        // ---------------------------------------------------------------------

        /// <summary>Pan/zoom transform of the plot canvas (the canvas's RenderTransform).</summary>
        private readonly MatrixTransform _canvasTransform = new MatrixTransform();

        private double _uiBaseLabelFontSize = 12.0;

        /// <summary>True when the report preview no longer matches the model.</summary>
        private bool _reportPreviewDirty = true;

        private string _activeLoadType = string.Empty;

        /// <summary>Pattern key last chosen in the Loads tab's load-type combo.</summary>
        public string ActiveLoadType
        {
            get => _activeLoadType;
            set
            {
                if (string.Equals(_activeLoadType, value, StringComparison.Ordinal)) return;
                _activeLoadType = value ?? string.Empty;
                Raise(nameof(ActiveLoadType));
            }
        }
    }
}
