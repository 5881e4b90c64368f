/*
 * Classifies the stretch of beam between two node positions as an exterior cantilever, an interior
 * cantilever or neither, using the supports and hinges stored on a BeamResult. Both x values are
 * mapped to node indices first, and a null or mismatched node array yields None rather than an
 * exception. The three Is...Span methods are thin boolean wrappers over that one classification.
 */
using System;
using FemBeam.CoreModel;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// Classifies the segment between x0 and x1 as an exterior cantilever,
        /// an interior cantilever or no cantilever at all.
        /// </summary>
        public CantileverType GetCantileverType(BeamResult res, double x0, double x1, bool[]? nodeHinges = null)
        {
            if (res == null || res.NodeX == null || res.NodeSupports == null)
                return CantileverType.None;

            int nodeCount = res.NodeX.Length;
            if (nodeCount < 2 || res.NodeSupports.Length != nodeCount)
                return CantileverType.None;

            // Each x must resolve to a node: a negative index means no node was found there, and
            // equal indices mean a zero-length segment, so both cases return None.
            int i0 = FindNodeIndexAtX(res.NodeX, x0);
            int i1 = FindNodeIndexAtX(res.NodeX, x1);
            if (i0 < 0 || i1 < 0 || i0 == i1)
                return CantileverType.None;

            int left = Math.Min(i0, i1);
            int right = Math.Max(i0, i1);

            var leftSupport = res.NodeSupports[left];
            var rightSupport = res.NodeSupports[right];

            bool leftFree = leftSupport == SupportType.None;
            bool rightFree = rightSupport == SupportType.None;

            // Exactly one end must be free
            if (!(leftFree ^ rightFree))
                return CantileverType.None;

            // An explicit hinge array overrides the result's own. When both are null, hinge checks
            // are skipped, but an array of the wrong length rejects the segment.
            var hinges = nodeHinges ?? res.NodeHinges;
            bool hasHinges = hinges != null;
            if (hasHinges && hinges!.Length != nodeCount)
                return CantileverType.None;

            bool leftHinged = hasHinges && hinges![left];
            bool rightHinged = hasHinges && hinges![right];
            if (leftHinged && rightHinged)
                return CantileverType.None;

            bool leftFixed = leftSupport == SupportType.Fixed;
            bool rightFixed = rightSupport == SupportType.Fixed;

            bool atStart = left == 0;
            bool atEnd = right == nodeCount - 1;

            // A segment touching the first or last node can only be exterior. With four nodes,
            // node 0 free and node 1 pinned gives Exterior. Node 0 pinned and node 1 free gives
            // None, because only a Fixed start with a free far end qualifies.
            if (atStart || atEnd)
            {
                if (atStart)
                {
                    if (leftFree)
                        return CantileverType.Exterior;
                    if (leftFixed && rightFree)
                        return CantileverType.Exterior;
                }

                if (atEnd)
                {
                    if (rightFree)
                        return CantileverType.Exterior;
                    if (rightFixed && leftFree)
                        return CantileverType.Exterior;
                }

                return CantileverType.None;
            }

            // In the interior case, a hinge at the end that is not free disqualifies the segment.
            int supportedNode = leftFree ? right : left;
            if (hasHinges && hinges![supportedNode])
                return CantileverType.None;

            return CantileverType.Interior;
        }

        public bool IsCantileverSpan(BeamResult res, double x0, double x1, bool[]? nodeHinges = null)
        {
            return GetCantileverType(res, x0, x1, nodeHinges) != CantileverType.None;
        }

        public bool IsExteriorCantileverSpan(BeamResult res, double x0, double x1, bool[]? nodeHinges = null)
        {
            return GetCantileverType(res, x0, x1, nodeHinges) == CantileverType.Exterior;
        }

        public bool IsInteriorCantileverSpan(BeamResult res, double x0, double x1, bool[]? nodeHinges = null)
        {
            return GetCantileverType(res, x0, x1, nodeHinges) == CantileverType.Interior;
        }
    }
}
