namespace IxneLia.Common
{
    /// <summary>
    /// Load types. The FEM-Design and ETABS connectors name them differently:
    /// Force = PointForce, LineForce = UniformForce, LineForceVariable = LinearForce.
    /// </summary>
    public enum ExportLoadType
    {
        PointForce = 0,
        UniformForce = 1,
        LinearForce = 2,
        Force = PointForce,
        LineForce = UniformForce,
        LineForceVariable = LinearForce,
    }
}
