/*
 * Declares the enums shared by the beam model: material kind, load combination and limit states,
 * load types, moment side, partial factor kinds, section class, sign case and support type. Many
 * members are aliases that share an underlying value with a main member, so parsing accepts
 * several spellings for one value. Enum.ToString on an aliased value may return any of the names
 * that share it, so text round-trips are not guaranteed to keep the spelling.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using FemBeam.BeamGeometry;

namespace FemBeam.CoreModel
{
    // ================================================================
    // 列挙型
    // ================================================================

    public enum BeamMaterialKind
    {
        Steel,
        Concrete,
        Timber,
        Generic

    }

    /// <summary>
    /// None and Other share value 0 with Unknown, so a default-initialised field reads as Unknown.
    /// </summary>
    public enum CombinationLimitState
    {
        Unknown,
        ULS,
        ALS,
        SLS_Characteristic,
        SLS_Frequent,
        SLS_QuasiPermanent,
        None = Unknown,
        Other = Unknown,
        Fundamental_ULS = ULS,
        ULS_Static = ULS,
        ALS_Accidental = ALS,
        SLSRare = SLS_Characteristic,
        Rare_SLS = SLS_Characteristic,
        SLSFrequent = SLS_Frequent,
        SLSQuasiPermanent = SLS_QuasiPermanent
    }

    public enum LimitState
    {
        ULS,
        SLS
    }
    public enum LimitStateKind
    {
        Unknown,
        ULS,
        SLS
    }
    /// <summary>
    /// Point, Line and Area take implicit values that continue from Generated, which equals Other
    /// (3): Point is 4, Line is 5 and Area is 6.
    /// </summary>
    public enum LoadType
    {
        G,  // 自重・常時荷重
        Q,  // 積載・変動荷重
        S,  // 積雪荷重
        Other,
        Dead = G,
        Permanent = G,
        Live = Q,
        Imposed = Q,
        Snow = S,
        Generated = Other,
        Point,
        Line,
        Area
    }
    /// <summary>
    /// The underlying values are +1 and -1, so casting to int gives the sign, and
    /// default(MomentSide) is 0, which matches no named member.
    /// </summary>
    public enum MomentSide
    {
        MPlus = 1,
        MMinus = -1,
        Positive = MPlus,
        Plus = MPlus,
        Sagging = MPlus,
        SaggingCastellated = MPlus,
        Negative = MMinus,
        Minus = MMinus,
        Hogging = MMinus,
        HoggingWebOpening = MMinus,
        Negative_M_minus = MMinus,
        NegativeEffect = MMinus
    }
    public enum PsiKind
    {
        None,
        Psi0,
        Psi1,
        Psi2,
        Psi3
    }


    /// <summary>
    /// Each class value equals its class number, so a higher number is a worse class and an int 1
    /// to 4 can be cast directly. Automatic and Auto share 0 with Unknown.
    /// </summary>
    public enum SectionClassValue
    {
        Unknown = 0,
        Class1 = 1,
        Class2 = 2,
        Class3 = 3,
        Class4 = 4,
        Automatic = Unknown,
        Auto = Unknown
    }
    /// <summary>
    /// Unfavorable is value 0, so it is the default.
    /// </summary>
    public enum SignCase
    {
        Unfavorable,
        Favorable,
        Unfavourable = Unfavorable,
        Unfav = Unfavorable,
        Favourable = Favorable
    }
    /// <summary>
    /// Free through Simple take values 0 to 4. Roller, Y and XY alias Pinned rather than RollerKy,
    /// and Rotational and VM alias Fixed.
    /// </summary>
    public enum SupportType
    {
        Free,
        Pinned,
        Fixed,
        RollerKy,
        Simple,
        None = Free,
        Rotational = Fixed,
        VM = Fixed,
        V = Pinned,
        Hinge = Pinned,
        Roller = Pinned,
        Y = Pinned,
        XY = Pinned
    }

}
