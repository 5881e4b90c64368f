namespace IxneLia.Shells
{
    /// <summary>
    /// A new instance turns on every bool option except OffsetStiffenerToPlateInnerFaces; no setter
    /// here checks its value.
    /// </summary>
    public sealed class ShellSupportOptions
    {
        /// <summary>Включить offset: stiffener-узлы переносятся на inner-face нижней/верхней пластины.</summary>
        public bool OffsetStiffenerToPlateInnerFaces { get; set; }

        /// <summary>
        /// Has no initializer, so it holds default(ShellSupportPattern) until it is assigned.
        /// </summary>
        public ShellSupportPattern Pattern { get; set; }

        /// <summary>
        /// Толщина support-стиффенера, м.
        /// </summary>
        public double StiffenerThickness { get; set; } = 0.02;

        public bool PlaceBottomSupportsUnderStiffenerBottomWeld { get; set; } = true;

        /// <summary>Добавить Fx_axis только на первый support.</summary>
        public bool AddFxAtFirstSupportOnly { get; set; } = true;

        /// <summary>Для Uz предпочитать line-реакцию.</summary>
        public bool PreferLineSupportForUz { get; set; } = true;

        /// <summary>
        /// Defaults to 4; no range check here, so zero or negative counts are stored as given.
        /// </summary>
        public int UzFallbackPointSegments { get; set; } = 4;

        /// <summary>Добавить Fy_axis у bottom-nodes по середине hull.</summary>
        public bool AddFyAtBottomMidpoint { get; set; } = true;

        /// <summary>Добавить Fy_axis у top-nodes по середине hull.</summary>
        public bool AddFyAtTopMidpoint { get; set; } = true;

        public bool AddFxAtBottomEndpoints { get; set; } = true;

        /// <summary>Допуск Z при отсечении «верха/низа» по hull, м.</summary>
        public double EdgeDetectZTol { get; set; } = 1e-6;

        public bool SortSupportsToFindFirst { get; set; } = true;
    }
}
