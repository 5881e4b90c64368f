/*
 * Handles the section catalogue side of the main window: computing custom sections, deleting user
 * sections, and running the section editor. It also puts an edited section back into the catalogue
 * in sorted order while keeping the list's group expansion, scroll position and filters as they
 * were. The editor flow captures view state and runs the modal dialog. It then either updates a
 * user section in place, keeping its Profilnr and redirecting design and span references, or adds
 * a new section with a fresh number, before rebuilding filters, restoring state through deferred
 * dispatcher passes, marking the project dirty and requesting a recalculation. Smaller handlers
 * open the report cover, about, licence and export windows, toggle the envelope view, and format
 * licence values for display.
 */
using FemBeam.BeamGeometry;
using FemBeam.Views;
using IxneLia.Common;
using ZennoDor.SectionLibrary;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace FemBeam
{
    public partial class MainWindow
    {
        // ------------------------------------------------------------------
        // Custom profiles
        // ------------------------------------------------------------------

        private bool TryMaterializeCustomProfile(SteelProfile p, out string err, out double iy_m4)
        {
            // Both outputs are set first so every return path, including the null check, leaves
            // err and iy_m4 defined; iy_m4 stays 0 whenever the method returns false.
            err = null;
            iy_m4 = 0.0;

            if (p == null)
            {
                err = "Profile is null.";
                return false;
            }

            // Series is trimmed and null becomes empty, so " hatt " matches HATT below while a
            // null series falls through to the welded test.
            string series = (p.Series ?? "").Trim();

            // The HATT test comes first and looks only at Series, so a HATT profile that also
            // carries an Opp_Type still takes this branch and never reaches the welded path.
            if (string.Equals(series, "HATT", StringComparison.OrdinalIgnoreCase))
            {
                // The field step runs before the property calculation; if either returns false its
                // err is passed straight back and iy_m4 stays 0.
                if (!p.TryMaterializeHattToJsonFields(out err, true))
                    return false;

                if (!p.TryCalcHatt_Iy_We_Wp_Yy(out SteelProfile.HattYProps hattProps, out err, true))
                    return false;

                iy_m4 = hattProps.Iy_m4;
                return true;
            }

            // Any non-blank Opp_Type marks the profile as welded whatever its series, as do the
            // series names Oppsveist and Welded in any letter case.
            bool isWelded =
                !string.IsNullOrWhiteSpace(p.Opp_Type) ||
                string.Equals(series, "Oppsveist", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(series, "Welded", StringComparison.OrdinalIgnoreCase);

            if (isWelded)
            {
                if (!p.TryMaterializeOppsveistToJsonFields(out err, true))
                    return false;

                if (!p.TryCalcOppsveist_Props(out SteelProfile.OppProps weldedProps, out err))
                    return false;

                iy_m4 = weldedProps.Iy_m4;
                return true;
            }

            // Reached for any series outside those two groups, for example a rolled catalogue
            // series with no Opp_Type.
            err = "Unsupported custom profile. Supported custom sections are HATT/HSQ and welded I, BOX or HK.";
            return false;
        }

        private int AllocateCustomProfileProfilnr_AnySeries()
        {
            // Delegates to the HATT allocator, so every custom section, welded or HATT, draws its
            // number from that one sequence.
            return AllocateCustomHattProfilnr_AnySeries();
        }

        private void DeleteCustomProfile_Click(object sender, RoutedEventArgs e)
        {
            SteelProfile selected = null;
            try
            {
                // Reading the selection is wrapped so a failure leaves selected null and is
                // reported as no selection below.
                selected = ProfilesListBox?.SelectedItem as SteelProfile;
            }
            catch
            {
            }

            if (selected == null)
            {
                MessageBox.Show(
                    "No profile is selected.",
                    "Delete profile",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
                return;
            }

            // Only negative numbers count as custom here; zero and positive numbers are refused
            // with a warning before anything changes.
            if (selected.Profilnr >= 0)
            {
                MessageBox.Show(
                    "Only custom profiles can be deleted.\n\nSelect a custom profile (Profilnr < 0).",
                    "Delete profile",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return;
            }

            int profilnr = selected.Profilnr;
            // A blank name is shown as (unnamed) in the messages only; the profile itself is not
            // changed.
            string name = (selected.Profile ?? "").Trim();
            if (name.Length == 0)
                name = "(unnamed)";

            try
            {
                // The design selection is set to 0 for this number before the usage check and the
                // confirmation run.
                if (SelectedDesignProfilnr == profilnr)
                    SelectedDesignProfilnr = 0;
            }
            catch
            {
            }

            // The usage check looks at span assignments; when it finds one, the details text it
            // builds is appended to the refusal message.
            if (IsProfilnrUsedInProject(profilnr, out string details))
            {
                MessageBox.Show(
                    "This profile is currently used and cannot be deleted.\n\nName: " + name +
                    "\nProfilnr: " + profilnr.ToString() + "\n\n" + details,
                    "Delete profile",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return;
            }

            MessageBoxResult answer = MessageBox.Show(
                "Delete selected custom profile?\n\nName: " + name +
                "\nProfilnr: " + profilnr.ToString() + "\n\nThis cannot be undone.",
                "Delete profile",
                MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation);

            // Anything but Yes, including closing the box, leaves the catalogue as it was.
            if (answer != MessageBoxResult.Yes)
                return;

            bool removed = false;
            try
            {
                if (SteelProfiles != null)
                {
                    // The exact selected object is removed when present; otherwise the loop below
                    // searches by Profilnr.
                    if (SteelProfiles.Contains(selected))
                    {
                        SteelProfiles.Remove(selected);
                        removed = true;
                    }
                    else
                    {
                        // Scanning from the end removes only the last item with the same Profilnr;
                        // with two items numbered -3 at positions 1 and 4, only position 4 goes.
                        for (int i = SteelProfiles.Count - 1; i >= 0; i--)
                        {
                            SteelProfile candidate = SteelProfiles[i];
                            if (candidate != null && candidate.Profilnr == profilnr)
                            {
                                SteelProfiles.RemoveAt(i);
                                removed = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // removed stays false when SteelProfiles is null, holds no match, or throws during
            // removal, and the handler stops before marking anything dirty.
            if (!removed)
            {
                MessageBox.Show(
                    "Could not delete the profile (not found in SteelProfiles).",
                    "Delete profile",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return;
            }

            try
            {
                // Cleared again after the removal so the design selection cannot point at the
                // deleted number.
                if (SelectedDesignProfilnr == profilnr)
                    SelectedDesignProfilnr = 0;
            }
            catch
            {
            }

            try
            {
                // Both the filtered view and the default view of SteelProfiles are refreshed so
                // every list bound to the collection drops the item.
                _profilesView?.Refresh();
            }
            catch
            {
            }

            try
            {
                CollectionViewSource.GetDefaultView(SteelProfiles)?.Refresh();
            }
            catch
            {
            }

            try
            {
                if (ProfilesListBox != null)
                {
                    // Reselecting at Background priority lets the refreshed views regenerate their
                    // items first; the first item is chosen only if the list still has any.
                    ProfilesListBox.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            try
                            {
                                if (ProfilesListBox.Items != null && ProfilesListBox.Items.Count > 0)
                                    ProfilesListBox.SelectedIndex = 0;
                            }
                            catch
                            {
                            }
                        }),
                        DispatcherPriority.Background);
                }
            }
            catch
            {
            }

            try
            {
                // Dirty marking and recalculation come last, after the catalogue and views agree.
                MarkProjectDirty();
            }
            catch
            {
            }

            try
            {
                RequestAutoRecalc();
            }
            catch
            {
            }
        }

        // ------------------------------------------------------------------
        // Section editor
        // ------------------------------------------------------------------

        private void OpenSectionEditor_Click(object sender, RoutedEventArgs e)
        {
            SteelProfile selected = null;
            try
            {
                // The list selection wins; when the list has no section selected, the current
                // design section is edited instead.
                selected = ProfilesListBox?.SelectedItem as SteelProfile ?? SelectedProfileDesign;
            }
            catch
            {
                selected = null;
            }

            if (selected == null)
            {
                MessageBox.Show(
                    "Select a section first.",
                    "Section",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
                return;
            }

            // Keep the list state (expanded groups, scroll position, text and
            // family filters) so the catalogue looks the same after the edit.
            Dictionary<string, bool> expansionState = CaptureSectionGroupExpansionState();
            // Null when the list has no ScrollViewer, in which case the scroll position is not
            // restored later.
            double? scrollOffset = CaptureSectionListScrollOffset();

            // The text box content is preferred over ProfileFilterText; a null Text keeps the
            // stored value.
            string filterText = ProfileFilterText ?? string.Empty;
            try
            {
                if (ProfileFilterBox != null)
                    filterText = ProfileFilterBox.Text ?? filterText;
            }
            catch
            {
            }

            // Family check states are keyed by trimmed name, ignoring case; a later item with the
            // same name overwrites the earlier one.
            Dictionary<string, bool> familyState =
                new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (SectionFamilyFilters != null)
                {
                    for (int i = 0; i < SectionFamilyFilters.Count; i++)
                    {
                        SectionFamilyFilterItem item = SectionFamilyFilters[i];
                        if (item != null && !string.IsNullOrWhiteSpace(item.Name))
                            familyState[item.Name.Trim()] = item.IsChecked;
                    }
                }
            }
            catch
            {
            }

            // Without an active span, the material, yield strength and classification are taken
            // for span 1.
            int spanNo = ActiveSpanNo ?? 1;
            string currentMat = GetEffectiveMaterialNameForSpan(spanNo);
            double currentFy = GetEffectiveFykForSpan(spanNo, selected, DesignFy_MPa);

            SectionEditorWindow dlg =
                new SectionEditorWindow(
                    selected,
                    null,
                    currentMat,
                    currentFy,
                    GetSectionClassificationForSpan(spanNo))
                {
                    Owner = this
                };

            // Cancel or close returns before anything is changed.
            if (dlg.ShowDialog() != true)
                return;

            SteelProfile result = dlg.ResultProfile;

            // A classification is applied only when the editor returns no section; when a section
            // comes back, ResultClassification is not used by this method.
            if (dlg.ResultClassification != null && result == null)
                ApplySectionClassificationFromEditor(spanNo, dlg.ResultClassification);

            if (result == null)
                return;

            // Without the catalogue list there is nowhere to insert or update, so the edited
            // section is dropped with a warning.
            if (_allProfiles == null)
            {
                MessageBox.Show(
                    "The section catalogue is not initialized.",
                    "Section",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return;
            }

            // A result left at the enum's default material type takes the source section's type.
            if (result.MaterialType == default(SectionMaterialType))
                result.MaterialType = selected.MaterialType;

            // Canonicalized before naming so the uniqueness check and the family filters see
            // Welded rather than Oppsveist.
            result.Series = CanonicalizeEditorFamily(result.Series);

            // User sections are updated in place unless a copy was asked for; sections that do not
            // count as user sections always become new entries.
            bool isUserSection = IsProjectUserSectionForEditor(selected);
            bool copyRequested = dlg.CopyRequested;

            if (isUserSection && !copyRequested)
            {
                // Update the existing user section in place.
                result.Profilnr = selected.Profilnr;

                // An empty requested name keeps the old name.
                string requestedName = (result.Profile ?? string.Empty).Trim();
                if (requestedName.Length == 0)
                    requestedName = selected.Profile;

                // Passing the section's own Profilnr as the one to ignore means keeping the same
                // name does not clash with the entry being replaced.
                result.Profile = MakeUniqueEditorSectionName(requestedName, result.Series, selected.Profilnr);
                result.IsManualProfileName = true;

                // The old entry is removed and the new object inserted at its sorted position,
                // since the new name may sort elsewhere.
                int index = FindSectionIndexForEditorUpdate(selected);
                if (index >= 0)
                    _allProfiles.RemoveAt(index);

                InsertSectionInNaturalOrder(result);
                // Redirects the design selection and span overrides from the old object to the new
                // one; span rows keyed by Profilnr stay valid because the number was kept.
                ReplaceProfileReferencesAfterEditorUpdate(selected, result);
            }
            else
            {
                // Library sections and explicit copies become new user sections.
                result.Profilnr = AllocateCustomProfileProfilnr_AnySeries();

                // Example: copying IPE 200 with the name unchanged gives IPE 200-COPY, while a
                // first user version with the name unchanged gives IPE 200-2.
                string requestedName = copyRequested
                    ? BuildCopiedSectionName(selected.Profile, result.Profile)
                    : BuildFirstUserSectionName(selected, result);

                // No Profilnr is ignored, so the new name must differ from every section of the
                // same family, the source included.
                result.Profile = MakeUniqueEditorSectionName(requestedName, result.Series, null);
                result.IsManualProfileName = true;

                InsertSectionInNaturalOrder(result);
            }

            // Family filters are rebuilt because the new or renamed section may belong to a family
            // not listed before.
            RebuildSectionFamilyFilters();

            // Deferring the view refresh batches the check-state and filter-text changes into one
            // refresh when the deferral is disposed.
            IDisposable deferral = _profilesView?.DeferRefresh();
            try
            {
                if (SectionFamilyFilters != null)
                {
                    for (int i = 0; i < SectionFamilyFilters.Count; i++)
                    {
                        SectionFamilyFilterItem item = SectionFamilyFilters[i];
                        if (item == null || string.IsNullOrWhiteSpace(item.Name))
                            continue;

                        // Families that existed before keep their previous check state; a new
                        // family starts checked so the edited section is not hidden by its family
                        // filter.
                        if (familyState.TryGetValue(item.Name.Trim(), out bool wasChecked))
                            item.IsChecked = wasChecked;
                        else
                            item.IsChecked = true;
                    }
                }

                ProfileFilterText = filterText;

                try
                {
                    // The text is only written when it differs, so the box sees no change when the
                    // filter is already current.
                    if (ProfileFilterBox != null &&
                        !string.Equals(ProfileFilterBox.Text ?? string.Empty, filterText, StringComparison.Ordinal))
                    {
                        ProfileFilterBox.Text = filterText;
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // Disposed in finally so the view leaves deferred mode even if restoring the
                // filters throws.
                deferral?.Dispose();
            }

            try
            {
                // Refreshed explicitly after the deferral ends so the view reflects the inserted
                // section under the restored filters.
                _profilesView?.Refresh();
            }
            catch
            {
            }

            try
            {
                RefreshDesignSeriesOptions();
                RefreshDesignProfilesView();
            }
            catch
            {
            }

            // Expansion and scroll are restored after the refreshes, through dispatcher passes
            // that run once the list has rebuilt its groups.
            RestoreSectionGroupExpansionState(expansionState, scrollOffset);

            try
            {
                // Series is set first so the design selectors hold the new family when the number
                // and profile are set.
                SelectedDesignSeries = result.Series;
                SelectedDesignProfilnr = result.Profilnr;
                SelectedProfileDesign = result;
            }
            catch
            {
            }

            try
            {
                if (ProfilesListBox != null)
                {
                    ProfilesListBox.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            try
                            {
                                // The list item is selected only if the filtered view contains the
                                // section; a section hidden by the text filter is left unselected.
                                if (_profilesView == null || _profilesView.Contains(result))
                                    ProfilesListBox.SelectedItem = result;
                            }
                            catch
                            {
                            }
                        }),
                        DispatcherPriority.Background);
                }
            }
            catch
            {
            }

            try
            {
                // Applied to the geometry before the dirty mark and recalculation so the
                // recalculation uses the edited section.
                ApplySelectedProfileToGeometry(result);
            }
            catch
            {
            }

            try
            {
                MarkProjectDirty();
            }
            catch
            {
            }

            try
            {
                RequestAutoRecalc();
            }
            catch
            {
            }
        }

        private void InsertSectionInNaturalOrder(SteelProfile section)
        {
            if (_allProfiles == null || section == null)
                return;

            // Defaults to appending, which happens when the new section sorts after or equal to
            // every entry.
            int insertAt = _allProfiles.Count;

            for (int i = 0; i < _allProfiles.Count; i++)
            {
                SteelProfile existing = _allProfiles[i];
                // The section goes before the first entry that sorts after it, or before the first
                // null. With A, C, E and a new D it lands at index 2; with A, D, E and a new D it
                // also lands at index 2, after the existing D.
                if (existing == null || SteelProfileNaturalComparer.Instance.Compare(section, existing) < 0)
                {
                    insertAt = i;
                    break;
                }
            }

            _allProfiles.Insert(insertAt, section);
        }

        // ------------------------------------------------------------------
        // Section list view state
        // ------------------------------------------------------------------

        private Dictionary<string, bool> CaptureSectionGroupExpansionState()
        {
            // Keys ignore case, matching the lookup used when restoring.
            Dictionary<string, bool> state =
                new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (ProfilesListBox == null)
                    return state;

                // Forces layout so group containers and their expanders exist in the visual tree
                // before they are walked.
                ProfilesListBox.UpdateLayout();

                foreach (Expander expander in EnumerateVisualDescendants<Expander>(ProfilesListBox))
                {
                    string key = GetSectionGroupExpansionKey(expander);
                    // Expanders with no group name are skipped; when two expanders give the same
                    // key, the one met later in the walk wins.
                    if (key.Length > 0)
                        state[key] = expander.IsExpanded;
                }
            }
            catch
            {
            }

            return state;
        }

        private double? CaptureSectionListScrollOffset()
        {
            try
            {
                // Takes the first ScrollViewer in depth-first order under the list, which is met
                // before any viewer nested inside it.
                ScrollViewer viewer = FindVisualDescendantForSectionGroups<ScrollViewer>(ProfilesListBox);
                if (viewer != null)
                    return viewer.VerticalOffset;
            }
            catch
            {
            }

            return null;
        }

        private void RestoreSectionGroupExpansionState(IDictionary<string, bool> state, double? scrollOffset)
        {
            // Null state means there is nothing to restore, and the scroll offset is then also
            // left alone.
            if (ProfilesListBox == null || state == null)
                return;

            Action restore = () =>
            {
                try
                {
                    // Layout is forced inside each pass so expanders created since the previous
                    // pass are found.
                    ProfilesListBox.UpdateLayout();

                    foreach (Expander expander in EnumerateVisualDescendants<Expander>(ProfilesListBox))
                    {
                        string key = GetSectionGroupExpansionKey(expander);
                        // Groups absent from the saved state keep their current expansion.
                        if (key.Length > 0 && state.TryGetValue(key, out bool isExpanded))
                            expander.IsExpanded = isExpanded;
                    }

                    if (scrollOffset.HasValue)
                    {
                        ScrollViewer viewer = FindVisualDescendantForSectionGroups<ScrollViewer>(ProfilesListBox);
                        // The saved offset is clamped to the current scrollable height because the
                        // list may now be shorter; an offset of 900 with a height of 600 scrolls
                        // to 600.
                        if (viewer != null)
                            viewer.ScrollToVerticalOffset(Math.Min(scrollOffset.Value, viewer.ScrollableHeight));
                    }
                }
                catch
                {
                }
            };

            // Run once after layout and once more when idle, because group
            // containers may still be generated after the first pass.
            ProfilesListBox.Dispatcher.BeginInvoke(restore, DispatcherPriority.Loaded);
            ProfilesListBox.Dispatcher.BeginInvoke(restore, DispatcherPriority.ContextIdle);
        }

        private string GetSectionGroupExpansionKey(Expander expander)
        {
            if (expander == null)
                return string.Empty;

            // Collects group names from the expander up to the root, innermost first.
            List<string> names = new List<string>();
            object lastGroup = null;

            for (DependencyObject current = expander; current != null; current = VisualTreeHelper.GetParent(current))
            {
                // Only GroupItem ancestors contribute a name; other elements in between are passed
                // over.
                if (!(current is GroupItem groupItem))
                    continue;

                // The group is read from Content first and DataContext second.
                CollectionViewGroup group =
                    groupItem.Content as CollectionViewGroup ??
                    groupItem.DataContext as CollectionViewGroup;

                // Consecutive GroupItems that share the same group object add its name once.
                if (group != null && !ReferenceEquals(group, lastGroup))
                {
                    string groupName = (Convert.ToString(group.Name, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                    if (groupName.Length > 0)
                        names.Add(groupName);

                    lastGroup = group;
                }
            }

            // When no GroupItem ancestor gives a name, the expander's own data-context group is
            // used if its name is not blank.
            if (names.Count == 0 && expander.DataContext is CollectionViewGroup ownGroup)
            {
                string ownName = Convert.ToString(ownGroup.Name, CultureInfo.InvariantCulture) ?? string.Empty;
                if (ownName.Trim().Length > 0)
                    names.Add(ownName.Trim());
            }

            // Reversed to outermost first, so a group IPE nested inside Steel gives Steel > IPE;
            // if nothing was found the key is empty, which callers skip.
            names.Reverse();
            return string.Join(" > ", names);
        }

        private static IEnumerable<T> EnumerateVisualDescendants<T>(DependencyObject root) where T : DependencyObject
        {
            // A null root gives an empty sequence rather than an exception.
            if (root == null)
                yield break;

            // Depth-first pre-order walk in which each child is yielded before its own descendants
            // and the root is never yielded; the walk is lazy, so FirstOrDefault stops at the
            // first match.
            int count = VisualTreeHelper.GetChildrenCount(root);

            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);

                if (child is T match)
                    yield return match;

                foreach (T descendant in EnumerateVisualDescendants<T>(child))
                    yield return descendant;
            }
        }

        private static T FindVisualDescendantForSectionGroups<T>(DependencyObject root) where T : DependencyObject
        {
            // Returns null when no descendant of type T exists.
            return EnumerateVisualDescendants<T>(root).FirstOrDefault();
        }

        // ------------------------------------------------------------------
        // Section editor helpers
        // ------------------------------------------------------------------

        private bool IsProjectUserSectionForEditor(SteelProfile profile)
        {
            if (profile == null)
                return false;

            string series = (profile.Series ?? string.Empty).Trim();

            // A section counts as a user section if it has a negative number, active property
            // overrides, an Opp_Type, or one of the custom series names; a catalogue section with
            // overrides is therefore updated in place, while one without overrides becomes a new
            // section.
            return profile.Profilnr < 0 ||
                   profile.HasActivePropertyOverrides ||
                   !string.IsNullOrWhiteSpace(profile.Opp_Type) ||
                   string.Equals(series, "HATT", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(series, "HSQ", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(series, "Oppsveist", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(series, "Welded", StringComparison.OrdinalIgnoreCase);
        }

        private int FindSectionIndexForEditorUpdate(SteelProfile selected)
        {
            if (_allProfiles == null || selected == null)
                return -1;

            // Returns the first index matching either by reference or by number, whichever comes
            // first in list order.
            for (int i = 0; i < _allProfiles.Count; i++)
            {
                SteelProfile existing = _allProfiles[i];
                if (existing == null)
                    continue;

                if (ReferenceEquals(existing, selected))
                    return i;

                // Profilnr 0 never matches by number, in line with 0 standing for no design
                // selection elsewhere in this file.
                if (selected.Profilnr != 0 && existing.Profilnr == selected.Profilnr)
                    return i;
            }

            return -1;
        }

        private void ReplaceProfileReferencesAfterEditorUpdate(SteelProfile oldProfile, SteelProfile newProfile)
        {
            if (oldProfile == null || newProfile == null)
                return;

            try
            {
                // Matches by reference or by equal Profilnr, so a different object carrying the
                // same number is also replaced.
                if (ReferenceEquals(SelectedProfileDesign, oldProfile) ||
                    (SelectedProfileDesign != null && SelectedProfileDesign.Profilnr == oldProfile.Profilnr))
                {
                    SelectedProfileDesign = newProfile;
                }
            }
            catch
            {
            }

            try
            {
                if (_spanProfileOverrides != null)
                {
                    // The keys are copied to a list first so entries can be reassigned inside the
                    // loop.
                    List<int> spanNos = _spanProfileOverrides.Keys.ToList();

                    for (int i = 0; i < spanNos.Count; i++)
                    {
                        int spanNo = spanNos[i];
                        SteelProfile current = _spanProfileOverrides[spanNo];
                        if (current == null)
                            continue;

                        // Null overrides are skipped and stay null.
                        if (ReferenceEquals(current, oldProfile) || current.Profilnr == oldProfile.Profilnr)
                            _spanProfileOverrides[spanNo] = newProfile;
                    }
                }
            }
            catch
            {
            }
        }

        private string BuildFirstUserSectionName(SteelProfile source, SteelProfile result)
        {
            string sourceName = source != null ? (source.Profile ?? string.Empty).Trim() : string.Empty;
            string resultName = result != null ? (result.Profile ?? string.Empty).Trim() : string.Empty;

            // A name that is empty, equal to the source, or the source plus -USER counts as
            // unchanged and gets -2 appended; with no source name either, USER-SECTION-2 is used.
            if (resultName.Length == 0 ||
                string.Equals(resultName, sourceName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(resultName, sourceName + "-USER", StringComparison.OrdinalIgnoreCase))
            {
                resultName = sourceName.Length > 0 ? sourceName + "-2" : "USER-SECTION-2";
            }

            return resultName;
        }

        private string BuildCopiedSectionName(string sourceName, string requestedName)
        {
            string source = (sourceName ?? string.Empty).Trim();
            string requested = (requestedName ?? string.Empty).Trim();

            // A non-empty requested name that differs from the source, ignoring case, is kept as
            // typed; otherwise -COPY is appended, or USER-SECTION-COPY is used when the source has
            // no name.
            if (requested.Length > 0 && !string.Equals(requested, source, StringComparison.OrdinalIgnoreCase))
                return requested;

            if (source.Length <= 0)
                return "USER-SECTION-COPY";

            return source + "-COPY";
        }

        private static string CanonicalizeEditorFamily(string family)
        {
            family = (family ?? string.Empty).Trim();

            // Oppsveist in any letter case maps to Welded; every other family is returned trimmed,
            // and null becomes empty.
            if (string.Equals(family, "Oppsveist", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(family, "OPPSVEIST", StringComparison.OrdinalIgnoreCase))
            {
                return "Welded";
            }

            return family;
        }

        private string MakeUniqueEditorSectionName(string requestedName, string series, int? ignoreProfilnr)
        {
            string baseName = (requestedName ?? string.Empty).Trim();
            // An empty request falls back to the same default first-user name used by
            // BuildFirstUserSectionName.
            if (baseName.Length == 0)
                baseName = "USER-SECTION-2";

            string family = CanonicalizeEditorFamily(series);
            string candidate = baseName;

            // Splits off a trailing dash and digits so numbering continues from them: IPE 200-2
            // gives stem IPE 200 and next 3.
            Match match = Regex.Match(baseName, "^(.*?)-(\\d+)$");
            string stem = match.Success ? match.Groups[1].Value : baseName;

            int next = 2;
            // Without a numeric suffix the stem is the whole name and numbering starts at 2; a
            // suffix too large for int fails TryParse, so X-99999999999 gives stem X and next 2.
            if (match.Success && int.TryParse(match.Groups[2].Value, out int existingNo))
                next = existingNo + 1;

            // The requested name itself is tried first and only replaced on a clash: an entry in
            // the same canonical family, other than the ignored Profilnr, whose trimmed name
            // matches ignoring case. Names in other families may repeat.
            while (_allProfiles != null &&
                   _allProfiles.Any(section =>
                       section != null &&
                       (!ignoreProfilnr.HasValue || section.Profilnr != ignoreProfilnr.Value) &&
                       string.Equals(CanonicalizeEditorFamily(section.Series), family, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals((section.Profile ?? string.Empty).Trim(), candidate, StringComparison.OrdinalIgnoreCase)))
            {
                // Each clash moves on to the next number, so with IPE 200-2 and IPE 200-3 taken, a
                // request for IPE 200-2 ends at IPE 200-4.
                candidate = stem + "-" + next.ToString(CultureInfo.InvariantCulture);
                next++;
            }

            return candidate;
        }

        private bool IsProfilnrUsedInProject(int profilnr, out string details)
        {
            details = null;

            // Number 0 is reported as unused without looking at the spans.
            if (profilnr == 0)
                return false;

            try
            {
                if (SpanProfiles != null)
                {
                    // Only span rows are checked; rows with no number are skipped, and the first
                    // matching row supplies the details.
                    for (int i = 0; i < SpanProfiles.Count; i++)
                    {
                        SpanProfileRow row = SpanProfiles[i];
                        if (row == null || !row.Profilnr.HasValue)
                            continue;

                        if (row.Profilnr.Value == profilnr)
                        {
                            details =
                                "This profile is assigned to a span and cannot be deleted.\n\nSpanNo: " +
                                row.SpanNo.ToString(CultureInfo.InvariantCulture) +
                                "\nRow index: " + i.ToString(CultureInfo.InvariantCulture) +
                                "\nProfilnr: " + profilnr.ToString(CultureInfo.InvariantCulture);
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached when no row matches or the scan throws.
            return false;
        }

        private static void CopySteelProfileInPlace(SteelProfile target, SteelProfile source, bool keepProfilnr)
        {
            if (target == null || source == null)
                return;

            try
            {
                // Copies every public instance property that can be read and written and takes no
                // index; the copy is shallow, so reference-typed values end up shared by both
                // objects.
                foreach (PropertyInfo property in typeof(SteelProfile).GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (property == null ||
                        !property.CanRead ||
                        !property.CanWrite ||
                        property.GetIndexParameters().Length != 0)
                    {
                        continue;
                    }

                    // With keepProfilnr the target keeps its own number; the name test ignores
                    // case.
                    if (keepProfilnr && string.Equals(property.Name, "Profilnr", StringComparison.OrdinalIgnoreCase))
                        continue;

                    object value;
                    try
                    {
                        // A property whose getter throws is skipped, and a setter that throws
                        // leaves that property of the target unchanged.
                        value = property.GetValue(source, null);
                    }
                    catch
                    {
                        continue;
                    }

                    try
                    {
                        property.SetValue(target, value, null);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // A HATT series in any letter case is stored as upper-case HATT.
                    if (!string.IsNullOrWhiteSpace(target.Series) &&
                        string.Equals(target.Series, "HATT", StringComparison.OrdinalIgnoreCase))
                    {
                        target.Series = "HATT";
                    }
                }
                catch
                {
                }

                if (!keepProfilnr)
                {
                    try
                    {
                        // When the number is not kept, the source number is assigned explicitly
                        // after the loop.
                        target.Profilnr = source.Profilnr;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        // ------------------------------------------------------------------
        // Report cover
        // ------------------------------------------------------------------

        private void EditReportCover_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ReportCoverVm is written back through CopyFrom only when the dialog returns
                // true.
                ReportCoverDialog dlg = new ReportCoverDialog(ReportCoverVm.Clone())
                {
                    Owner = this
                };

                if (dlg.ShowDialog() == true)
                    ReportCoverVm.CopyFrom(dlg.Model);
            }
            catch (Exception ex)
            {
                // Any exception from building, showing or copying is reported in an error box
                // instead of propagating.
                MessageBox.Show(
                    "Failed to edit cover: " + ex.Message,
                    "Cover",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }

        // ------------------------------------------------------------------
        // Envelope / analysis view
        // ------------------------------------------------------------------

        private void ShowEnvelopeCheck_Changed_LegacyUnused(object sender, RoutedEventArgs e)
        {
            // Returns while selectors are being synced, including the sync this handler runs
            // below, so a change raised by its own updates does not re-enter it.
            if (_isSyncingCaseCombSelectors)
                return;

            _showEnvelope = ShowEnvelopeCheck != null && ShowEnvelopeCheck.IsChecked == true;

            try
            {
                _isSyncingCaseCombSelectors = true;

                // Turning the envelope on forces the All case, clears the combination and
                // loads-tab case selections, and shows all loads.
                if (_showEnvelope)
                {
                    _activeCaseKey = "All";

                    if (CaseRadio != null)
                        CaseRadio.IsChecked = true;

                    if (AnalysisCaseCombo != null)
                    {
                        AnalysisCaseCombo.IsEnabled = true;
                        AnalysisCaseCombo.SelectedValue = "All";
                    }

                    if (AnalysisCombCombo != null)
                    {
                        AnalysisCombCombo.SelectedIndex = -1;
                        AnalysisCombCombo.IsEnabled = true;
                    }

                    if (ActiveCaseCombo_LoadsTab != null)
                        ActiveCaseCombo_LoadsTab.SelectedIndex = -1;

                    if (ShowAllLoadsCheckBox != null)
                        ShowAllLoadsCheckBox.IsChecked = true;
                }
                else if (_activeMode == AnalysisMode.Combination && AnalysisCombCombo != null)
                {
                    // Turning the envelope off in combination mode puts the held combination back
                    // into the combination selector.
                    AnalysisCombCombo.SelectedItem = _activeCombination;
                }
            }
            finally
            {
                // Cleared in finally so the guard cannot stay set after an exception.
                _isSyncingCaseCombSelectors = false;
            }

            try
            {
                ApplyLoadsFilterNowOrDefer();
            }
            catch
            {
            }

            try
            {
                UpdateActiveAnalysisViewInfoText();
            }
            catch
            {
            }

            if (_showEnvelope)
            {
                try
                {
                    // Envelopes are computed before the envelope redraw; if that redraw throws,
                    // the normal plot is drawn instead.
                    EnsureEnvelopesComputed();
                }
                catch
                {
                }

                try
                {
                    RedrawEnvelopeOrNormal();
                }
                catch
                {
                    Redraw(false);
                }
            }
            else
            {
                Redraw(false);

                // Turning the envelope off requests a recalculation only when automatic update is
                // checked.
                if (AutoUpdateCheckBox != null && AutoUpdateCheckBox.IsChecked == true)
                    RequestAutoRecalc();
            }
        }

        private void SetActiveMode(AnalysisMode mode, string reason = null)
        {
            // Only the stored mode changes, and only when it differs.
            if (_activeMode == mode)
                return;

            _activeMode = mode;
        }

        // ------------------------------------------------------------------
        // Help / licence
        // ------------------------------------------------------------------

        private void About_Click(object sender, RoutedEventArgs e)
        {
            // Both the about and licence windows open modal and owned by this window.
            new AboutWindow { Owner = this }.ShowDialog();
        }

        private void Help_License_Click(object sender, RoutedEventArgs e)
        {
            new LicenseWindow { Owner = this }.ShowDialog();
        }

        private static string SafeLicenseText(string value, string fallback)
        {
            // Null, empty or whitespace-only values give the fallback.
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            return fallback;
        }

        private static string SafeLicenseDate(DateTime utc)
        {
            // An unset date, equal to DateTime.MinValue, is shown as (unknown).
            if (utc == DateTime.MinValue || utc == default(DateTime))
                return "(unknown)";

            try
            {
                // Converted to local time before formatting; any exception gives (invalid).
                return utc.ToLocalTime().ToString("yyyy-MM-dd");
            }
            catch
            {
                return "(invalid)";
            }
        }

        private static string SafeLicenseDateTime(DateTime utc)
        {
            if (utc == DateTime.MinValue || utc == default(DateTime))
                return "(unknown)";

            try
            {
                // Same rules as SafeLicenseDate, with hours and minutes added to the output.
                return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            catch
            {
                return "(invalid)";
            }
        }

        private static string SafeDaysRemaining(int daysRemaining)
        {
            // int.MaxValue is treated as no expiry and shown as Perpetual.
            if (daysRemaining == int.MaxValue)
                return "Perpetual";

            // Negative counts show as 0, so -3 becomes "0", while 45 becomes "45".
            if (daysRemaining < 0)
                return "0";

            return daysRemaining.ToString();
        }

        // ------------------------------------------------------------------
        // Export
        // ------------------------------------------------------------------

        private void FileExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Commit pending grid edits so the export sees the latest values.
                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
            }

            // The window gets a factory rather than a built model, so BuildExportModel runs
            // whenever the window invokes it, after the grid commits above.
            new ExportWindow(new Func<ExportModel>(() => BuildExportModel()))
            {
                Owner = this
            }.ShowDialog();
        }
    }
}
