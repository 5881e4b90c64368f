using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace ZennoDor.SectionLibrary
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SectionMaterialType
    {
        Unknown,
        Steel,
        Timber,
        Concrete,
        Aluminium,
        Generic = 99
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum DesignSupportLevel
    {
        None,
        Experimental,
        Partial,
        Supported,
        Validated,
        NotApplicable
    }

    public enum SectionTopology
    {
        Unknown,
        Rectangle,
        Circle,
        HotRolledI,
        WeldedI,
        WeldedBox,
        HkWithCantilever,
        RhsShs,
        Angle,
        Plate,
        Hat,
        CircularHollow,
        Channel,
        Tee,
        GenericContours = 99
    }

    public enum PlateRole
    {
        Unknown,
        TopFlange,
        BottomFlange,
        Web,
        LeftWall,
        RightWall,
        Plate
    }

    internal enum CurveKind
    {
        Line,
        Arc
    }
}
