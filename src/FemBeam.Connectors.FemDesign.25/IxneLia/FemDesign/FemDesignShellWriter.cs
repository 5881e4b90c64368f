/*
 * Turns each panel of a ShellModel into a four-corner slab, in panel order, using the panel id as
 * the slab identifier. Edge connection, eccentricity and orthotropy are left unset. Material and
 * thickness come from caller-supplied callbacks, so their lookup rules and failures belong to the
 * caller.
 */
using System;
using System.Collections.Generic;
using Geometry = FemDesign.Geometry;
using Shells = FemDesign.Shells;
using Materials = FemDesign.Materials;
using GenericClasses = FemDesign.GenericClasses;
using IxneLia.Shells;

namespace IxneLia.FemDesign
{
    public static class FemDesignShellWriter
    {
        public static List<GenericClasses.IStructureElement> Write(
            ShellModel shellModel,
            Func<string, Materials.Material> resolveMaterial,
            Func<ShellPanel, double> resolveThickness)
        {
            // All three arguments are required, and each callback is invoked once per panel.
            if (shellModel == null) throw new ArgumentNullException(nameof(shellModel));
            if (resolveMaterial == null) throw new ArgumentNullException(nameof(resolveMaterial));
            if (resolveThickness == null) throw new ArgumentNullException(nameof(resolveThickness));

            var elements = new List<GenericClasses.IStructureElement>();

            for (int i = 0; i < shellModel.Panels.Count; i++)
            {
                var panel = shellModel.Panels[i];
                var material = resolveMaterial(panel.MaterialName);
                double thickness = resolveThickness(panel);

                // Corners A, B, C and D are passed in that order, so the slab outline follows the
                // panel's corner sequence.
                Geometry.Point3d p1 = new Geometry.Point3d(panel.A.X, panel.A.Y, panel.A.Z);
                Geometry.Point3d p2 = new Geometry.Point3d(panel.B.X, panel.B.Y, panel.B.Z);
                Geometry.Point3d p3 = new Geometry.Point3d(panel.C.X, panel.C.Y, panel.C.Z);
                Geometry.Point3d p4 = new Geometry.Point3d(panel.D.X, panel.D.Y, panel.D.Z);

                global::FemDesign.Shells.Slab slab = global::FemDesign.Shells.Slab.FromFourPoints(
                    p1, p2, p3, p4,
                    thickness,
                    material,
                    (global::FemDesign.Shells.EdgeConnection)null,
                    (global::FemDesign.Shells.ShellEccentricity)null,
                    (global::FemDesign.Shells.ShellOrthotropy)null,
                    panel.Id
                );

                // Each slab is built on its own; nothing is shared or merged between panels.
                elements.Add(slab);
            }

            return elements;
        }
    }
}
