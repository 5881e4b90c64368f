/*
 * Assembles the ReportData object that the report engine renders, reading cover fields, beam
 * geometry, loads, supports, ULS results, floor layout and joints from the window's current state.
 * BuildReportDataSnapshot works through a fixed sequence of separate try blocks, so a failure in
 * one chapter leaves that chapter null or at its default while the rest still fill. Later blocks
 * read what earlier ones stored: LoadCases feeds the combination rows, and UlsPerSpan feeds the
 * rename inside the governing text. Once all chapters are filled, one pass restyles every
 * combination name to the selected short or full style. Custom sections get preview rows through
 * static helpers that filter, deduplicate, clone and label the profile used on each span.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows; // WPF window
using System.Windows.Media.Imaging;
using FemBeam.BeamGeometry;
using FemBeam.Design;
using FemBeam.Reporting;

namespace FemBeam
{
    public partial class MainWindow : IJointsShearProvider, INotifyPropertyChanged
    {
        
/// <summary>
/// Builds the full report snapshot. dpi is passed to every capture and preview renderer, and
/// includeImages=false skips all bitmap work: sketches, diagrams, section previews, the floor
/// snapshot and joint images. The method does not throw for a failing chapter. It stores null or an
/// empty list for that chapter and carries on, so callers must treat every collection on the result
/// as possibly null.
/// </summary>
private ReportData BuildReportDataSnapshot(double dpi, bool includeImages)
{
    // --- Cover-info ---
    ReportCoverInfo cover = new ReportCoverInfo();
    // The locally built cover is a fallback. It is used directly when there is no ReportCoverVm,
    // and otherwise it fills the view model's blank fields in the merge further down.
    try
    {
        cover.ProjectNumber = GetReportCoverFieldText("Project number");
        cover.ProjectName = GetReportCoverFieldText("Project name");
        cover.CalculationDescription = GetReportCoverFieldText("Description of the calculation");
        cover.DesignedBy = GetReportCoverFieldText("Designed by");
        cover.ControlledBy = GetReportCoverFieldText("Controlled by");
        // The date text is parsed with the invariant culture, so "2024-03-15" or "03/15/2024"
        // parse but a day-first "15.03.2024" does not. Any text that fails to parse falls back to
        // today instead of leaving the date unset.
        if (DateTime.TryParse(GetReportCoverFieldText("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
        {
            cover.Date = d;
        }
        else
        {
            cover.Date = DateTime.Today;
        }
        cover.LogoPath = _reportLogoPath;
        cover.LogoImage = _reportLogoImage;
    }
    catch
    {
        // Keep defaults
    }

    // --- Snapshots ---
    BitmapSource geom = null;
    BitmapSource diagramCurrent = null;
    BitmapSource diagramUlsEnv = null;

    // Each capture has its own try, so a failed geometry sketch does not stop either diagram from
    // being captured.
    if (includeImages)
    {
        try
        {
            // Capture sketch from the main Beam Sketch canvas.
            geom = CaptureForReport(BeamSketchCanvas, dpi, true);
        }
        catch
        {
            geom = null;
        }

        try
        {
            // Capture the plot canvas and always use the full content bounds.
            diagramCurrent = CapturePlotCanvasFullExtentForReport(dpi, false);
        }
        catch
        {
            diagramCurrent = null;
        }

        try
        {
            // Same capture but tell the builder we are using the ULS-envelope diagram
            diagramUlsEnv = CapturePlotCanvasFullExtentForReport(dpi, true);
        }
        catch
        {
            diagramUlsEnv = null;
        }
    }

    // The ULS design moment becomes 0 when unset. An elastic modulus at or below 1e-9 GPa is
    // treated as missing and replaced by 210 GPa. The inertia stays null when no design profile is
    // selected. The three row builders may return null, so each is wrapped to give an empty list.
    var data = new ReportData
    {
        Title = (ReportDetailLevel == FemBeam.Reporting.ReportDetailLevel.Summary) ? "FemBeam – Design Summary" : "FemBeam – Design Report",
        Cover = (ReportCoverVm != null) ? ReportCoverVm.ToDto() : cover,
        // Beam geometry
        Spans_m = GetSpanLengths(),
        E_GPa = DesignE_GPa > 1e-9 ? DesignE_GPa : 210.0,
        Istrong_m4 = SelectedProfileDesign == null ? new double?() : AutoSteelDesign.GetStrongI_m4(SelectedProfileDesign),
        Profile = SelectedProfileDesign,
        LoadCases = (BuildLoadCaseRows() ?? Enumerable.Empty<LoadCaseRow>()).ToList(),
        PointLoads = (BuildPointLoadRows() ?? Enumerable.Empty<PointLoadRow>()).ToList(),
        DistLoads = (BuildDistLoadRows() ?? Enumerable.Empty<DistLoadRow>()).ToList(),
        // ULS / steel-check
        DesignMEd_kNm = (double)(DesignMEd_kNm.HasValue ? DesignMEd_kNm.Value : 0.0),
        DesignFy_MPa = DesignFy_MPa,
        DesignGammaM = DesignGammaM,
        SpanChecks = DesignSpanChecks,
        // Diagrams
        GeometrySketch = geom,
        DiagramCurrent = diagramCurrent,
        DiagramUlsEnvelope = diagramUlsEnv,
        // Detailed steel check per combination
        IncludeAdvancedDesignDetails = true,
        AdvancedDesignMaxCombosPerSpan = 6,
        // Report level (Summary / Detailed)
        DetailLevel = ReportDetailLevel,
        SummaryVisual = ReportSummaryVisualPreference,
        CombinationNameStyle = ReportCombinationNameStyle
    };

    // This is set after the initializer, outside any try block, so it always takes the current UI
    // setting.
    data.PageBreakBeforeChapters = ReportNewPagePerChapter;

// Best-effort: include the optional UI flag if the ReportData class exposes it.
TrySetPropertyIfExists(data, "ShowCombinationBestEffortNote", ReportShowCombinationBestEffortNote);

// The merge only fills blank fields in the view-model cover and never overwrites text the view
// model already holds. For example, a view-model ProjectName "Hall A" is kept, while an empty
// DesignedBy takes the value read from the cover fields. When Cover was already the local object,
// every comparison is with itself and nothing changes.
try
{
    // If the ReportData cover-object exists, merge in the latest UI cover values.
    if (data.Cover == null)
    {
        data.Cover = cover;
    }
    else
    {
        // Fill empty fields with UI values
        if (string.IsNullOrWhiteSpace(data.Cover.ProjectNumber)) data.Cover.ProjectNumber = cover.ProjectNumber;
        if (string.IsNullOrWhiteSpace(data.Cover.ProjectName)) data.Cover.ProjectName = cover.ProjectName;
        if (string.IsNullOrWhiteSpace(data.Cover.CalculationDescription)) data.Cover.CalculationDescription = cover.CalculationDescription;
        if (string.IsNullOrWhiteSpace(data.Cover.DesignedBy)) data.Cover.DesignedBy = cover.DesignedBy;
        if (string.IsNullOrWhiteSpace(data.Cover.ControlledBy)) data.Cover.ControlledBy = cover.ControlledBy;
        if (string.IsNullOrWhiteSpace(data.Cover.LogoPath)) data.Cover.LogoPath = cover.LogoPath;
        if (data.Cover.LogoImage == null) data.Cover.LogoImage = cover.LogoImage;
        // A null date and DateTime's default value (year 1, January 1) both count as unset here.
        if (data.Cover.Date.GetValueOrDefault() == default(DateTime)) data.Cover.Date = cover.Date;
    }
}
catch
{
    // Ignore – defaults are fine
}

    // Builds one SpanGeometryRow per span, numbered from 1, so a beam with spans [6.0, 4.5] gives
    // rows Span=1 L=6.0 and Span=2 L=4.5. The same maximum element length is written to every row.
    try
    {
        // Fill span-by-span section data using resolved per-span profiles.
        var spans = data.Spans_m ?? new System.Collections.Generic.List<double>();
        var geo = new System.Collections.Generic.List<FemBeam.Reporting.SpanGeometryRow>();

        double? maxElem = null;

        // The element length is first looked up as a numeric property under three candidate names.
        // If none gives a value, it is parsed from a text box found under either of two names. If
        // both fail it stays null and the column is left empty.
        try
        {
            maxElem = TryGetNumberProp(
                this,
                "MaxElementLength_m",
                "MaxElementLength",
                "MaxElem_m");

            if (!maxElem.HasValue)
            {
                var tb = TryGetMemberValue(this, "MaxElemTextBox", "MaxElementTextBox") as System.Windows.Controls.TextBox;

                // NumberStyles.Any with the invariant culture accepts "0.25" and also grouping
                // forms such as "1,000". A comma decimal such as "0,25" is read as a thousands
                // group, giving 25.
                if (tb != null && double.TryParse(tb.Text, System.Globalization.NumberStyles.Any,
                                                 System.Globalization.CultureInfo.InvariantCulture, out double v))
                    maxElem = v;
            }
        }
        catch { /* ignore */ }

        for (int i = 1; i <= spans.Count; i++)
        {
            SteelProfile spanProfile = null;

            // The effective profile for the span is tried first. When that throws or returns null,
            // the globally selected design profile is used, so spans without their own profile
            // still show a name.
            try
            {
                spanProfile = GetEffectiveDesignProfileForSpan(i);
            }
            catch
            {
                // Fallback below
            }

            if (spanProfile == null)
                spanProfile = SelectedProfileDesign;

            string spanProfileName = "";

            try
            {
                // The profile's Profile text is preferred. When it is blank, the object's
                // ToString() is used instead, and with no profile at all the name stays empty.
                if (spanProfile != null && !string.IsNullOrWhiteSpace(spanProfile.Profile))
                    spanProfileName = spanProfile.Profile;
                else if (spanProfile != null)
                    spanProfileName = spanProfile.ToString();
            }
            catch
            {
                spanProfileName = "";
            }

            geo.Add(new FemBeam.Reporting.SpanGeometryRow
            {
                Span = i,
                L_m = spans[i - 1],
                Profile = spanProfileName ?? "",
                MaxElem_m = maxElem
            });
        }

        data.SpanGeometry = geo;
    }
    catch
    {
        data.SpanGeometry = null;
        }

