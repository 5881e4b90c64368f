/*
 * Commits a DataGrid edit as soon as a Selector inside it changes selection. Setting the attached
 * property to true hooks SelectionChanged and setting it to false unhooks it. The handler walks up
 * the visual tree to the nearest DataGrid and commits first the cell, then the row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace FemBeam.Behaviors
{
	/// <summary>
	/// Attached behavior that commits the enclosing DataGrid's cell edit (and row) the
	/// moment a Selector inside it changes its selection.
	/// </summary>
	public static class Edit
	{
		public static readonly DependencyProperty CommitOnSelectionChangedProperty =
			DependencyProperty.RegisterAttached("CommitOnSelectionChanged", typeof(bool), typeof(Edit), new PropertyMetadata(false, OnCommitOnSelectionChangedChanged));

		public static void SetCommitOnSelectionChanged(DependencyObject element, bool value) => element.SetValue(CommitOnSelectionChangedProperty, value);

		public static bool GetCommitOnSelectionChanged(DependencyObject element) => element.GetValue(CommitOnSelectionChangedProperty) is bool b && b;

		private static void OnCommitOnSelectionChangedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// On an element that is not a Selector, the value is stored but has no effect.
			if (d is not Selector selector) return;

			// Unsubscribing first means setting true twice never attaches the handler twice.
			// Removing a handler that is not attached does nothing.
			selector.SelectionChanged -= Selector_SelectionChanged;
			if (e.NewValue is bool b && b)
			{
				selector.SelectionChanged += Selector_SelectionChanged;
			}
		}

		private static void Selector_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var dataGrid = FindAncestor<DataGrid>(sender as DependencyObject);
			if (dataGrid == null) return;

			try
			{
				// The cell is committed before the row so that the row commit includes the edited
				// cell value.
				dataGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
				dataGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Starts with the element itself and follows visual parents only, returning null once the
		/// root is passed.
		/// </summary>
		private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
		{
			while (current != null)
			{
				if (current is T match) return match;
				current = VisualTreeHelper.GetParent(current);
			}
			return null;
		}
	}
}
