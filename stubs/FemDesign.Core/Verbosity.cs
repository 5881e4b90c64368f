// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: what the connection reports while it works.
using System;

namespace FemDesign
{
    [Flags]
    public enum Verbosity
    {
        None = 0,
        BasicOnly = 1,
        ScriptLogLinesOnly = 2,
        CalculationMessagesOnly = 4,
        ProgressWindowTitle = 8,
        All = 15,
    }
}
