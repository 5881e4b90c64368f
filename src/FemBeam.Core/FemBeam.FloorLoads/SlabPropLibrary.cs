/*
 * Keeps one process-wide, observable list of slab property entries, and fills it with a fixed set
 * of defaults the first time it is needed. Reading Items, calling AddNew or calling EnsureDefaults
 * fills the list if it is empty, so callers get the defaults without a separate setup call. AddNew
 * appends an entry with a unique default name, and Delete removes entries but will not shrink the
 * list below one item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace FemBeam.FloorLoads
{
    /// <summary>
    /// In-memory library of slab properties.
    /// API:
    ///  - Items (ObservableCollection)
    ///  - EnsureDefaults()
    ///  - AddNew()
    ///  - CanDelete / Delete
    ///
    /// All dimensions here are in mm for Thickness_mm.
    /// </summary>
    public static class SlabPropLibrary
    {
        /// <summary>
        /// Every caller shares this one list for the life of the process. Items returns this same
        /// instance, so edits made through it, including clearing it, change the library itself.
        /// </summary>
        private static readonly ObservableCollection<SlabProp> _items = new ObservableCollection<SlabProp>();

        public static ObservableCollection<SlabProp> Items
        {
            get
            {
                // The list is seeded on each read, so if a caller clears the list through Items,
                // the defaults come back the next time it is read.
                EnsureDefaults();
                return _items;
            }
        }

        public static void EnsureDefaults()
        {
            // Any existing entry, even one added by the user, counts as already seeded, so
            // defaults are never merged into a list that is not empty.
            if (_items.Count > 0) return;
            // "No slab" / zero-load entry - kept here so it shows up in the dropdown
_items.Add(new SlabProp { Name = "No slab", SlabType = SlabPropType.Solid, Thickness_mm = 0,   UnitWeight_kNpm3 = 0, HollowcoreSelfWeight_kNpm2 = 0,   ColorHex = "#EDEDED" });
_items.Add(new SlabProp { Name = "HD200",   SlabType = SlabPropType.Hollowcore, HollowcoreSelfWeight_kNpm2 = 3,   Thickness_mm = 200, UnitWeight_kNpm3 = 25.0, ColorHex = "#B9845A" });
_items.Add(new SlabProp { Name = "HD220",   SlabType = SlabPropType.Hollowcore, HollowcoreSelfWeight_kNpm2 = 3.6, Thickness_mm = 220, UnitWeight_kNpm3 = 25.0, ColorHex = "#B84FA0" });
_items.Add(new SlabProp { Name = "HD265",   SlabType = SlabPropType.Hollowcore, HollowcoreSelfWeight_kNpm2 = 4.1, Thickness_mm = 265, UnitWeight_kNpm3 = 25.0, ColorHex = "#AEBB7A" });
_items.Add(new SlabProp { Name = "HD285",   SlabType = SlabPropType.Hollowcore, HollowcoreSelfWeight_kNpm2 = 4.6, Thickness_mm = 285, UnitWeight_kNpm3 = 25.0, ColorHex = "#3E97C6" });
_items.Add(new SlabProp { Name = "HD320",   SlabType = SlabPropType.Hollowcore, HollowcoreSelfWeight_kNpm2 = 4.5, Thickness_mm = 320, UnitWeight_kNpm3 = 25.0, ColorHex = "#D7B518" });
_items.Add(new SlabProp { Name = "HD320B",  SlabType = SlabPropType.Hollowcore, HollowcoreSelfWeight_kNpm2 = 5.5, Thickness_mm = 320, UnitWeight_kNpm3 = 25.0, ColorHex = "#6E28C9" });
_items.Add(new SlabProp { Name = "HD340",   SlabType = SlabPropType.Hollowcore, HollowcoreSelfWeight_kNpm2 = 5,   Thickness_mm = 340, UnitWeight_kNpm3 = 25.0, ColorHex = "#A9A6B3" });
_items.Add(new SlabProp { Name = "HD400",   SlabType = SlabPropType.Hollowcore, HollowcoreSelfWeight_kNpm2 = 5.8, Thickness_mm = 400, UnitWeight_kNpm3 = 25.0, ColorHex = "#CF6E78" });
_items.Add(new SlabProp { Name = "HD420",   SlabType = SlabPropType.Hollowcore, HollowcoreSelfWeight_kNpm2 = 6.3, Thickness_mm = 420, UnitWeight_kNpm3 = 25.0, ColorHex = "#4F6EA7" });
_items.Add(new SlabProp { Name = "HD500",   SlabType = SlabPropType.Hollowcore, HollowcoreSelfWeight_kNpm2 = 6.9, Thickness_mm = 500, UnitWeight_kNpm3 = 25.0, ColorHex = "#4FBAA6" });
_items.Add(new SlabProp { Name = "HD520",   SlabType = SlabPropType.Hollowcore, HollowcoreSelfWeight_kNpm2 = 7.4, Thickness_mm = 520, UnitWeight_kNpm3 = 25.0, ColorHex = "#DCCD1E" });
_items.Add(new SlabProp { Name = "Solid200", SlabType = SlabPropType.Solid, Thickness_mm = 200, UnitWeight_kNpm3 = 25, HollowcoreSelfWeight_kNpm2 = 0, ColorHex = "#8E8E8E" });
_items.Add(new SlabProp { Name = "Solid265", SlabType = SlabPropType.Solid, Thickness_mm = 265, UnitWeight_kNpm3 = 25, HollowcoreSelfWeight_kNpm2 = 0, ColorHex = "#7B7B7B" });
_items.Add(new SlabProp { Name = "Solid320", SlabType = SlabPropType.Solid, Thickness_mm = 320, UnitWeight_kNpm3 = 25, HollowcoreSelfWeight_kNpm2 = 0, ColorHex = "#7B7B7B" });
_items.Add(new SlabProp { Name = "Solid400", SlabType = SlabPropType.Solid, Thickness_mm = 400, UnitWeight_kNpm3 = 25, HollowcoreSelfWeight_kNpm2 = 0, ColorHex = "#666666" });        }

        public static SlabProp AddNew()
        {
            // Seeding comes first so that the new entry does not make the list non-empty, which
            // would stop the defaults from ever being added.
            EnsureDefaults();

            string baseName = "New slab prop";
            string name = baseName;

            // The first name tried has no suffix. If it clashes, i steps to 2: with "New slab
            // prop" taken the result is "New slab prop 2", and if that is also taken, "New slab
            // prop 3".
            int i = 1;
            // Names are compared ignoring case, and a null name counts as empty, so an entry named
            // "new slab prop" also blocks the base name.
            while (_items.Any(x => string.Equals(x.Name ?? "", name, StringComparison.OrdinalIgnoreCase)))
            {
                i++;
                name = baseName + " " + i.ToString(CultureInfo.InvariantCulture);
            }

            var p = new SlabProp
            {
                Name = name,
                SlabType = SlabPropType.Solid,
                Thickness_mm = 200,
                UnitWeight_kNpm3 = 25.0,
                HollowcoreSelfWeight_kNpm2 = 0.0,
                ColorHex = "#D9EAF7"
            };

            _items.Add(p);
            return p;
        }

        public static bool CanDelete(SlabProp p)
        {
            // Only the count is checked, not whether p is in the list. CanDelete does not seed the
            // list, so before the list is first filled it is empty and this returns false.
            if (p == null) return false;
            // Keep at least one so dropdown never becomes empty
            return _items.Count > 1;
        }

        public static void Delete(SlabProp p)
        {
            if (p == null) return;
            if (!CanDelete(p)) return;
            _items.Remove(p);
        }
    }
}
