using System.ComponentModel;
using FemBeam.CoreModel;

/// <summary>
/// One row of the supports table: position along the beam [m], support type, interior or end support,
/// and, for an elastic support, its vertical stiffness Kz [kN/m] and, at a fixed end, its rotational
/// stiffness Kr [kN·m/rad]. The callers name it in the global namespace (global::SupportInput).
/// </summary>
public class SupportInput : INotifyPropertyChanged
{
    private double _x;
    private SupportType _type;
    private bool _isInterior;
    private bool _isElastic;
    private double _kz;
    private double _kr;

    public event PropertyChangedEventHandler PropertyChanged;

    public double X
    {
        get { return _x; }
        set { _x = value; OnPropertyChanged(nameof(X)); }
    }

    /// <summary>Setting the type (even to the same value) refreshes what the row allows.</summary>
    public SupportType Type
    {
        get { return _type; }
        set
        {
            _type = value;
            OnPropertyChanged(nameof(Type));
            OnAllowedChanged();
        }
    }

    /// <summary>Setting it (even to the same value) refreshes what the row allows.</summary>
    public bool IsInterior
    {
        get { return _isInterior; }
        set
        {
            _isInterior = value;
            OnPropertyChanged(nameof(IsInterior));
            OnAllowedChanged();
        }
    }

    public bool IsElastic
    {
        get { return _isElastic; }
        set
        {
            _isElastic = value;
            OnPropertyChanged(nameof(IsElastic));
            OnAllowedChanged();
        }
    }

    /// <summary>Vertical spring stiffness [kN/m].</summary>
    public double Kz
    {
        get { return _kz; }
        set { _kz = value; OnPropertyChanged(nameof(Kz)); }
    }

    /// <summary>Rotational spring stiffness [kN·m/rad].</summary>
    public double Kr
    {
        get { return _kr; }
        set { _kr = value; OnPropertyChanged(nameof(Kr)); }
    }

    /// <summary>A support can be made elastic unless it is free (or a plain simple support).</summary>
    public bool CanUseElastic
    {
        get { return Type != SupportType.None && Type != SupportType.Simple; }
    }

    /// <summary>Kz applies to an elastic support.</summary>
    public bool CanUseVerticalSpring
    {
        get { return CanUseElastic && IsElastic; }
    }

    /// <summary>Kr applies only to an elastic fixed end support; interior springs are vertical only.</summary>
    public bool CanUseRotationalSpring
    {
        get { return CanUseVerticalSpring && !IsInterior && Type == SupportType.Fixed; }
    }

    private void OnAllowedChanged()
    {
        OnPropertyChanged(nameof(CanUseElastic));
        OnPropertyChanged(nameof(CanUseVerticalSpring));
        OnPropertyChanged(nameof(CanUseRotationalSpring));
    }

    private void OnPropertyChanged(string name)
    {
        PropertyChangedEventHandler handler = PropertyChanged;
        if (handler != null)
            handler(this, new PropertyChangedEventArgs(name));
    }
}
