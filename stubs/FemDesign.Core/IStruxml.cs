// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: every model object writes itself as an element of the readable model file.
using System.Xml.Linq;

namespace FemDesign
{
    internal interface IStruxml
    {
        XElement ToStruxml();
    }
}
