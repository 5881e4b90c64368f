using System.Windows;
using FemBeam;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Views;

namespace ZennoDor.SectionLibrary
{
    /// <summary>
    /// Edits the selected section: the dimensions of a custom welded or HATT section, or value overrides of a
    /// catalogue section, and its M+/M− classification overrides. Save hands back the changed section (null
    /// when only the classification changed), Save as copy always hands it back as a new section.
    /// </summary>
    public partial class SectionEditorWindow : Window
    {
        private readonly SectionEditorModel _model;

        /// <param name="definition">The library definition of the section, when the caller has it; the
        /// classification reads the section's dimensions from it (else from the section library).</param>
        public SectionEditorWindow(
            SteelProfile profile,
            SectionDefinition definition,
            string materialName,
            double fy_MPa,
            SectionClassificationAssignment assignment)
        {
            InitializeComponent();
            _model = new SectionEditorModel(
                profile,
                materialName,
                fy_MPa,
                assignment,
                p => SectionClassificationGeometryResolver.Resolve(p, definition));
            Editor.Show(_model, false);
            Title = "Section editor – " + (profile != null ? profile.Profile : string.Empty);
            SaveHint.Text = _model.IsCustom
                ? "Save updates this user section; Save as copy adds a new one."
                : "A catalogue section with overridden values is saved as a new user section.";
        }

        public SteelProfile ResultProfile { get; private set; }

        public SectionClassificationAssignment ResultClassification { get; private set; }

        public bool CopyRequested { get; private set; }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Finish(false);
        }

        private void SaveCopy_Click(object sender, RoutedEventArgs e)
        {
            Finish(true);
        }

        private void Finish(bool copy)
        {
            if (!Editor.Recalculate())
            {
                MessageBox.Show(this, _model.Error, "Section editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            CopyRequested = copy;
            ResultProfile = _model.BuildResult(copy);
            ResultClassification = _model.Classification.Assignment.Clone();
            DialogResult = true;
        }
    }
}
