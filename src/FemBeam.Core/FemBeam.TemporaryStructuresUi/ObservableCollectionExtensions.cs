/*
 * Replaces an observable collection's items with a sequence's items, in order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace FemBeam.TemporaryStructuresUi
{
    static class ObservableCollectionExtensions
    {
        public static void Reset<T>(this ObservableCollection<T> target, IEnumerable<T> values)
        {
            // A null target is ignored without error.
            if (target == null)
            {
                return;
            }
            target.Clear();
            // A null sequence leaves the target cleared and empty.
            if (values == null) {
                return;
            }
            foreach (var value in values)
            {
                target.Add(value);
            }
        }
    }
}