// Support rows are read from whatever objects the grid is bound to, using lists of candidate
// member names, so the grid's item type is not fixed here. The grid items are copied into a list
// first, so the loop below works on that copy.
try
{
        // Build support rows with expanded position and settings.
        var supRows = new System.Collections.Generic.List<FemBeam.Reporting.SupportRow>();

        // To keep the report robust, normalise every source into a small set of standard keys.
        System.Collections.Generic.IEnumerable<object> supportItems = null;

        try
        {
            if (SupportsGrid != null && SupportsGrid.ItemsSource != null)
            {
                var list = new System.Collections.Generic.List<object>();
                foreach (var o in SupportsGrid.ItemsSource) list.Add(o);
                supportItems = list;
            }
        }
        catch { /* ignore */ }

        if (supportItems != null)
        {
            foreach (var sObj in supportItems)
            {
                if (sObj == null) continue;

                double x = TryGetDoubleByNames(sObj, "X_m", "X", "Position_m", "Pos_m", "Xm");
                string supType = TryGetStringByNames(sObj, "Type", "SupportType", "Kind", "Name");
                bool interior = TryGetBoolByNames(sObj, "Interior", "IsInterior");

                if (string.IsNullOrWhiteSpace(supType))
                {
                    var oType = TryGetMemberValue(sObj, "Type", "SupportType");
                    if (oType != null) supType = oType.ToString();
                }

                bool isElastic = TryGetBoolByNames(sObj, "IsElastic", "Elastic");

                // A vertical spring is shown when the row says so explicitly, or when the support
                // is elastic and its type text does not contain "free" in any case. For example,
                // an elastic "Pinned" support qualifies, but an elastic "Free end" does not.
                bool canUseVertical =
                    TryGetBoolByNames(sObj, "CanUseVerticalSpring")
                    || (isElastic && (supType ?? "").IndexOf("free", StringComparison.OrdinalIgnoreCase) < 0);

                // A rotational spring needs either the explicit flag or all three of these: the
                // support is elastic, it is not interior, and its type contains "fixed". An
                // elastic interior "Fixed" support therefore reports Kr = 0.
                bool canUseRotation =
                    TryGetBoolByNames(sObj, "CanUseRotationalSpring")
                    || (isElastic
                        && !interior
                        && (supType ?? "").IndexOf("fixed", StringComparison.OrdinalIgnoreCase) >= 0);

                double rawKz = TryGetDoubleByNames(
                    sObj,
                    "Kz",
                    "Kz_kNpm",
                    "VerticalSpringStiffness",
                    "VerticalSpringStiffness_kNpm");

                double rawKr = TryGetDoubleByNames(
                    sObj,
                    "Kr",
                    "Kr_kNmPerRad",
                    "RotationalSpringStiffness",
                    "RotationalSpringStiffness_kNmPerRad");

                // Position, type and interior flag are set directly. The spring values go through
                // the name-tolerant setter below, which writes each value under both alternative
                // property names.
                var row = new FemBeam.Reporting.SupportRow
                {
                    X_m = x,
                    Type = supType ?? "",
                    Interior = interior
                };

                // Flag the support as elastic (spring) when the source row says so.
                TrySetPropertyIfExists(row, "IsElastic", isElastic);
                TrySetPropertyIfExists(row, "Elastic", isElastic);

                // Kz (vertical spring) and Kr (rotational spring). These property names are best-effort
                // and will only be applied if the corresponding properties exist on SupportRow.
                TrySetPropertyIfExists(row, "Kz", canUseVertical ? rawKz : 0.0);
                TrySetPropertyIfExists(row, "Kz_kNpm", canUseVertical ? rawKz : 0.0);

                TrySetPropertyIfExists(row, "Kr", canUseRotation ? rawKr : 0.0);
                TrySetPropertyIfExists(row, "Kr_kNmPerRad", canUseRotation ? rawKr : 0.0);

                supRows.Add(row);
            }
        }

        data.Supports = supRows;
}
catch
{
    data.Supports = null;
}

