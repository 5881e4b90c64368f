namespace IxneLia.Common
{
    /// <summary>
    /// A load on a bar in one load case. A point force acts at X0 with (Fx, Fy, Fz) [kN];
    /// a line force runs from X0 to X1 with (Qx0, Qy0, Qz0) at its start and (Qx1, Qy1, Qz1) at its end [kN/m].
    /// X0 and X1 are distances along the bar [m]. Global axes; Z up.
    /// </summary>
    public sealed class ExportLoad
    {
        public string LoadCaseName { get; set; }
        public string BarId { get; set; }
        public ExportLoadType Type { get; set; }
        public double X0 { get; set; }
        public double X1 { get; set; }
        public double Fx { get; set; }
        public double Fy { get; set; }
        public double Fz { get; set; }
        public double Qx0 { get; set; }
        public double Qy0 { get; set; }
        public double Qz0 { get; set; }
        public double Qx1 { get; set; }
        public double Qy1 { get; set; }
        public double Qz1 { get; set; }
    }
}
