/*
 * Runs the section catalogue's family filter, its grouping, the numbering of user sections and the
 * gate in front of the steel cross-section check. RebuildSectionFamilyFilters groups _allProfiles
 * by trimmed Series and recreates one check box per family, keeping earlier choices. Each check
 * box's PropertyChanged refreshes _profilesView, and IsSectionFamilyVisible answers per series
 * from the same items. _updatingSectionFamilyFilters is the shared state: while it is set, check
 * box changes do not refresh the view, so bulk updates can change many items and refresh once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using ZennoDor.SectionLibrary;

namespace FemBeam
{
    /// <summary>MainWindow: the section catalogue (library load, family filters, grouping, custom numbers).</summary>
    public partial class MainWindow
    {
        /// <summary>One check box a section family (Series) of the catalogue; unchecked families are hidden.</summary>
        public ObservableCollection<SectionFamilyFilterItem> SectionFamilyFilters { get; } = new ObservableCollection<SectionFamilyFilterItem>();

        /// <summary>Rebuilds the family check boxes from the catalogue; families keep their checked state.</summary>
        private void RebuildSectionFamilyFilters()
        {
            // Earlier checked states, keyed by trimmed name and compared case-insensitively, so a
            // family keeps its state across rebuilds even if its spelling differs in case.
            var previous = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (SectionFamilyFilterItem item in SectionFamilyFilters)
            {
                if (item != null && !string.IsNullOrWhiteSpace(item.Name))
                    previous[item.Name.Trim()] = item.IsChecked;
            }

            // A null catalogue is treated as empty. Sections with a blank Series get no check box.
            // Grouping is by trimmed Series, case-insensitive, so "IPE" and "ipe " fall into one
            // family whose key is the first member's spelling.
            List<IGrouping<string, SteelProfile>> families = (_allProfiles ?? new BulkObservableCollection<SteelProfile>())
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Series))
                .GroupBy(p => p.Series.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // While the flag is set, the handler ignores IsChecked changes made here. The finally
            // block clears it even if adding an item throws.
            _updatingSectionFamilyFilters = true;
            try
            {
                // Old items are unhooked before Clear so discarded items can no longer trigger
                // view refreshes.
                foreach (SectionFamilyFilterItem item in SectionFamilyFilters)
                {
                    if (item != null)
                        item.PropertyChanged -= SectionFamilyFilterItem_PropertyChanged;
                }

                SectionFamilyFilters.Clear();
                foreach (IGrouping<string, SteelProfile> family in families)
                {
                    // Families seen before keep their state; new families start checked. Example:
                    // previous {HEA: false} gives HEA unchecked, and an IPE family absent from
                    // previous gives checked.
                    bool isChecked = !previous.TryGetValue(family.Key, out bool wasChecked) || wasChecked;
                    // The count shown is the number of catalogue sections in the family.
                    var item = new SectionFamilyFilterItem(family.Key, family.Count(), isChecked);
                    item.PropertyChanged += SectionFamilyFilterItem_PropertyChanged;
                    SectionFamilyFilters.Add(item);
                }
            }
            finally
            {
                _updatingSectionFamilyFilters = false;
            }
        }

        private void SectionFamilyFilterItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Suppressed during a rebuild or a bulk show-all/none, which set the flag around their
            // own changes.
            if (_updatingSectionFamilyFilters)
                return;
            // Only a change of IsChecked affects visibility; other property notifications are
            // ignored.
            if (!string.Equals(e.PropertyName, nameof(SectionFamilyFilterItem.IsChecked), StringComparison.Ordinal))
                return;

            // Refresh re-applies the filter and grouping. A failure is swallowed so a check box
            // click never throws.
            try { _profilesView?.Refresh(); } catch { }
        }

        /// <summary>A family with no check box (or a section without a family) stays visible.</summary>
        private bool IsSectionFamilyVisible(string series)
        {
            // Sections without a family have no check box to hide them, so they stay visible.
            if (string.IsNullOrWhiteSpace(series))
                return true;

            // Trimmed and compared case-insensitively, matching how the check box names are built
            // in RebuildSectionFamilyFilters.
            string key = series.Trim();
            foreach (SectionFamilyFilterItem item in SectionFamilyFilters)
            {
                // The first item with a matching name decides.
                if (item != null && string.Equals(item.Name, key, StringComparison.OrdinalIgnoreCase))
                    return item.IsChecked;
            }
            // No matching check box means the family is shown.
            return true;
        }

        /// <summary>"Show all" / "Show none" of the section family filter window.</summary>
        public void SetAllSectionFamiliesVisibleFromFilterWindow(bool visible)
        {
            // Without the flag, each item change would refresh the view once per family. With it
            // set, the single refresh after the loop does the work.
            _updatingSectionFamilyFilters = true;
            try
            {
                foreach (SectionFamilyFilterItem item in SectionFamilyFilters)
                {
                    if (item != null)
                        item.IsChecked = visible;
                }
            }
            finally
            {
                _updatingSectionFamilyFilters = false;
            }

            // One refresh for the whole bulk change, run after the flag is cleared.
            try { _profilesView?.Refresh(); } catch { }
        }

        /// <summary>Groups the section list by family (the list's expanders).</summary>
        private static void ConfigureSectionCatalogueGrouping(ICollectionView view)
        {
            if (view == null)
                return;

            // DeferRefresh makes the clear and the add cause one refresh, when the using block
            // disposes it.
            using (view.DeferRefresh())
            {
                view.GroupDescriptions.Clear();
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SteelProfile.Series)));
            }
        }

        /// <summary>
        /// Next number for a user section: user sections have negative numbers (the library's are
        /// positive), one below the lowest number in the catalogue and the span rows.
        /// </summary>
        private int AllocateCustomHattProfilnr_AnySeries()
        {
            // Starting at 0 means that with only positive library numbers the first user section
            // gets -1.
            int min = 0;

            if (_allProfiles != null)
            {
                foreach (SteelProfile p in _allProfiles)
                {
                    if (p != null && p.Profilnr < min)
                        min = p.Profilnr;
                }
            }

            // Numbers used by span rows count too, so a user section that exists only on a span is
            // not reused. Example: catalogue minimum -2 and a span row with -5 give -6.
            foreach (SpanProfileRow row in SpanProfiles)
            {
                if (row != null && row.Profilnr.HasValue && row.Profilnr.Value < min)
                    min = row.Profilnr.Value;
            }

            // One below the lowest number found.
            return min - 1;
        }

        /// <summary>
        /// True when the EC3 cross-section check can run for the section; otherwise the reason
        /// (material not steel, library marks it unsupported, or no bending properties).
        /// </summary>
        private bool CanRunSteelCrossSectionDesign(SteelProfile profile, out string whyNot)
        {
            whyNot = null;

            if (profile == null)
            {
                whyNot = "No section is selected.";
                return false;
            }

            // With no material selected, the check assumes steel.
            BeamMaterialKind kind = SelectedMaterial?.Kind ?? BeamMaterialKind.Steel;
            // The checks run in order: the material kind has a design module, the section material
            // is steel, the library allows the check, and the bending properties exist. The first
            // failure sets whyNot.
            if (!MaterialDesignModuleFactory.IsDesignImplemented(kind))
            {
                whyNot = MaterialDesignModuleFactory.GetNotImplementedMessage(kind);
                return false;
            }

            if (profile.MaterialType != SectionMaterialType.Steel)
            {
                whyNot = "The section is " + profile.MaterialType + ": the steel cross-section check does not apply.";
                return false;
            }

            if (!profile.CanUseForSteelCrossSectionDesign)
            {
                whyNot = "The section library does not support the steel cross-section check for " + (profile.Profile ?? "this section") + ".";
                return false;
            }

            // If the properties cannot be computed they count as zero, so the section fails the
            // next test rather than throwing.
            double iy, wy;
            try
            {
                iy = ProfileProps.Iy_m4(profile);
                wy = ProfileProps.Wy_m3(profile);
            }
            catch
            {
                iy = 0.0;
                wy = 0.0;
            }

            // Values at or below 1e-12 (m⁴ or m³) are treated as absent.
            if (iy <= 1e-12 || wy <= 1e-12)
            {
                whyNot = "The section has no bending properties (Iy, Wy).";
                return false;
            }

            return true;
        }
    }
}