// Simple UDL rows copy the UDL grid as it is bound, skipping null items and the DataGrid's blank
// new-row placeholder.
try
{
    // Build Simple UDL rows (uses Beam UDL table). This mirrors the UI table and appears on the UDL load page.
    var simpleUdlRows = new System.Collections.Generic.List<FemBeam.Reporting.SimpleUdlRow>();

    if (SimpleUdlGrid != null && SimpleUdlGrid.ItemsSource != null)
    {
        foreach (var itemObj in SimpleUdlGrid.ItemsSource)
        {
            if (itemObj == null) continue;
            if (ReferenceEquals(itemObj, System.Windows.Data.CollectionView.NewItemPlaceholder)) continue;

            // The beam label is taken as text first. If it is blank and a nonzero integer index is
            // found, that index is formatted instead. A beam index of 0 gives an empty label.
            string beam = TryGetStringByNames(itemObj, "Beam", "Span", "BeamIndex", "SpanIndex", "BeamName");
            int beamI = TryGetIntByNames(itemObj, "Beam", "Span", "SpanIndex", "BeamIndex");
            if (string.IsNullOrWhiteSpace(beam) && beamI != 0)
                beam = beamI.ToString(CultureInfo.InvariantCulture);

            double q = TryGetDoubleByNames(itemObj, "QkNpm", "Q_kNpm", "q", "q_kNpm", "Value", "Load");

            string lt = TryGetStringByNames(itemObj, "LoadType", "Type");
            string lc = TryGetStringByNames(itemObj, "LoadCase", "CaseKey", "LoadCaseKey", "Case");

            bool whole = TryGetBoolByNames(itemObj, "WholeBeam", "IsWholeBeam");

            // Skip fully empty rows
            if (string.IsNullOrWhiteSpace(beam) && Math.Abs(q) < 1e-12 && string.IsNullOrWhiteSpace(lc))
                continue;

            simpleUdlRows.Add(new FemBeam.Reporting.SimpleUdlRow
            {
                Beam = beam ?? "",
                Q_kNpm = q,
                LoadType = lt ?? "",
                LoadCase = lc ?? "",
                WholeBeam = whole
            });
        }
    }

    data.SimpleUdls = simpleUdlRows;
}
catch
{
    data.SimpleUdls = null;
}
    // Only spans flagged as steel-design spans are copied into the ULS table. Null string fields
    // get defaults: "Steel", "Steel.FirstGeneration" and "Steel design".
    try
    {
        // ULS data
        try
        {
            data.UlsGoverningInfo = DesignUlsGoverningInfo;
        }
        catch
        {
            data.UlsGoverningInfo = null;
        }

        var uls = new System.Collections.Generic.List<FemBeam.Reporting.UlsPerSpanRow>();

        if (DesignUlsSpanChecks != null)
        {
            foreach (var r in DesignUlsSpanChecks)
            {
                if (r == null) continue;
                if (!r.IsSteelDesignSpan) continue;

                string resultText = "";

                try
                {
                    resultText = TryGetStringByNames(r, "Result", "ResultText");
                }
                catch
                {
                    resultText = "";
                }

                bool passOk = true;

                try
                {
                    // The pass test allows a tiny tolerance above 1.0. EtaMax 1.0000000005 passes
                    // and 1.00001 fails. If reading EtaMax throws, the row counts as passing, and
                    // the result text is then normalised with this flag.
                    passOk = r.EtaMax <= 1.000000001;
                }
                catch
                {
                    passOk = true;
                }

                resultText = NormalizeReportResultText(resultText, passOk);

                uls.Add(new FemBeam.Reporting.UlsPerSpanRow
                {
                    SpanIndex = r.SpanIndex,
                    ProfileName = r.ProfileName ?? "",
                    CombinationName = r.CombinationName ?? "",
                    MaterialKindText = r.MaterialKindText ?? "Steel",
                    DesignModuleKey = r.DesignModuleKey ?? "Steel.FirstGeneration",
                    IsSteelDesignSpan = r.IsSteelDesignSpan,
                    DesignStatusText = r.DesignStatusText ?? "Steel design",
                    MEd_kNm = r.MEd_kNm,
                    MRd_kNm = r.MRd_kNm,
                    MbRd_kNm = r.MbRd_kNm,
                    EtaM = r.EtaM,
                    EtaLT = r.EtaLT,
                    VEd_kN = r.VEd_kN,
                    VRd_kN = r.VRd_kN,
                    EtaV = r.EtaV,
                    EtaMax = r.EtaMax,
                    Result = resultText
                });
            }
        }

        data.UlsPerSpan = uls;

        // In short name style, replace the combination names in the governing text with their
        // compact form. Longer names go first so that Combination 11 is not partly replaced
        // by Combination 1.
        try
        {
            // This first rename uses only the combination names found in the ULS rows. Sorting the
            // distinct names by descending length means "Combination 11" is replaced before
            // "Combination 1" can match its prefix.
            if (ReportCombinationNameStyle == CombinationNameStyle.Short
                && !string.IsNullOrWhiteSpace(data.UlsGoverningInfo)
                && data.UlsPerSpan != null)
            {
                foreach (string comboName in
                    data.UlsPerSpan
                        .Where(x => x != null && !string.IsNullOrWhiteSpace(x.CombinationName))
                        .Select(x => x.CombinationName)
                        .Distinct(StringComparer.Ordinal)
                        .OrderByDescending(x => x.Length))
                {
                    string shortComboName = ReportCombinationNameHelper.ToShort(comboName);

                    if (!string.IsNullOrWhiteSpace(shortComboName) && !string.Equals(comboName, shortComboName, StringComparison.Ordinal))
                        data.UlsGoverningInfo = data.UlsGoverningInfo.Replace(comboName, shortComboName);
                }
            }
        }
        catch
        {
            // Do not hide the report if text replacement fails.
        }
    }
    catch
    {
        data.UlsPerSpan = null;
        data.UlsGoverningInfo = null;
    }

    // These four assignments share one try. If an earlier builder throws, the later ones are
    // skipped and keep their previous values; for example, a failing design-basis builder also
    // leaves Combinations and SpanSections unset. Combinations depend on the LoadCases list stored
    // above.
    try
    {
        // Material and design-basis data used by the report chapters.
        data.Material = ReportDataBuilder.BuildMaterialRow(this);
        data.DesignBasisRows = ReportDataBuilder.BuildDesignBasisRows(this).ToList();
        data.Combinations = BuildCombinationRowsForReport(data.LoadCases).ToList();
        data.SpanSections = ReportDataBuilder.BuildSpanSectionRows(this);

        try
        {
            // The caches are pushed first so that the snapshot built from them on the next step
            // reflects the current design. If that snapshot comes back null, the stored
            // _advancedDesignReportSnapshot is used instead.
            TryPushAdvancedDesignReportingCaches();
        }
        catch
        {
            // Best-effort only.
        }

        data.AdvancedDesign = ReportDataBuilder.BuildAdvancedDesignSnapshotFromCache(this);

        if (data.AdvancedDesign == null && _advancedDesignReportSnapshot != null)
            data.AdvancedDesign = _advancedDesignReportSnapshot;
    }
    catch
    {
        // Keep report generation best-effort. A report without one optional chapter should still be useful.
    }

    try
    {
        data.CustomSectionPreviews = includeImages
            ? BuildCustomSectionPreviewRowsForReport(dpi)
            : new System.Collections.Generic.List<FemBeam.Reporting.SectionPreviewReportRow>();
    }
    catch
    {
        data.CustomSectionPreviews = null;
    }

    try
    {
        // The floor layout counts as present when any one of the five floor collections has at
        // least one item. With no floor data, each floor table becomes an empty list and the
        // snapshot image is null. The snapshot is also null whenever images are excluded.
        bool hasFloorLayout =
            (_floorSlabs != null && _floorSlabs.Count > 0) ||
            (_floorTransverseBeams != null && _floorTransverseBeams.Count > 0) ||
            (_floorPointLoads != null && _floorPointLoads.Count > 0) ||
            (_floorLineLoads != null && _floorLineLoads.Count > 0) ||
            (_floorAreaLoads != null && _floorAreaLoads.Count > 0);

        data.FloorLayoutSnapshot = includeImages && hasFloorLayout ? _floorLayoutReportSnapshot : null;
        data.FloorLayoutSlabs = hasFloorLayout ? BuildFloorLayoutSlabRowsForReport() : new System.Collections.Generic.List<FemBeam.Reporting.FloorLayoutSlabReportRow>();
        data.FloorLayoutTransverseBeams = hasFloorLayout ? BuildFloorTransverseBeamRowsForReport() : new System.Collections.Generic.List<FemBeam.Reporting.FloorTransverseBeamReportRow>();
        data.FloorLayoutPointLoads = hasFloorLayout ? BuildFloorPointLoadRowsForReport() : new System.Collections.Generic.List<FemBeam.Reporting.FloorPointLoadReportRow>();
        data.FloorLayoutLineLoads = hasFloorLayout ? BuildFloorLineLoadRowsForReport() : new System.Collections.Generic.List<FemBeam.Reporting.FloorLineLoadReportRow>();
        data.FloorLayoutAreaLoads = hasFloorLayout ? BuildFloorAreaLoadRowsForReport() : new System.Collections.Generic.List<FemBeam.Reporting.FloorAreaLoadReportRow>();
    }
    catch
    {
        // Floor layout export is optional; a failed floor chapter must not stop the report engine.
        data.FloorLayoutSnapshot = null;
        data.FloorLayoutSlabs = null;
        data.FloorLayoutTransverseBeams = null;
        data.FloorLayoutPointLoads = null;
        data.FloorLayoutLineLoads = null;
        data.FloorLayoutAreaLoads = null;
    }

