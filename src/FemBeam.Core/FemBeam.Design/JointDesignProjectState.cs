/*
 * Keeps a project's joint-design settings as plain mutable objects and holds one working copy in a
 * static store. Capture and Restore both pass through the deep Clone methods, so no caller gets a
 * reference to the stored instance and later edits on either side stay separate. Each case carries
 * one state object for each joint kind. Clone turns null sub-objects into fresh defaults and drops
 * null list entries. Restore then upgrades any state whose SchemaVersion is below 2, and
 * ResetForNewProject discards the stored state.
 */
using System;
using System.Collections.Generic;

namespace FemBeam.Design
{
    public sealed class JointDesignProjectState
    {
        public int SchemaVersion { get; set; } = 2;
        public bool IncludeSummaryInReport { get; set; } = true;
        public bool IncludeDetailsInReport { get; set; } = true;
        public List<JointDesignCaseState> Cases { get; set; } = new List<JointDesignCaseState>();

        /// <summary>
        /// Deep copy: a null Cases list becomes an empty list, and null entries are skipped, so the
        /// clone can hold fewer cases than the original.
        /// </summary>
        public JointDesignProjectState Clone()
        {
            var clone = new JointDesignProjectState();
            clone.SchemaVersion = this.SchemaVersion;
            clone.IncludeSummaryInReport = this.IncludeSummaryInReport;
            clone.IncludeDetailsInReport = this.IncludeDetailsInReport;
            clone.Cases = new List<JointDesignCaseState>();

            if (this.Cases != null)
            {
                for (int i = 0; i < this.Cases.Count; i++)
                {
                    if (this.Cases[i] != null)
                        clone.Cases.Add(this.Cases[i].Clone());
                }
            }

            return clone;
        }
    }

    public sealed class JointDesignCaseState
    {
        /// <summary>
        /// Each new instance gets a fresh GUID in "N" format (32 hex digits, no dashes); Clone
        /// copies Id over this, so a cloned case keeps the same identity as its source.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Welded-section weld";
        public JointDesignType DesignType { get; set; }
        public int SpanNo { get; set; }
        public double? XLocal_m { get; set; }
        public WeldedSectionJointState WeldedSection { get; set; } = new WeldedSectionJointState();
        public SimpleShearPlateJointState SimpleShearPlate { get; set; } = new SimpleShearPlateJointState();
        public SteelCorbelJointState SteelCorbel { get; set; } = new SteelCorbelJointState();

        /// <summary>
        /// A null sub-state is replaced by a new default instance, so all three sub-states on a
        /// clone are non-null.
        /// </summary>
        public JointDesignCaseState Clone()
        {
            return new JointDesignCaseState
            {
                Id = this.Id,
                Name = this.Name,
                DesignType = this.DesignType,
                SpanNo = this.SpanNo,
                XLocal_m = this.XLocal_m,
                WeldedSection = this.WeldedSection != null ? this.WeldedSection.Clone() : new WeldedSectionJointState(),
                SimpleShearPlate = this.SimpleShearPlate != null ? this.SimpleShearPlate.Clone() : new SimpleShearPlateJointState(),
                SteelCorbel = this.SteelCorbel != null ? this.SteelCorbel.Clone() : new SteelCorbelJointState()
            };
        }
    }

    public sealed class JointManualShearStationState
    {
        public bool IsIncluded { get; set; } = true;
        public double X_m { get; set; }
        public double VEd_kN { get; set; }
        public string CombinationName { get; set; }

        public JointManualShearStationState Clone()
        {
            return new JointManualShearStationState
            {
                IsIncluded = this.IsIncluded,
                X_m = this.X_m,
                VEd_kN = this.VEd_kN,
                CombinationName = this.CombinationName
            };
        }
    }

    public sealed class WeldedSectionJointState
    {
        public string SelectedJointCheckKey { get; set; } = "HATT_WEB_FLANGE_WELD";
        public int SelectedProfileNo { get; set; }
        public string SelectedProfileName { get; set; }
        public string ActionSourceKey { get; set; } = "AUTO_STATIONS";
        public string CheckMethodKey { get; set; } = "BASIC";
        public bool UseBeamProfile { get; set; } = true;
        public double ManualX_m { get; set; }
        public double VEd_kN { get; set; } = 100;
        public List<JointManualShearStationState> ManualStations { get; set; } = new List<JointManualShearStationState>();
        public double ProvidedThroat_mm { get; set; } = 4.0;
        public bool UseDifferentWelds { get; set; }
        public int TopWeldLinesPerWeb { get; set; } = 1;
        public int BottomWeldLinesPerWeb { get; set; } = 2;
        public double TopLeftProvidedThroat_mm { get; set; } = 4.0;
        public double TopRightProvidedThroat_mm { get; set; } = 4.0;
        public double BottomLeftProvidedThroat_mm { get; set; } = 4.0;
        public double BottomRightProvidedThroat_mm { get; set; } = 4.0;
        public int TopLeftWeldLines { get; set; } = 1;
        public int TopRightWeldLines { get; set; } = 1;
        public int BottomLeftWeldLines { get; set; } = 2;
        public int BottomRightWeldLines { get; set; } = 2;
        public WeldShearDistributionMode DistributionMode { get; set; }
        public bool UseInheritedMaterial { get; set; } = true;
        public double Fu_MPa { get; set; } = 510;
        public double BetaW { get; set; } = 0.9;
        public double GammaM2 { get; set; } = 1.25;
        public double TopExtraParallel_NPerMm { get; set; }
        public double TopExtraTransverse_NPerMm { get; set; }
        public double TopExtraNormal_NPerMm { get; set; }
        public double BottomExtraParallel_NPerMm { get; set; }
        public double BottomExtraTransverse_NPerMm { get; set; }
        public double BottomExtraNormal_NPerMm { get; set; }
        public bool UseBottomShelfLoadModel { get; set; } = true;
        public bool ConsiderBottomShelfEccentricity { get; set; } = true;
        public double BottomShelfLoadLeft_kNPerM { get; set; }
        public double BottomShelfLoadRight_kNPerM { get; set; }

