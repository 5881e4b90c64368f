namespace FemBeam.FrameEngine
{
    /// <summary>
    /// Helpers the frame engine uses in place of framework members that .NET Framework lacks (Math.Clamp).
    /// </summary>
    public static class NetFxCompat
    {
        public static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
