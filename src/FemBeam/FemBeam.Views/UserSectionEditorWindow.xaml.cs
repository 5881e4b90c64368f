/*
 * Hosts the section editor panel for one custom section, and builds the report row for such a
 * section. The window makes its own SectionEditorModel and lets the panel show and edit it with
 * kind changes allowed. On OK it recalculates through the panel before it reads the resulting
 * section and classification from the model. The static report builder works on a separate model,
 * given a classification geometry resolver, and reads its fields, values and classes without
 * opening a window.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Reporting;

namespace FemBeam.Views
{
    /// <summary>
    /// Creates or edits a custom HATT or welded (I, BOX, HK, plate) section: its dimensions give its
    /// values and classification; OK hands back the section (null when unchanged) and the classification.
    /// </summary>
    public partial class UserSectionEditorWindow : Window
    {
        private readonly SectionEditorModel _model;

        /// <param name="profile">The custom section to edit; null starts a new one.</param>
        public UserSectionEditorWindow(
            SteelProfile profile,
            string materialName,
            double fy_MPa,
            SectionClassificationAssignment assignment)
        {
            InitializeComponent();
            // The last argument is null here, while the report builder passes a classification
            // geometry resolver.
            _model = new SectionEditorModel(profile, materialName, fy_MPa, assignment, null);
            Editor.Show(_model, true);
            Title = profile == null ? "New custom section" : "Custom section – " + profile.Profile;
        }

        public SteelProfile ResultProfile { get; private set; }

        public SectionClassificationAssignment ResultClassification { get; private set; }

        /// <summary>
        /// The report's picture of a custom section: its outline, its dimensions, its computed values and its
        /// M+/M− classes at the design yield strength.
        /// </summary>
        public static SectionPreviewReportRow BuildSectionPreviewReportRow(SteelProfile profile, double dpi, double fy_MPa)
        {
            if (profile == null)
                return null;

            // No material name or existing assignment is passed; the classes shown come from the
            // calculation at fy_MPa.
            SectionEditorModel model = new SectionEditorModel(profile, null, fy_MPa, null, p => SectionClassificationGeometryResolver.Resolve(p));

            // Only fields holding a value are listed, as "label [unit]" with at most three
            // decimals: 12.5 prints as "12.5" and 10.0 as "10".
            List<SectionKeyValueRow> inputs = model.Fields
                .Where(f => f.Value.HasValue)
                .Select(f => new SectionKeyValueRow
                {
                    Name = f.Label + " [" + f.Unit + "]",
                    Value = f.Value.Value.ToString("0.###", CultureInfo.InvariantCulture)
                })
                .ToList();

            List<SectionKeyValueRow> values = model.ValueRows
                .Select(r => new SectionKeyValueRow { Name = r.Key, Value = r.Value })
                .ToList();

            SectionClassificationAssignment classes = model.Classification.Assignment;
            // The class row is added when at least one moment sign has a calculated class; each
            // class is printed as its enum's integer value, joined as "M+ / M−".
            if (classes.CalculatedMPlus != SectionClassValue.Unknown || classes.CalculatedMMinus != SectionClassValue.Unknown)
            {
                values.Add(new SectionKeyValueRow
                {
                    Name = "Class M+ / M− (fy = " + fy_MPa.ToString("0.#", CultureInfo.InvariantCulture) + " MPa)",
                    Value = ((int)classes.CalculatedMPlus).ToString(CultureInfo.InvariantCulture) + " / " +
                            ((int)classes.CalculatedMMinus).ToString(CultureInfo.InvariantCulture)
                });
            }

            // A profile number of 0 is stored as null, and names are trimmed with missing ones
            // made empty. No picture is made while the model reports an error, and ToBitmap also
            // gives null when no outline is found.
            return new SectionPreviewReportRow
            {
                Profile = (profile.Profile ?? string.Empty).Trim(),
                Profilnr = profile.Profilnr != 0 ? profile.Profilnr : (int?)null,
                Series = (profile.Series ?? string.Empty).Trim(),
                ShapeType = SectionEditorModel.KindText(model.Kind),
                PreviewImage = model.Error == null ? SectionPreviewRenderer.ToBitmap(SectionPreviewRenderer.BuildGeometry(model.Working), dpi) : null,
                GeometryInputs = inputs,
                SectionProperties = values
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Recalculate commits the grid and takes in the typed name first; on failure the
            // model's error is shown and the window stays open.
            if (!Editor.Recalculate())
            {
                MessageBox.Show(this, _model.Error, "Custom section", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Set only after a successful recalculation, so the results never come from input that
            // failed.
            ResultProfile = _model.BuildResult(false);
            ResultClassification = _model.Classification.Assignment.Clone();
            DialogResult = true;
        }
    }
}
