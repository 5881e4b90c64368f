using System.Linq;
using FemBeam.BeamGeometry;
using static FemBeam.Design.Eurocode3;

namespace FemBeam
{
    /// <summary>
    /// MainWindow: what the Advanced Design window's Apply writes back (span sections and classes),
    /// bracketed by Begin/End so the span-row handlers do not start a refresh for every row.
    /// </summary>
    public partial class MainWindow
    {
        private bool _advancedApplyPreviousSuppress;

        /// <summary>Starts an Apply from the Advanced Design window (span rows change without per-row refreshes).</summary>
        /// <param name="suspendDesignAutoUpdate">Also hold back the automatic design updates until the End call.</param>
        public void BeginAdvancedDesignMaterialApplyFromAdvancedWindow(bool suspendDesignAutoUpdate)
        {
            _applyingFromAdvancedDesign = true;
            _advancedApplyPreviousSuppress = _suppressDesignAutoUpdate;
            if (suspendDesignAutoUpdate)
                _suppressDesignAutoUpdate = true;
        }

        /// <summary>Ends the Apply: flags back, the project is dirty and the design must be updated.</summary>
        public void EndAdvancedDesignMaterialApplyFromAdvancedWindow()
        {
            if (!_applyingFromAdvancedDesign)
                return;

            _applyingFromAdvancedDesign = false;
            _suppressDesignAutoUpdate = _advancedApplyPreviousSuppress;

            try { SpansGrid?.Items.Refresh(); } catch { }
            MarkProjectDirty();
            MarkDesignDirty(true);
        }

        /// <summary>Drops the section and class the Advanced Design window last set for every span (before a new Apply).</summary>
        public void ClearDesignProfilesForAdvancedLtb()
        {
            foreach (int span in _advancedDesignSpanLtbInputsCache.Where(s => s != null).Select(s => s.SpanIndex).ToList())
                ClearAdvancedDesignProfileAndClassOverrideForSpan(span);
        }

        /// <summary>Section of span <paramref name="spanNo"/> chosen in the Advanced Design window (null: keep the row's).</summary>
        public void SetDesignProfilesForAdvancedLtb(int spanNo, int? profilnr)
        {
            SpanProfileRow row = SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == spanNo);
            if (row == null || !profilnr.HasValue || profilnr.Value == 0)
                return;

            SteelProfile profile = GetProfileByNumber(profilnr.Value);
            if (profile == null)
                return;

            row.Profilnr = profile.Profilnr;
            try { row.ResolveProfileLabel(SteelProfiles); } catch { }

            AdvancedDesignSpanLtbInputSnapshot snapshot = _advancedDesignSpanLtbInputsCache.FirstOrDefault(s => s != null && s.SpanIndex == spanNo);
            if (snapshot != null)
            {
                snapshot.Profilnr = profile.Profilnr;
                snapshot.ProfileName = profile.Profile;
            }
        }

        /// <summary>Section class of span <paramref name="spanNo"/> set in the Advanced Design window.</summary>
        public void SetSectionClassesForAdvancedLtb(int spanNo, SectionClass sectionClass)
        {
            SpanProfileRow row = SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == spanNo);
            if (row == null)
                return;

            row.SectionClass = sectionClass;

            AdvancedDesignSpanLtbInputSnapshot snapshot = _advancedDesignSpanLtbInputsCache.FirstOrDefault(s => s != null && s.SpanIndex == spanNo);
            if (snapshot != null)
                snapshot.SectionClass = sectionClass;
        }

        /// <summary>The model changed: solved combinations, envelopes and the LTB cache no longer hold.</summary>
        public void InvalidateSpanComputationCachesForModelChange()
        {
            ClearCombinationResultCacheSafe();
            try { InvalidateEnvelopeCache(); } catch { }
            InvalidateAdvancedDesignLtbCache();
        }

        /// <summary>After sections or materials were applied: analysis (Auto update) or design update, and the sketch.</summary>
        public void FastRefreshForDimensioningFromMaterialDialog()
        {
            if (AutoUpdateCheckBox?.IsChecked == true)
                RequestAutoRecalc(force: true, redrawIfAllowed: true);
            else
                PerformDesignUpdate(force: true);

            try { RedrawBeamSketch(); } catch { }
        }
    }
}
