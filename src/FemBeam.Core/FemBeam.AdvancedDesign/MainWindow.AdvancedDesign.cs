/*
 * Defines two classes that only hold data for the advanced design step. The compute result carries
 * the design, section property, Ltb and report row tables, span snapshots, computed span states
 * and a status text. The apply result carries span inputs together with the Ltb rows, report rows
 * and snapshots that go with them.
 */
using System.Collections.Generic;
using FemBeam.CoreModel;
using FemBeam.FrameEngine;

namespace FemBeam.AdvancedDesign
{
    public sealed class AdvancedDesignComputeResult
    {
        /// <summary>
        /// None of the lists has an initializer, so each one stays null until a caller assigns it.
        /// </summary>
        public List<AdvancedDesignRow> DesignRows { get; set; }
        public List<AdvancedDesignSectionPropsRow> SectionPropsRows { get; set; }
        public List<AdvancedDesignLtbRow> LtbRows { get; set; }
        public List<AdvancedDesignReportRow> ReportRows { get; set; }
        public List<AdvancedDesignSpanLtbInputSnapshot> SpanSnapshots { get; set; }
        public string StatusText { get; set; }
        public List<AdvancedDesignSpanComputedState> SpanComputedStates { get; set; }
    }

    public sealed class AdvancedDesignApplyResult
    {
        public List<AdvancedDesignSpanInput> SpanInputs { get; set; }
        public List<AdvancedDesignLtbRow> LtbRows { get; set; }
        public List<AdvancedDesignReportRow> ReportRows { get; set; }
        public List<AdvancedDesignSpanLtbInputSnapshot> SpanSnapshots { get; set; }
    }
}