        /// <summary>
        /// MemberwiseClone copies every value-type and string property in one step. ManualStations
        /// is the only reference-typed list here, so it gets its own list of cloned stations;
        /// without this the clone and the original would share and change the same list. Null
        /// stations are dropped.
        /// </summary>
        public WeldedSectionJointState Clone()
        {
            var clone = (WeldedSectionJointState)this.MemberwiseClone();
            clone.ManualStations = new List<JointManualShearStationState>();

            if (this.ManualStations != null)
            {
                for (int i = 0; i < this.ManualStations.Count; i++)
                {
                    if (this.ManualStations[i] != null)
                        clone.ManualStations.Add(this.ManualStations[i].Clone());
                }
            }

            return clone;
        }
    }

    public sealed class SimpleShearPlateJointState
    {
        public bool IsPlanned { get; set; } = true;

        public SimpleShearPlateJointState Clone()
        {
            return new SimpleShearPlateJointState
            {
                IsPlanned = this.IsPlanned
            };
        }
    }

    public sealed class SteelCorbelJointState
    {
        public bool IsPlanned { get; set; } = true;

        public SteelCorbelJointState Clone()
        {
            return new SteelCorbelJointState
            {
                IsPlanned = this.IsPlanned
            };
        }
    }

    public static class JointDesignRuntimeStore
    {
        /// <summary>
        /// The single shared working state for all callers; it is reached only through Capture,
        /// Restore and ResetForNewProject.
        /// </summary>
        private static JointDesignProjectState _state = new JointDesignProjectState();

        /// <summary>
        /// Returns a deep copy, so a caller's edits only reach the store if they pass the object
        /// back through Restore.
        /// </summary>
        public static JointDesignProjectState Capture()
        {
            if (_state == null)
                return new JointDesignProjectState();

            return _state.Clone();
        }

        /// <summary>
        /// The input is cloned before it is stored, and a null input gives a default state.
        /// Migration runs on the stored copy, so the caller's object keeps its old SchemaVersion.
        /// </summary>
        public static void Restore(JointDesignProjectState state)
        {
            _state = state != null ? state.Clone() : new JointDesignProjectState();
            MigrateToCurrentSchema(_state);
        }

        /// <summary>
        /// Runs only for versions below 2, and it always ends with the version set to 2, so each
        /// restored state is migrated at most once.
        /// </summary>
        private static void MigrateToCurrentSchema(JointDesignProjectState state)
        {
            if (state == null)
                return;

            if (state.SchemaVersion >= 2)
                return;

            if (state.Cases == null)
            {
                state.SchemaVersion = 2;
                return;
            }

            for (int caseIndex = 0; caseIndex < state.Cases.Count; caseIndex++)
            {
                var item = state.Cases[caseIndex];
                var welded = item != null ? item.WeldedSection : null;

                if (welded == null)
                    continue;

                bool manualSingleOnly =
                    welded.ManualStations == null || welded.ManualStations.Count == 0;

                // A case is treated as an untouched legacy default when it is MANUAL_SINGLE with
                // no stations and every manual value still holds its default: X 0, VEd 100, all
                // extra loads 0. Example: VEd_kN 120 fails the 1e-12 comparison, so the case keeps
                // MANUAL_SINGLE.
                bool looksLikeLegacyManualOnly =
                    string.Equals(welded.ActionSourceKey, "MANUAL_SINGLE", StringComparison.OrdinalIgnoreCase) &&
                    manualSingleOnly &&
                    Math.Abs(welded.ManualX_m) <= 1e-12 &&
                    Math.Abs(welded.VEd_kN - 100.0) <= 1e-12 &&
                    Math.Abs(welded.TopExtraParallel_NPerMm) <= 1e-12 &&
                    Math.Abs(welded.TopExtraTransverse_NPerMm) <= 1e-12 &&
                    Math.Abs(welded.TopExtraNormal_NPerMm) <= 1e-12 &&
                    Math.Abs(welded.BottomExtraParallel_NPerMm) <= 1e-12 &&
                    Math.Abs(welded.BottomExtraTransverse_NPerMm) <= 1e-12 &&
                    Math.Abs(welded.BottomExtraNormal_NPerMm) <= 1e-12;

                // A blank or whitespace key is also switched to AUTO_STATIONS, so every migrated
                // case ends up with a usable action source.
                if (string.IsNullOrWhiteSpace(welded.ActionSourceKey) || looksLikeLegacyManualOnly)
                    welded.ActionSourceKey = "AUTO_STATIONS";

                // v1 did not have a dedicated target/connection-material selector.
                // Preserve old behavior by defaulting to inherited material.
                welded.UseInheritedMaterial = true;
            }

            state.SchemaVersion = 2;
        }

        public static void ResetForNewProject()
        {
            _state = new JointDesignProjectState();
        }
    }
}
