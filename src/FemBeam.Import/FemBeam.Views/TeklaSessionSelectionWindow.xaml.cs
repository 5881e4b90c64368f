/*
 * Modal picker that lists the given Tekla connection targets and preselects the first one. On
 * Connect it stores the highlighted target in SelectedTarget and closes with a true dialog result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using FemBeam.Connectors.Tekla;

namespace FemBeam.Views
{
    public partial class TeklaSessionSelectionWindow : Window
    {
        public TeklaConnectionTarget SelectedTarget { get; private set; }

        public TeklaSessionSelectionWindow(IList<TeklaConnectionTarget> candidates)
        {
            if (candidates == null)
                throw new ArgumentNullException(nameof(candidates));

            InitializeComponent();
            SessionList.ItemsSource = candidates;

            if (candidates.Count > 0)
                SessionList.SelectedIndex = 0;
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            SelectedTarget = SessionList.SelectedItem as TeklaConnectionTarget;

            // The `as` cast yields null both when nothing is highlighted and when the item is of
            // another type, and in either case the dialog stays open after the notice.
            if (SelectedTarget == null)
            {
                MessageBox.Show(this, "Select a Tekla Structures version.", "Choose Tekla Structures",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}
