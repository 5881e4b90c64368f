/*
 * Commits pending grid edits before design work and manages named sets of load combinations kept
 * in the project's user libraries. The window's live _combinations collection is the working list.
 * Saving snapshots it under a trimmed name, loading clears and refills it from a stored set, and
 * detection compares order-independent signatures of the live list against each stored set. A
 * successful save, load or delete marks the project dirty. Loading also moves the owner's active
 * combination and requests a non-forced design update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using FemBeam.CoreModel;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// Each of the three commit steps sits in its own try block, so a failure in one still lets
        /// the later steps run. The outer catch swallows anything else, so the call never throws.
        /// </summary>
        private void TryCommitDesignRelevantEdits()
        {
            try
            {
                // 1) Drop focus first (forces editors/TextBoxes to commit on LostFocus)
                try
                {
                    FocusManager.SetFocusedElement(this, this);
                    Keyboard.ClearFocus();
                }
                catch
                {
                    // optional
                }

                // 2) Commit DataGrid cell + row edits
                try
                {
                    CommitGrid(PointLoadsGrid);
                    CommitGrid(DistLoadsGrid);
                    CommitGrid(SimpleUdlGrid);
                    CommitGrid(SupportsGrid);
                }
                catch
                {
                    // optional
                }

                // 3) Commit a pending edit on the DataContext's editable view
                try
                {
                    // Only has an effect when the DataContext is a collection whose default view
                    // supports editing and has an item edit open.
                    if (CollectionViewSource.GetDefaultView(this.DataContext) is IEditableCollectionView v)
                    {
                        if (v.IsEditingItem)
                            v.CommitEdit();
                    }
                }
                catch
                {
                    // optional
                }
            }
            catch
            {
                // optional
            }
        }

        private static void CommitGrid(DataGrid? grid)
        {
            if (grid == null)
                return;

            try
            {
                // The cell is committed before the row. Any item edit still open on the underlying
                // editable view is then closed as well. A null grid is ignored.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);

                var v = CollectionViewSource.GetDefaultView(grid.ItemsSource) as IEditableCollectionView;
                if (v != null && v.IsEditingItem)
                    v.CommitEdit();
            }
            catch
            {
                // optional
            }
        }

        #region STORED COMBINATION SETS / SAVED RESULTS UI

        /// <summary>
        /// Devuelve un snapshot de las combinaciones guardadas del proyecto.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<StoredCombinationSet> GetStoredCombinationSetsLibrary()
        {
            return ProjectUserLibraries.GetStoredCombinationSets();
        }

        /// <summary>
        /// Devuelve el nombre del set guardado cuyas combinaciones coinciden con las actuales,
        /// o null si ninguno coincide.
        /// </summary>
        public string? DetectCurrentCombinationSetName()
        {
            // Signatures are compared with ordinal, case-sensitive equality, and the first
            // matching stored set wins. Two stored sets with identical contents therefore resolve
            // to whichever the library lists first.
            var currentSignature = MakeCombinationSetSignature(CloneCurrentCombinationList());

            foreach (var set in ProjectUserLibraries.GetStoredCombinationSets())
            {
                if (set != null &&
                    string.Equals(MakeCombinationSetSignature(set.Combinations), currentSignature, StringComparison.Ordinal))
                    return set.Name;
            }

            return null;
        }

        /// <summary>
        /// Guarda la combinación ACTUAL de la ventana (_combinations) con el nombre indicado.
        /// </summary>
        public bool SaveCurrentCombinationSetAs(string name)
        {
            // A null or blank name, or an empty live list, returns false and nothing is stored.
            var trimmed = (name ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
                return false;

            var combos = CloneCurrentCombinationList();
            if (combos.Count == 0)
                return false;

            ProjectUserLibraries.SaveOrUpdateStoredCombinationSet(new StoredCombinationSet
            {
                Name = trimmed,
                Combinations = combos
            });

            TrySetCurrentCombinationSetSelectionHint(trimmed);

            MarkProjectDirty();
            return true;
        }

        /// <summary>
        /// Carga en la ventana actual las combinaciones guardadas en el set indicado.
        /// </summary>
        public bool LoadStoredCombinationSetByName(string name)
        {
            var set = ProjectUserLibraries.FindStoredCombinationSetByName(name);
            if (set == null)
                return false;

            // This is checked before Clear, so a missing window list leaves everything untouched.
            // A stored set with null Combinations empties the live list, and null entries are
            // skipped.
            if (_combinations == null)
                return false;

            _combinations.Clear();

            foreach (var c in set.Combinations ?? new List<LoadCombination>())
            {
                if (c == null)
                    continue;

                _combinations.Add(ProjectUserLibraries.CloneCombination(c));
            }

            // The active name and selection hint are set before the owner's active combination
            // moves to the first loaded entry. That step and the design update are both
            // best-effort: their failures are swallowed and the method still returns true.
            ProjectUserLibraries.SetActiveCombinationSetName(set.Name);
            TrySetCurrentCombinationSetSelectionHint(set.Name);
            try
            {
                var firstCombo = _combinations.FirstOrDefault();
                if (firstCombo != null)
                    TrySetOwnerActiveCombinationTo(firstCombo);
            }
            catch
            {
                // opcional
            }
                        try
            {
                PerformDesignUpdate(forceUpdate: false);

            }
            catch
            {
                // opcional
            }
            MarkProjectDirty();
            return true;
        }

        /// <summary>
        /// Elimina una combinación guardada del proyecto actual.
        /// </summary>
        public bool DeleteStoredCombinationSetByName(string name)
        {
            var set = ProjectUserLibraries.FindStoredCombinationSetByName(name);
            if (set == null)
                return false;

            ProjectUserLibraries.DeleteStoredCombinationSet(set.Name);

            // The active set name is cleared only when the live list's detected name equals the
            // deleted one, compared ignoring case.
            if (string.Equals(DetectCurrentCombinationSetName(), set.Name, StringComparison.OrdinalIgnoreCase))
            {
                ProjectUserLibraries.SetActiveCombinationSetName(null);
            }

            MarkProjectDirty();
            return true;
        }

        /// <summary>
        /// Abre el gestor de combinaciones guardadas como diálogo modal.
        /// </summary>
        public void ShowStoredCombinationSetsManager()
        {
            var dlg = new StoredCombinationSetsWindow(this)
            {
                Owner = this
            };

            dlg.ShowDialog();
        }

        /// <summary>
        /// Clona _combinations en una lista snapshot para guardarla.
        /// </summary>
        private System.Collections.Generic.List<LoadCombination> CloneCurrentCombinationList()
        {
            // A null live list yields an empty snapshot. Null entries are dropped, and each
            // remaining combination passes through CloneCombination.
            return (_combinations ?? new ObservableCollection<LoadCombination>())
                .Where(x => x != null)
                .Select(ProjectUserLibraries.CloneCombination)
                .ToList();
        }

        /// <summary>
        /// Firma del conjunto, independiente del orden de guardado.
        /// </summary>
        private static string MakeCombinationSetSignature(System.Collections.Generic.IEnumerable<LoadCombination> combinations)
        {
            // Null entries are dropped and the per-combination signatures are sorted ordinally
            // before being joined with newlines. Lists [A, B] and [B, A] therefore produce the
            // same signature.
            var items = (combinations ?? Enumerable.Empty<LoadCombination>())
                .Where(x => x != null)
                .Select(MakeCombinationSignature)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();

            return string.Join("\n", items);
        }
        #endregion
    }
}
