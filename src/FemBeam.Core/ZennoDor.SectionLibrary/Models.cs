/*
 * Enumerations for material, design support level, topology, plate role and curve kind. Several
 * members are aliases sharing an earlier member's value, so SteelI equals Steel and RHS equals
 * RhsShs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace ZennoDor.SectionLibrary
{
    /// <summary>
    /// StringEnumConverter reads and writes this enum by member name rather than number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SectionMaterialType
    {
        Unknown,
        Steel,
        Timber,
        Concrete,
        Aluminium,
        StainlessSteel,
        /// <summary>
        /// Generic has the fixed value 99 rather than following StainlessSteel.
        /// </summary>
        Generic = 99,
        SteelI = Steel,
        MetalSteel = Steel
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

    /// <summary>
    /// With no converter attribute Json.NET writes this enum as its number, so the explicit 99 of
    /// GenericContours and the shared alias values are what gets stored.
    /// </summary>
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
        NonPrismatic,
        SHS,
        HSweep,
        GenericContours = 99,
        IBeam = HotRolledI,
        IShape = HotRolledI,
        DoublySymmetricI = HotRolledI,
        WeldedBeam = WeldedI,
        Box = WeldedBox,
        BoxHssOrRhs = WeldedBox,
        RectangularTube = RhsShs,
        RectangularHss = RhsShs,
        RHS = RhsShs,
        RoundTube = CircularHollow,
        CircularHss = CircularHollow,
        CHS = CircularHollow,
        HkSection = HkWithCantilever,
        Hatt = Hat,
        HatSection = Hat,
        FlatBar = Rectangle,
        RectangularSolid = Rectangle,
        RoundBar = Circle,
        CircularSolid = Circle,
        AngleGeneral = Angle,
        AngularSteel = Angle,
        UShape = Channel,
        TShape = Tee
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