// Restyles every combination name in the report to the chosen style. A lookup table is built from
// the model's combinations and then applied to the combination table, the ULS rows, the
// advanced-design rows, the deflection checks and the governing text.
try
{
    // Normalize combination names to the selected report style.
    // Internal steel-check combinations can be returned as short A1/A2 text from
    // AutoSteelDesign, while report tables can still contain the full combination
    // name such as "Combination 1". This makes all combination columns consistent
    // in short mode and gives cross-reference text the same naming style.
    bool useFullCombinationNames = ReportCombinationNameStyle == CombinationNameStyle.Full;

    // Keys are compared case-insensitively. Each combination registers its short name, its full
    // name and the compact form of its full name, all pointing to the display name for the current
    // style. If two combinations share a key, the first one keeps it.
    var comboNameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    var comboMapPairs = new List<Tuple<string, string>>();

    foreach (var lc in (LoadCombinations ?? new System.Collections.ObjectModel.ObservableCollection<FemBeam.CoreModel.LoadCombination>()).Where(x => x != null).ToList())
    {
        try
        {
            lc.EnsureShortNameFromFullName();
        }
        catch
        {
            // Best-effort only. Keep the model usable even if a combination has inconsistent text values.
        }

        // Blank parts are filled from each other: a missing full name takes the short name, and a
        // missing short name is derived from the full name. A combination with both blank is
        // skipped.
        string shortName = ReportCombinationNameHelper.Normalize(lc?.Name);
        string fullName = ReportCombinationNameHelper.Normalize(lc?.EffectiveFullName);

        if (string.IsNullOrWhiteSpace(shortName) && string.IsNullOrWhiteSpace(fullName)) continue;

        if (string.IsNullOrWhiteSpace(fullName)) fullName = shortName;
        if (string.IsNullOrWhiteSpace(shortName)) shortName = ReportCombinationNameHelper.ToShort(fullName);

        if (!string.IsNullOrWhiteSpace(shortName) && !comboNameMap.ContainsKey(shortName))
            comboNameMap.Add(shortName, useFullCombinationNames ? fullName : shortName);
        if (!string.IsNullOrWhiteSpace(fullName) && !comboNameMap.ContainsKey(fullName))
            comboNameMap.Add(fullName, useFullCombinationNames ? fullName : shortName);

        string compactFullName = ReportCombinationNameHelper.ToShort(fullName);
        if (!string.IsNullOrWhiteSpace(compactFullName) && !comboNameMap.ContainsKey(compactFullName))
            comboNameMap.Add(compactFullName, useFullCombinationNames ? fullName : shortName);

        // Keep this for text replacement in compact governing strings.
        comboMapPairs.Add(Tuple.Create(shortName, fullName));
    }

    // Resolves one raw name to its display form. Names found in the table map directly. In full
    // mode, unknown names are returned as normalised. In short mode, names accepted by
    // IsStrictComboNo are shortened and any other name is left unchanged.
    Func<string, string> styleCombinationName = (rawName) =>
    {
        string normalized = ReportCombinationNameHelper.Normalize(rawName);
        if (string.IsNullOrWhiteSpace(normalized)) return "";

        if (comboNameMap.TryGetValue(normalized, out string displayName))
            return displayName;

        if (useFullCombinationNames)
        {
            // Raw internal names from AutoSteelDesign may be A1/A2 while the visible
            // report rows are full names. Keep the more-specific full label unchanged.
            return normalized;
        }

        if (ReportCombinationNameHelper.IsStrictComboNo(normalized))
        {
            return ReportCombinationNameHelper.ToShort(normalized);
        }

        // If only a compact label is available, do not invent a different name.
        return normalized;
    };

    if (data.Combinations != null)
    {
        // The styled rows are copied into a new list and assigned back, so Combinations ends up as
        // a materialised list even if the builder returned a lazily evaluated sequence.
        var fixedCombos = data.Combinations.ToList();
        foreach (var c in fixedCombos)
        {
            if (c == null) continue;
            c.Name = styleCombinationName(c.Name);
        }
        data.Combinations = fixedCombos;
    }

    if (data.UlsPerSpan != null)
    {
        foreach (var r in data.UlsPerSpan)
        {
            if (r == null) continue;
            r.CombinationName = styleCombinationName(r.CombinationName);
        }
    }

    if (data.AdvancedDesign != null && data.AdvancedDesign.Rows != null)
    {
        foreach (var r in data.AdvancedDesign.Rows)
        {
            if (r == null) continue;
            r.CombinationName = styleCombinationName(r.CombinationName);
        }
    }

    // Deflection checks are rebuilt as anonymous objects that keep the same property names. Each
    // value is read under candidate names and the combination is restyled, so the readers of
    // SpanChecks find the expected properties whatever row type came in.
    if (data.SpanChecks != null)
    {
        var spanCheckRows = new List<object>();

        foreach (var c in data.SpanChecks)
        {
            if (c == null) continue;

            int span = TryGetIntByNames(c, "SpanIndex", "Span");
            string combo = styleCombinationName(TryGetStringByNames(c, "Combination", "Comb", "CombinationName"));
            double l = TryGetDoubleByNames(c, "L_m", "L");
            double delta = TryGetDoubleByNames(c, "Delta_mm", "Delta");
            double ratio = TryGetDoubleByNames(c, "L_over_Delta", "LoverDelta");
            double limit = TryGetDoubleByNames(c, "Limit");
            bool pass = TryGetBoolByNames(c, "Pass", "Ok");

            // Use a small anonymous shape so the report builder can read the same property names
            // without requiring this post-processing step to know the exact ReportData row type.
            spanCheckRows.Add(new { SpanIndex = span, Combination = combo, L_m = l, Delta_mm = delta, L_over_Delta = ratio, Limit = limit, Pass = pass });
        }

        data.SpanChecks = spanCheckRows;
    }

    // Restyle combination labels inside the governing text as well.
    if (!string.IsNullOrWhiteSpace(data.UlsGoverningInfo) && comboMapPairs.Count > 0)
    {
        string gov = data.UlsGoverningInfo;

        // Replace longer names first to avoid replacing a substring of a longer label.
        foreach (var pair in comboMapPairs.Where(p => p != null).OrderByDescending(p => (useFullCombinationNames ? p.Item1 : p.Item2)?.Length ?? 0).ToList())
        {
            string search = useFullCombinationNames ? pair.Item1 : pair.Item2;
            string replace = useFullCombinationNames ? pair.Item2 : pair.Item1;
            gov = gov.Replace(search, replace);
        }

        data.UlsGoverningInfo = gov;
    }
}
catch
{
    // Keep report generation best-effort. Joint data/images are added below if available.
}

