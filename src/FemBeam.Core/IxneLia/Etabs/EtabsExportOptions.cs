/*
 * Settings for an export to ETABS that extend the shared ExportOptions. They cover how ETABS is
 * reached, which model receives the data, which parts of the model are created, and how sections
 * and units are handled. By default the export attaches to or starts ETABS, writes into a new
 * blank model, and creates load patterns, supports, loads and combinations.
 */
using IxneLia.Common;

namespace IxneLia.Etabs
{
    public sealed class EtabsExportOptions : ExportOptions
    {
        public string ProgId { get; set; } = "CSI.ETABS.API.ETABSObject";
        public EtabsTargetVersion TargetVersion { get; set; }
        public string ProgramPath { get; set; }
        public EtabsModelMode ModelMode { get; set; } = EtabsModelMode.NewBlankModel;
        public bool AttachOrStartEtabs { get; set; } = true;
        public bool PreferAttachToRunningInstance { get; set; } = true;
        public string LoadCoordSys { get; set; } = "Local";
        public bool CreateLoadPatterns { get; set; } = true;
        public bool CreateSupports { get; set; } = true;
        public bool CreateLoads { get; set; } = true;
        public bool CreateCombinations { get; set; } = true;
        public bool UseSdForHkHsq { get; set; } = true;
        public bool EnsureMaterialsExist { get; set; } = true;
        public bool EnsureSectionsExist { get; set; } = true;
        public bool ContinueOnSectionAssignmentFailure { get; set; } = true;
        public string SectionLibraryPath { get; set; }
        public string DefaultFallbackSectionName { get; set; } = "HEA140";
        public EtabsUnitSystem UnitSystem { get; set; }

        /// <summary>
        /// Boolean view over ModelMode. It reads true only for NewBlankModel, and assigning false
        /// selects AttachToRunningInstance, so either assignment overwrites any other mode set
        /// earlier.
        /// </summary>
        public bool CreateNewBlankModel
        {
            get { return ModelMode == EtabsModelMode.NewBlankModel; }
            set { ModelMode = value ? EtabsModelMode.NewBlankModel : EtabsModelMode.AttachToRunningInstance; }
        }

        public bool LoadsAreRelative { get; set; }
        public string SeedModelPath { get; set; }
        public string SeedSaveAsPath { get; set; }
    }
}
