/*
 * Checks how ProjectUserLibraries saves, finds, overwrites, merges and deletes named combination
 * sets and custom load-case presets. The tests run against a throwaway user folder. The
 * constructor saves HOME, LOCALAPPDATA and XDG_DATA_HOME, points all three at a new temp directory
 * and creates it. Dispose restores the saved values and deletes the directory, and the StartsWith
 * assertion confirms the library path falls inside it. The assertions show that names are matched
 * ignoring case and surrounding spaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FemBeam.CoreModel;
using Xunit;

namespace FemBeam.Tests
{
    /// <summary>
    /// Environment variables are shared by the whole process, so the tests in this collection must
    /// not run in parallel with each other.
    /// </summary>
    [Collection("User folders")]
    public sealed class UserLibrariesTests : IDisposable
    {
        private static readonly string[] Variables = { "HOME", "LOCALAPPDATA", "XDG_DATA_HOME" };
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives every test its own folder.
        /// </summary>
        private readonly string _home = Path.Combine(Path.GetTempPath(), "fembeam-lib-" + Guid.NewGuid().ToString("N"));
        private readonly string[] _saved;

        public UserLibrariesTests()
        {
            // A variable that was unset is saved as null, and setting null again in Dispose
            // removes it.
            _saved = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
            Directory.CreateDirectory(_home);
            foreach (string variable in Variables)
                Environment.SetEnvironmentVariable(variable, _home);
        }

        public void Dispose()
        {
            for (int i = 0; i < Variables.Length; i++)
                Environment.SetEnvironmentVariable(Variables[i], _saved[i]);
            // The delete is recursive, because the library files are written inside the folder.
            Directory.Delete(_home, true);
        }

        /// <summary>
        /// Builds a set holding one ULS combination with G = gammaG and Q = 1.5, so saved sets can
        /// be told apart by their G factor.
        /// </summary>
        private static StoredCombinationSet Set(string name, double gammaG)
        {
            LoadCombination uls = new LoadCombination { Name = "ULS 1", LimitState = CombinationLimitState.ULS };
            uls.SetFactor("G", gammaG);
            uls.SetFactor("Q", 1.5);
            return new StoredCombinationSet { Name = name, Combinations = new List<LoadCombination> { uls } };
        }

        [Fact]
        public void StoredCombinationSets_SaveFindOverwriteMergeDelete()
        {
            // "  Office " and "office" count as the same name, so the second save overwrites the
            // first: one set remains, with G 1.2 and the name "office".
            ProjectUserLibraries.SaveOrUpdateStoredCombinationSet(Set("  Office ", 1.35));
            ProjectUserLibraries.SaveOrUpdateStoredCombinationSet(Set("office", 1.2));
            Assert.StartsWith(_home, ProjectUserLibraries.StoredCombinationSetsPath);

            StoredCombinationSet found = ProjectUserLibraries.FindStoredCombinationSetByName("OFFICE");
            Assert.Single(ProjectUserLibraries.GetStoredCombinationSets());
            // Looking up "g" finds the factor stored as "G".
            Assert.Equal(1.2, found.Combinations[0].GetFactor("g"));
            Assert.Equal(CombinationLimitState.ULS, found.Combinations[0].LimitState);

            // An opened project adds its sets and leaves the user's own.
            ProjectUserLibraries.SetStoredCombinationSets(new List<StoredCombinationSet> { Set("Roof", 1.35) });
            // The project's "Roof" set is added beside the user's "office", which is kept.
            Assert.Equal(new[] { "office", "Roof" }, ProjectUserLibraries.GetStoredCombinationSets().Select(x => x.Name).OrderBy(x => x));

            // Deleting the active set also clears the active set name.
            ProjectUserLibraries.SetActiveCombinationSetName("Roof");
            ProjectUserLibraries.DeleteStoredCombinationSet("roof");
            Assert.Null(ProjectUserLibraries.FindStoredCombinationSetByName("Roof"));
            Assert.Null(ProjectUserLibraries.GetActiveCombinationSetName());
        }

        [Fact]
        public void LoadCasePresets_SaveReplaceListAndDelete()
        {
            List<LoadCase> cases = new List<LoadCase>
            {
                new LoadCase { Key = "Q1", Name = "Imposed", Type = LoadType.Q, Psi0 = 0.7, Psi1 = 0.5, Psi2 = 0.3 }
            };
            // The first save creates the preset together with its key.
            LcmwCustomPresetDefinition first = LoadCasePresets.CreateCustomPresetDefinition("Mine", cases);
            ProjectUserLibraries.SaveOrUpdateLcmwCustomPreset(first);

            // The case list is changed after saving, so the second definition carries Psi0 0.6.
            cases[0].Psi0 = 0.6;
            // The lookup finds "Mine" even with a leading space.
            LcmwCustomPresetDefinition existing = ProjectUserLibraries.FindLcmwCustomPresetByName(" mine");
            // Passing the existing key replaces the preset instead of adding a second one, so one
            // preset remains with the old key.
            ProjectUserLibraries.SaveOrUpdateLcmwCustomPreset(
                LoadCasePresets.CreateCustomPresetDefinition("Mine", cases, existing.Key));

            LcmwCustomPresetDefinition saved = Assert.Single(ProjectUserLibraries.GetLcmwCustomPresets());
            Assert.Equal(first.Key, saved.Key);
            Assert.Equal(0.6, saved.QFactors.Psi0);
            // Saved custom presets appear among the preset options, flagged IsCustomUserPreset.
            Assert.Contains(LoadCasePresets.BuildLcmwPresetOptions(ProjectUserLibraries.GetLcmwCustomPresets()),
                o => o.IsCustomUserPreset && o.Key == first.Key);

            ProjectUserLibraries.DeleteLcmwCustomPreset(first.Key);
            Assert.Empty(ProjectUserLibraries.GetLcmwCustomPresets());
        }
    }
}
