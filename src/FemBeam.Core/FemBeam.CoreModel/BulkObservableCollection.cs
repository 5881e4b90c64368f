using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace FemBeam.CoreModel
{
    /// <summary>
    /// ObservableCollection that replaces its whole content with one Reset notification (the section
    /// catalogue holds thousands of rows; one Add notification a row would rebuild its view each time).
    /// </summary>
    public class BulkObservableCollection<T> : ObservableCollection<T>
    {
        public BulkObservableCollection()
        {
        }

        public BulkObservableCollection(IEnumerable<T> items)
            : base(items)
        {
        }

        /// <summary>Replaces every item by <paramref name="items"/> and raises a single Reset.</summary>
        public void ReplaceAll(IEnumerable<T> items)
        {
            CheckReentrancy();

            Items.Clear();
            if (items != null)
            {
                foreach (T item in items)
                {
                    Items.Add(item);
                }
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
