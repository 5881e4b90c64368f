namespace FemBeam.FrameEngine.Core
{
    /// <summary>
    /// Support of a node. Each direction is free, fixed or elastic; an elastic direction uses the
    /// spring stiffness beside it (Kx, Kz in kN/m, Kr in kNm/rad).
    /// </summary>
    public sealed class FrameSupport
    {
        public int NodeId { get; set; }

        public RestraintKind Ux { get; set; }

        public RestraintKind Uz { get; set; }

        public RestraintKind Ry { get; set; }

        public double Kx { get; set; }

        public double Kz { get; set; }

        public double Kr { get; set; }
    }
}
