// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a uniform surface force [kN/m2] on a plate, in a load case.
using System;
using System.Xml.Linq;
using FemDesign.GenericClasses;
using FemDesign.Geometry;
using FemDesign.Shells;

namespace FemDesign.Loads
{
    public sealed class SurfaceLoad : ILoadElement, IStruxml
    {
        private SurfaceLoad(Slab slab, Vector3d force, LoadCase loadCase)
        {
            Slab = slab;
            Force = force;
            LoadCase = loadCase;
        }

        public Slab Slab { get; }
        public Vector3d Force { get; }
        public LoadCase LoadCase { get; }

        public static SurfaceLoad Uniform(Slab slab, Vector3d force, LoadCase loadCase)
        {
            if (slab == null) throw new ArgumentNullException(nameof(slab));
            if (force == null) throw new ArgumentNullException(nameof(force));
            if (loadCase == null) throw new ArgumentNullException(nameof(loadCase));
            return new SurfaceLoad(slab, force, loadCase);
        }

        XElement IStruxml.ToStruxml()
        {
            return new XElement("surface_load",
                new XAttribute("load_case", LoadCase.Name),
                new XAttribute("slab", Slab.Identifier ?? string.Empty),
                Struxml.Vector("force", Force));
        }
    }
}
