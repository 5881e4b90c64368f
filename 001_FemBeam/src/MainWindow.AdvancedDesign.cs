using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using FemBeam.CoreModel;
using FemBeam.FrameEngine;
using FemBeam.Import;
using FemBeam.Rendering;

namespace FemBeam.AdvancedDesign
{
    public sealed class AdvancedDesignComputeResult
    {
        public List<AdvancedDesignRow> DesignRows { get; set; }
        public List<AdvancedDesignSectionPropsRow> SectionPropsRows { get; set; }
        public List<MainWindow.AdvancedDesignLtbRow> LtbRows { get; set; }
        public List<MainWindow.AdvancedDesignReportRow> ReportRows { get; set; }
        public List<MainWindow.AdvancedDesignSpanLtbInputSnapshot> SpanSnapshots { get; set; }
        public string StatusText { get; set; }
        public List<AdvancedDesignSpanComputedState> SpanComputedStates { get; set; }
    }

    public sealed class AdvancedDesignApplyResult
    {
        public List<AdvancedDesignSpanInput> SpanInputs { get; set; }
        public List<MainWindow.AdvancedDesignLtbRow> LtbRows { get; set; }
        public List<MainWindow.AdvancedDesignReportRow> ReportRows { get; set; }
        public List<MainWindow.AdvancedDesignSpanLtbInputSnapshot> SpanSnapshots { get; set; }
    }
}
