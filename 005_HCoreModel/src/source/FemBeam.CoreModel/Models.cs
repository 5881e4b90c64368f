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

    public enum CombinationLimitState
    {
        Unknown,
        ULS,
        ALS,
        SLS_Characteristic,
        SLS_Frequent,
        SLS_QuasiPermanent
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
    public enum LoadType
    {
        G,  // 自重・常時荷重
        Q,  // 積載・変動荷重
        S   // 積雪荷重
    }
    public enum MomentSide
    {
        MPlus = 1,
        MMinus = -1
    }
    public enum PsiKind
    {
        None,
        Psi0,
        Psi1,
        Psi2
    }


    public enum SectionClassValue
    {
        Unknown = 0,
        Class1 = 1,
        Class2 = 2,
        Class3 = 3,
        Class4 = 4
    }
    public enum SignCase
    {
        Unfavorable,
        Favorable
    }
    public enum SupportType
    {
        Free,
        Pinned,
        Fixed
    }

}
