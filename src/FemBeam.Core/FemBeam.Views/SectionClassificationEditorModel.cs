/*
 * Wraps a section classification assignment for editing. The constructor works on a clone of the
 * given assignment, or on a new one when it is null. It offers four fixed class choices labelled
 * "1" to "4" and builds two rows, one for positive and one for negative moment, which share that
 * same assignment object. ApplyCalculation writes a calculation into the shared assignment and
 * then refreshes each row.
 */
using System.Collections.ObjectModel;
using FemBeam.CoreModel;

namespace FemBeam.Views
{
    public sealed class SectionClassChoice
    {
        public SectionClassChoice(SectionClassValue value, string text)
        {
            Value = value;
            Text = text;
        }

        public SectionClassValue Value { get; private set; }

        public string Text { get; private set; }
    }

    /// <summary>
    /// Both rows are built on the same Assignment instance, so anything either row or
    /// ApplyCalculation changes there is seen through both rows.
    /// </summary>
    public sealed class SectionClassificationEditorModel
    {
        public SectionClassificationEditorModel(SectionClassificationAssignment assignment)
        {
            Assignment = assignment != null ? assignment.Clone() : new SectionClassificationAssignment();
            ClassOptions = new ObservableCollection<SectionClassChoice>(new[]
            {
                new SectionClassChoice(SectionClassValue.Class1, "1"),
                new SectionClassChoice(SectionClassValue.Class2, "2"),
                new SectionClassChoice(SectionClassValue.Class3, "3"),
                new SectionClassChoice(SectionClassValue.Class4, "4")
            });
            Rows = new ObservableCollection<SectionClassificationEditorRow>(new[]
            {
                new SectionClassificationEditorRow(Assignment, MomentSide.Positive),
                new SectionClassificationEditorRow(Assignment, MomentSide.Negative)
            });
        }

        public SectionClassificationAssignment Assignment { get; private set; }

        public ObservableCollection<SectionClassChoice> ClassOptions { get; private set; }

        public ObservableCollection<SectionClassificationEditorRow> Rows { get; private set; }

        public void ApplyCalculation(SectionClassificationCalculation calculation)
        {
            Assignment.ApplyCalculation(calculation);
            // The refresh comes after the assignment is updated so the rows show the newly applied
            // classification.
            RefreshRows();
        }

        public void RefreshRows()
        {
            for (int i = 0; i < Rows.Count; i++)
                Rows[i].Refresh();
        }
    }
}
