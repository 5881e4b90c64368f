namespace FemBeam.FloorLoads
{
    /// <summary>
    /// A named set of characteristic floor surface loads [kN/m²]: permanent (Gp), imposed (Qk) and snow (Sk),
    /// with the colour slabs using it are drawn in.
    /// </summary>
    public class FloorLoadSet
    {
        public string Name { get; set; }
        public double Gp_kNpm2 { get; set; }
        public double Qk_kNpm2 { get; set; }
        public double Sk_kNpm2 { get; set; }
        public string ColorHex { get; set; }

        public FloorLoadSet Clone()
        {
            return new FloorLoadSet
            {
                Name = Name,
                Gp_kNpm2 = Gp_kNpm2,
                Qk_kNpm2 = Qk_kNpm2,
                Sk_kNpm2 = Sk_kNpm2,
                ColorHex = ColorHex
            };
        }
    }
}
