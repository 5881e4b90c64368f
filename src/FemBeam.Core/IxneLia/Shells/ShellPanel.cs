namespace IxneLia.Shells
{
    /// <summary>
    /// Модель, которая будет выгружена в mesh_shell_panel_v2 + последующие линии сетки.
    /// </summary>
    public sealed class ShellPanel
    {
        // Идентификаторы/привязки
        public string Id;                  // лучше будет для readable панелей (в блоках CREATES/APPENDS)
        public string SourceBarId;         // к какому стержню BAR_n относится
        public int SegmentIndex;           // сегмент стержня: 0..seg-1

        /// <summary>
        /// Nothing in this class keeps BarId equal to SourceBarId; each one is set separately.
        /// </summary>
        public string BarId { get; set; }

        // краткий support-id типа BAR_003_SEG_027 для bind примитивов
        public string SupportNodeId { get; set; }

        // Тип пластины (для материала/стыковок/проверок)
        public ShellPlateKind Kind;
        public ShellPlateSubKind SubKind;

        // Геометрия (1 панель = 4 угла)
        public ShellPoint3 A;
        /// <summary>
        /// The corners are not checked for being coplanar or for their order.
        /// </summary>
        public ShellPoint3 B;
        public ShellPoint3 C;
        public ShellPoint3 D;

        // положение панели вдоль стержня
        public double XAlong { get; set; }

        // Толщина
        public double Thickness;           // m

        // Материал/сечение
        public string MaterialName;
        public string SectionName;

        /// <summary>
        /// Width and Length are stored values, not computed from the corners, so they can disagree
        /// with A–D.
        /// </summary>
        public double Width;  // ширина плоской панели (например, вдоль хорды стенки), м
        public double Length; // длина плоской панели (вдоль трубы), м
        public ShellSectionTopology SectionTopology;

    }
}