{
    // Joint data comes from the joints tab's own builder. The two report options and the image
    // settings are passed through, and a failure leaves Joints null.
    try
    {
        data.Joints = FemBeam.Views.JointsTab.BuildJointReportDataForHost(
            this,
            ReportIncludeJointDesignSummary,
            ReportIncludeDetailedJointCalculations,
            dpi,
            includeImages);
    }
    catch
    {
        data.Joints = null;
    }
}

return data;
}

/// <summary>
/// Collects one preview row per distinct custom section. The profile used on each span is tried
/// first, falling back to the selected design profile. With no spans, only the selected profile is
/// tried. Profiles that are not custom, or that are seen again, add nothing.
/// </summary>
private List<SectionPreviewReportRow> BuildCustomSectionPreviewRowsForReport(double dpi)
{
    var rows = new List<SectionPreviewReportRow>();
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    var spans = GetSpanLengths();
    if (spans != null && spans.Count > 0)
    {
        for (int i = 1; i <= spans.Count; i++)
        {
            SteelProfile spanProfile = null;

            try
            {
                spanProfile = GetEffectiveDesignProfileForSpan(i);
            }
            catch
            {
                // Fallback below.
            }

            if (spanProfile == null)
                spanProfile = SelectedProfileDesign;

            AddCustomSectionPreviewRowForReport(rows, seen, spanProfile, dpi);
        }
    }
    else
    {
        AddCustomSectionPreviewRowForReport(rows, seen, SelectedProfileDesign, dpi);
    }

    return rows;
}

