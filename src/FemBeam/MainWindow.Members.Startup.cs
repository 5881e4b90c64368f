using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;

namespace FemBeam
{
    /// <summary>MainWindow: the model pieces the first Loaded pass makes sure of (spans, supports, cases, views).</summary>
    public partial class MainWindow
    {
        private string _sectionCoverageText = string.Empty;

        /// <summary>Which spans have no usable section (empty text when every span has one).</summary>
        public string SectionCoverageText
        {
            get => _sectionCoverageText;
            private set
            {
                if (string.Equals(_sectionCoverageText, value, StringComparison.Ordinal)) return;
                _sectionCoverageText = value ?? string.Empty;
                Raise(nameof(SectionCoverageText));
            }
        }

        /// <summary>A new model gets the default spans; an existing one only renumbers them.</summary>
        private void EnsureDefaultSpans()
        {
            EnsureDefaultSpansIfEmpty();
            RenumberSpanItems();
        }

        /// <summary>
        /// Puts a support at every span end of the spans shown. Supports that already stand on a span end
        /// keep their type and springs; <paramref name="resetExisting"/> re-places them even when the
        /// table already matches the spans.
        /// </summary>
        private void EnsureSpanSupportGeometryFromDisplay(bool resetExisting)
        {
            RenumberSpanItems();

            if (resetExisting || !SupportsAreCompatibleWithCurrentSpans())
            {
                RebuildSupportsFromSpans(keepExisting: true, preserveExistingStiffness: true);
                NormalizeElasticSupportRowsAfterSpanRebuild();
            }
        }

        private void RenumberSpanItems()
        {
            for (int i = 0; i < _spans.Count; i++)
            {
                if (_spans[i] != null)
                    _spans[i].No = i + 1;
            }
        }

        /// <summary>Lists the spans whose section is missing or has no bending stiffness.</summary>
        private void UpdateSectionCoverageIndicator()
        {
            var missing = new List<int>();
            int spanCount = 0;
            try { spanCount = GetSpanLengths()?.Count ?? 0; } catch { }

            for (int span = 1; span <= spanCount; span++)
            {
                SteelProfile profile = null;
                try { profile = GetEffectiveDesignProfileForSpan(span); } catch { }

                double iy = 0.0;
                try { iy = profile != null ? ProfileProps.Iy_m4(profile) : 0.0; } catch { }
                if (!IsFinitePositive(iy))
                    missing.Add(span);
            }

            SectionCoverageText = missing.Count == 0
                ? string.Empty
                : "No section with properties for span " + string.Join(", ", missing) + ".";
        }

        /// <summary>
        /// A new model at the start takes the spans and last support of the user options: the first span 5 m,
        /// each further span 2 m as Add span makes it (the factory defaults give the 5 m + 2 m start).
        /// False when the model has spans already.
        /// </summary>
        private bool ApplyUserOptionsDefaultProjectOnStartup()
        {
            if (_spans.Count > 0)
                return false;

            FemBeam.Preferences.UserOptionsSettings settings = LoadUserOptionsSettingsSafe();
            int spanCount = Math.Max(1, Math.Min(MaxSpans, settings.DefaultSpanCount));
            for (int i = 0; i < spanCount; i++)
                _spans.Add(new SpanItem { Length = i == 0 ? 5.00 : 2.00, StartHinge = false, EndHinge = false });

            RebuildSupportsFromSpans(keepExisting: true);
            SupportInput last = _supportInputs.LastOrDefault();
            if (last != null && Enum.TryParse(settings.DefaultLastSupportType, true, out SupportType lastType))
                last.Type = lastType;

            NormalizeElasticSupportRowsAfterSpanRebuild();
            EnsureSpanSplitCases();
            RebuildLoadCasesWithAll();

            SyncSpanUiFromCurrentSpans();
            RequestAutoRecalc();
            return true;
        }

        /// <summary>The load patterns G/Q (S when used), their span cases, and the case lists of the views.</summary>
        private void EnsureDefaultGroups()
        {
            EnsureSpanSplitCases();
            RebuildLoadCasesWithAll();
            RebuildLoadCaseKeysWithAll();
            RefreshLoadCasesSpanCollection();
        }

        /// <summary>Section lines, labels and grid step of the display options go to the renderer, then a redraw.</summary>
        private void RefreshAxisLinesDisplayNow()
        {
            ApplyDisplaySettingsToRenderer(_renderer);
            Redraw(false);
        }

        /// <summary>Every view and the diagrams again; the analysis too when Auto update is on.</summary>
        private void RefreshAll()
        {
            RefreshViewsAndBindings();
            RefreshLoadViews();
            RedrawBeamSketch();
            Redraw(false);

            if (AutoUpdateCheckBox?.IsChecked == true)
                RequestAutoRecalc(redrawIfAllowed: true);
        }
    }
}
