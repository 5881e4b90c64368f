/*
 * Loads one SectionEditorModel into the shared editor controls and sends edits back to it. Show
 * fills the controls and draws them. Recalculate and a change of kind commit the grid, push the
 * name or new kind into the model, let it recompute, then redraw through Refresh. Refresh rebuilds
 * the field and value grids, the error and classification texts and the outline preview.
 * Recalculate uses the model that Show stored without checking it, so Show has to run first.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FemBeam.Views
{
    /// <summary>
    /// The body of both section editors: name, section type (custom sections), the dimensions or value
    /// overrides, the outline, the computed values and the M+/M− classification with its overrides.
    /// </summary>
    public partial class SectionEditorPanel : UserControl
    {
        private SectionEditorModel _model;
        /// <summary>
        /// Set while Show fills the controls, so the SelectionChanged that the kind combo raises
        /// when its items and selected value are set does not change the model.
        /// </summary>
        private bool _loading;

        public SectionEditorPanel()
        {
            InitializeComponent();
        }

        public void Show(SectionEditorModel model, bool canChangeKind)
        {
            _loading = true;
            _model = model;
            NameBox.Text = model.Name;

            Visibility kindVisibility = canChangeKind && model.IsCustom ? Visibility.Visible : Visibility.Collapsed;
            KindLabel.Visibility = kindVisibility;
            KindCombo.Visibility = kindVisibility;
            KindCombo.ItemsSource = SectionEditorModel.CustomKinds
                .Select(k => new KeyValuePair<SectionEditorKind, string>(k, SectionEditorModel.KindText(k)))
                .ToList();
            KindCombo.SelectedValue = model.Kind;

            OverrideColumn.ItemsSource = model.Classification.ClassOptions;
            ClassificationGrid.ItemsSource = model.Classification.Rows;
            // With no material name and fy = 275.5 this reads "Material, fy = 275.5 MPa"; a value
            // of 355 shows as "355".
            MaterialText.Text = (string.IsNullOrWhiteSpace(model.MaterialName) ? "Material" : model.MaterialName) +
                                ", fy = " + model.Fy_MPa.ToString("0.#", CultureInfo.InvariantCulture) + " MPa";
            _loading = false;
            // Refresh runs only after _loading is cleared; for a new section the prompt below then
            // replaces whatever error text Refresh wrote.
            Refresh();

            // A new section has no dimensions yet: ask for them rather than report them missing.
            if (model.Source == null)
                ErrorText.Text = "Enter the dimensions and press Calculate.";
        }

        /// <summary>Takes the typed name and values into the model and recalculates; false when they make no section.</summary>
        public bool Recalculate()
        {
            // Ends a cell still being edited, so its typed value reaches the model before the
            // model recalculates.
            FieldsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _model.Name = NameBox.Text;
            bool ok = _model.Recalculate();
            Refresh();
            return ok;
        }

        private void Refresh()
        {
            FieldsHeader.Text = _model.IsCustom
                ? SectionEditorModel.KindText(_model.Kind) + " – dimensions"
                : "Section values – an input overrides the catalogue value";
            CatalogueColumn.Visibility = _model.IsCustom ? Visibility.Collapsed : Visibility.Visible;
            // Clearing first makes the grid rebuild its rows; assigning the same collection again
            // would not change the property.
            FieldsGrid.ItemsSource = null;
            FieldsGrid.ItemsSource = _model.Fields;
            ValuesGrid.ItemsSource = _model.ValueRows;
            ErrorText.Text = _model.Error ?? string.Empty;
            ClassificationNote.Text = _model.ClassificationText ?? string.Empty;

            // No outline is drawn while the model reports an error; ToImage turns null into no
            // picture, which clears the old preview.
            Geometry outline = _model.Error == null ? SectionPreviewRenderer.BuildGeometry(_model.Working) : null;
            PreviewImage.Source = SectionPreviewRenderer.ToImage(outline);
        }

        private void Calculate_Click(object sender, RoutedEventArgs e)
        {
            Recalculate();
        }

        private void KindCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the events raised while Show fills the combo, and any selection that is not
            // a section kind.
            if (_loading || _model == null || !(KindCombo.SelectedValue is SectionEditorKind))
                return;

            FieldsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _model.ChangeKind((SectionEditorKind)KindCombo.SelectedValue);
            // Recalculate commits again and refreshes, so the grids then show the fields of the
            // new kind.
            Recalculate();
        }
    }
}