/// <summary>
/// Adds a preview row for one profile, but only when the profile is custom, has a non-blank key and
/// that key has not been seen yet. The seen.Add call both tests for the key and records it.
/// </summary>
private void AddCustomSectionPreviewRowForReport(
    List<SectionPreviewReportRow> rows,
    HashSet<string> seen,
    SteelProfile profile,
    double dpi)
{
    if (rows == null || seen == null) return;
    if (!IsCustomSectionForReport(profile)) return;

    string key = GetCustomSectionPreviewKeyForReport(profile);
    if (string.IsNullOrWhiteSpace(key)) return;
    if (!seen.Add(key)) return;

    SectionPreviewReportRow row = null;

    try
    {
        // The preview builder gets a separate SteelProfile instance made by the clone helper,
        // together with the design yield strength.
        row = FemBeam.Views.UserSectionEditorWindow.BuildSectionPreviewReportRow(
            CloneSteelProfileForReportCapture(profile),
            dpi,
            DesignFy_MPa);
    }
    catch
    {
        row = null;
    }

    if (row == null) return;

    // Any blanks the builder left in the row are filled from the profile itself. The profile
    // number is copied only when it is nonzero.
    if (string.IsNullOrWhiteSpace(row.Profile))
        row.Profile = GetCustomSectionDisplayNameForReport(profile);

    if (!row.Profilnr.HasValue && profile.Profilnr != 0)
        row.Profilnr = profile.Profilnr;

    if (string.IsNullOrWhiteSpace(row.Series))
        row.Series = (profile.Series ?? "").Trim();

    if (string.IsNullOrWhiteSpace(row.ShapeType))
        row.ShapeType = GetCustomSectionShapeTypeForReport(profile);

    // A row with no image, no geometry inputs and no section properties has nothing to show and is
    // dropped. Its key is still in the seen set, so the same section is not tried again.
    if (row.PreviewImage == null && !HasAnyForReport(row.GeometryInputs) && !HasAnyForReport(row.SectionProperties))
        return;

    rows.Add(row);
}

