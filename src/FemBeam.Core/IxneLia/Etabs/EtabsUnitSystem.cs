namespace IxneLia.Etabs
{
    /// <summary>Units of the values sent to ETABS; the exporter works in kN, m and °C.</summary>
    public enum EtabsUnitSystem
    {
        kN_m_C = 0,
    }
}
