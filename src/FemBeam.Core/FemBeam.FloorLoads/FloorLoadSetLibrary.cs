using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace FemBeam.FloorLoads
{
	/// <summary>
	/// Central library of FloorLoadSet instances.
	/// </summary>
	public static class FloorLoadSetLibrary
	{
		/// <summary>
		/// Seeded lazily: reading through Items, FindByName or AddNew fills in the four defaults
		/// whenever the list is empty.
		/// </summary>
		private static readonly ObservableCollection<FloorLoadSet> _items = new ObservableCollection<FloorLoadSet>();

		/// <summary>Global mutable list of all available load sets.</summary>
		public static ObservableCollection<FloorLoadSet> Items {
			get {
				EnsureDefaults();
				return _items;
			}
		}

		public static void EnsureDefaults() {
			// Defaults are added only to an empty list, so they never duplicate. If the list is
			// cleared through Items, the next access reseeds all four.
			if (_items.Count > 0)
				return;

			_items.Add(new FloorLoadSet {
				Name = "Residential",
				Gp_kNpm2 = 1.5,
				Qk_kNpm2 = 2.0,
				Sk_kNpm2 = 0.0,
				ColorHex = "#A6CEE3",
			});

			_items.Add(new FloorLoadSet {
				Name = "Storage",
				Gp_kNpm2 = 1.5,
				Qk_kNpm2 = 5.0,
				Sk_kNpm2 = 0.0,
				ColorHex = "#B2DF8A",
			});

			_items.Add(new FloorLoadSet {
				Name = "Roof",
				Gp_kNpm2 = 1.0,
				Qk_kNpm2 = 0.0,
				Sk_kNpm2 = 4.0,
				ColorHex = "#FB9A99",
			});

			_items.Add(new FloorLoadSet {
				Name = "Emtpy",
				Gp_kNpm2 = 0,
				Qk_kNpm2 = 0,
				Sk_kNpm2 = 0,
				ColorHex = "#AB9A99", // “empty/none” tag
			});
		}

		/// <summary>Finds a set by exact name, case-insensitive. Returns null if not found.</summary>
		public static FloorLoadSet FindByName(string name) {
			EnsureDefaults();
			// Null or blank names return null instead of matching a set with an empty name.
			if (string.IsNullOrWhiteSpace(name))
				return null;

			return _items.FirstOrDefault(x =>
				string.Equals(x.Name ?? "", name ?? "", StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>Creates and appends a new load set with default zero loads.</summary>
		public static FloorLoadSet AddNew() {
			EnsureDefaults();

			// Auto-generate a unique name: "New load set", "New load set 2", ...
			string baseName = "New load set";
			string name = baseName;
			int i = 1;

			// Case-insensitive like FindByName. If "New load set" and "New load set 2" exist, this
			// yields "New load set 3"; suffixes start at 2.
			while (_items.Any(x => string.Equals(x.Name ?? "", name, StringComparison.OrdinalIgnoreCase))) {
				i++;
				name = baseName + " " + i.ToString();
			}

			var set = new FloorLoadSet {
				Name = name,
				Gp_kNpm2 = 0.0,
				Qk_kNpm2 = 0.0,
				Sk_kNpm2 = 0.0,
			};

			_items.Add(set);
			return set;
		}

		/// <summary>Returns whether the given set can be deleted (at least one set must remain).</summary>
		public static bool CanDelete(FloorLoadSet set) {
			if (set == null)
				return false;

			// Keep at least one set
			return _items.Count > 1;
		}

		/// <summary>Removes the given set from the library (if allowed).</summary>
		public static void Delete(FloorLoadSet set) {
			if (set == null)
				return;

			if (!CanDelete(set))
				return;

			_items.Remove(set);
		}
	}
}