/// <summary>
/// Treats null as empty. A sequence whose enumeration throws also counts as empty.
/// </summary>
private static bool HasAnyForReport<T>(IEnumerable<T> rows)
{
    if (rows == null) return false;
    try { return rows.Any(); } catch { return false; }
}

/// <summary>
/// A profile counts as custom when its number is negative or its series is HATT or Oppsveist,
/// compared case-insensitively. A null profile is never custom.
/// </summary>
private static bool IsCustomSectionForReport(SteelProfile profile)
{
    if (profile == null) return false;

    if (profile.Profilnr < 0) return true;

    string series = (profile.Series ?? "").Trim();
    if (string.Equals(series, "HATT", StringComparison.OrdinalIgnoreCase)) return true;
    if (string.Equals(series, "Oppsveist", StringComparison.OrdinalIgnoreCase)) return true;
    if (string.Equals(series, "OPPSVEIST", StringComparison.OrdinalIgnoreCase)) return true;

    return false;
}

/// <summary>
/// Profiles with a nonzero number are keyed by that number, e.g. "Profilnr:-3". Profiles with
/// number 0 are keyed by trimmed series, Opp_Type and name, joined with "|" and upper-cased. Two
/// spans that share one custom section therefore produce one preview.
/// </summary>
private static string GetCustomSectionPreviewKeyForReport(SteelProfile profile)
{
    if (profile == null) return "";

    if (profile.Profilnr != 0)
        return "Profilnr:" + profile.Profilnr.ToString(CultureInfo.InvariantCulture);

    return ((profile.Series ?? "").Trim() + "|" + (profile.Opp_Type ?? "").Trim() + "|" + (profile.Profile ?? "").Trim()).ToUpperInvariant();
}

