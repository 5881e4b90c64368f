/*
 * Static table that maps each BeamMaterialKind to a descriptor. The descriptor says whether design
 * is implemented and gives the module key, the status text and the message shown when design is
 * missing. Only Steel is marked implemented; Concrete, Timber and Generic are analysis-only.
 * GetDescriptor is the single lookup behind the other accessors and BeamDesignResult.AnalysisOnly,
 * and it falls back to the Generic entry for any kind not in the table.
 */
using System.Collections.Generic;
using System.Linq;
using FemBeam.CoreModel;

namespace FemBeam.Design
{
    /// <summary>
    /// Setters are public and the table's instances are shared, so changing a property on a
    /// returned descriptor changes it for every later lookup.
    /// </summary>
    public sealed class MaterialDesignModuleDescriptor
    {
        public BeamMaterialKind MaterialKind { get; set; }
        public string DesignModuleKey { get; set; }
        public bool IsImplemented { get; set; }
        public bool IsSteelDesign { get; set; }
        public string StatusText { get; set; }
        public string DetailedWindowTitle { get; set; }
        public string NotImplementedMessage { get; set; }
    }

    public static class MaterialDesignModuleFactory
    {
        /// <summary>
        /// Each kind appears once; a second entry for the same kind would never be found, since
        /// lookup takes the first match.
        /// </summary>
        private static readonly List<MaterialDesignModuleDescriptor> Descriptors = new List<MaterialDesignModuleDescriptor>
        {
            new MaterialDesignModuleDescriptor
            {
                MaterialKind = BeamMaterialKind.Steel,
                DesignModuleKey = "Steel.FirstGeneration",
                IsImplemented = true,
                IsSteelDesign = true,
                StatusText = "Steel design",
                DetailedWindowTitle = "Detailed steel design",
                NotImplementedMessage = string.Empty
            },
            new MaterialDesignModuleDescriptor
            {
                MaterialKind = BeamMaterialKind.Concrete,
                DesignModuleKey = "Concrete.Future",
                IsImplemented = false,
                IsSteelDesign = false,
                StatusText = "Concrete analysis only",
                DetailedWindowTitle = "Detailed concrete design",
                NotImplementedMessage = "Concrete design is not implemented yet. Analysis results are available."
            },
            new MaterialDesignModuleDescriptor
            {
                MaterialKind = BeamMaterialKind.Timber,
                DesignModuleKey = "Timber.Future",
                IsImplemented = false,
                IsSteelDesign = false,
                StatusText = "Timber analysis only",
                DetailedWindowTitle = "Detailed timber design",
                NotImplementedMessage = "Timber design is not implemented yet. Analysis results are available."
            },
            new MaterialDesignModuleDescriptor
            {
                MaterialKind = BeamMaterialKind.Generic,
                DesignModuleKey = "Generic.AnalysisOnly",
                IsImplemented = false,
                IsSteelDesign = false,
                StatusText = "Generic analysis only",
                DetailedWindowTitle = "Detailed generic design",
                NotImplementedMessage = "Generic material design is not implemented. Analysis results are available."
            },
        };

        public static MaterialDesignModuleDescriptor GetDescriptor(BeamMaterialKind kind)
        {
            // An unlisted value, such as an enum cast from an undefined integer, gets the Generic
            // descriptor; the fallback uses First, which throws InvalidOperationException if the
            // Generic entry is ever removed.
            return Descriptors.FirstOrDefault(d => d.MaterialKind == kind) ?? Descriptors.First(d => d.MaterialKind == BeamMaterialKind.Generic);
        }

        /// <summary>
        /// Each accessor reads one property of the descriptor, so all of them share the Generic
        /// fallback.
        /// </summary>
        public static string GetModuleKey(BeamMaterialKind kind) => GetDescriptor(kind).DesignModuleKey;
        public static string GetStatusText(BeamMaterialKind kind) => GetDescriptor(kind).StatusText;
        public static bool IsDesignImplemented(BeamMaterialKind kind) => GetDescriptor(kind).IsImplemented;
        public static string GetNotImplementedMessage(BeamMaterialKind kind) => GetDescriptor(kind).NotImplementedMessage;
    }
}