/// <summary>
/// The display name is the first non-blank of these: the trimmed profile name, then the shape type,
/// then the literal "Custom section".
/// </summary>
private static string GetCustomSectionDisplayNameForReport(SteelProfile profile)
{
    if (profile == null) return "";

    string name = (profile.Profile ?? "").Trim();
    if (!string.IsNullOrWhiteSpace(name)) return name;

    string shape = GetCustomSectionShapeTypeForReport(profile);
    if (!string.IsNullOrWhiteSpace(shape)) return shape;

    return "Custom section";
}

/// <summary>
/// HATT maps to "HATT". An Oppsveist profile becomes "OPP-" plus its upper-cased Opp_Type, so an
/// Opp_Type of "i" gives "OPP-I"; with a blank Opp_Type it becomes "OPPSVEIST". Any other series is
/// returned trimmed as the shape type.
/// </summary>
private static string GetCustomSectionShapeTypeForReport(SteelProfile profile)
{
    if (profile == null) return "";

    string series = (profile.Series ?? "").Trim();
    if (string.Equals(series, "HATT", StringComparison.OrdinalIgnoreCase)) return "HATT";

    if (string.Equals(series, "Oppsveist", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(series, "OPPSVEIST", StringComparison.OrdinalIgnoreCase))
    {
        string opp = (profile.Opp_Type ?? "").Trim();
        if (string.IsNullOrWhiteSpace(opp)) return "OPPSVEIST";
        return "OPP-" + opp.ToUpperInvariant();
    }

    return series;
}

/// <summary>
/// Copies each public instance property that can be both read and written and takes no index. A
/// property whose copy throws keeps the new object's default. Reference-typed values are shared
/// with the source, not copied. If the reflection loop itself fails, the source object is returned
/// unchanged.
/// </summary>
private static SteelProfile CloneSteelProfileForReportCapture(SteelProfile source)
{
    if (source == null) return null;

    SteelProfile clone = new SteelProfile();

    try
    {
        foreach (PropertyInfo p in typeof(SteelProfile).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (p == null || !p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0) continue;

            try
            {
                p.SetValue(clone, p.GetValue(source, null), null);
            }
            catch
            {
                // Keep the capture clone best-effort.
            }
        }

        return clone;
    }
    catch
    {
        return source;
    }
}
}
}
