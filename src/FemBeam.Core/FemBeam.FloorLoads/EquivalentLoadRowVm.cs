using System.ComponentModel;

namespace FemBeam.FloorLoads
{
    /// <summary>
    /// One row of the floor editor's equivalent-load table: a point load [kN] or a distributed load
    /// [kN/m] on the main beam, the floor object it comes from, and whether that object is selected.
    /// </summary>
    public sealed class EquivalentLoadRowVm : INotifyPropertyChanged
    {
        private bool _isHighlighted;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Load type: G, Q or S.</summary>
        public string Type { get; set; }
        public int TypeSortKey { get; set; }
        public int SourceSortKey { get; set; }

        /// <summary>The slab, line load, area load or point load the row comes from.</summary>
        public object SourceObject { get; set; }
        public string SourceType { get; set; }
        public string SourceName { get; set; }

        /// <summary>Point, UDL, Triangular or Trapezoid.</summary>
        public string Shape { get; set; }
        public double X0_m { get; set; }
        public double X1_m { get; set; }
        public double W0_kNpm { get; set; }
        public double W1_kNpm { get; set; }
        public double P_kN { get; set; }

        public string Side { get; set; }
        public string Transfer { get; set; }
        public string Note { get; set; }

        /// <summary>The group of the table's "by load type" view.</summary>
        public string TypeGroupName
        {
            get { return Type; }
        }

        /// <summary>The group of the table's "by load object" view: the source's kind and name.</summary>
        public string SourceGroupName
        {
            get { return SourceType + ": " + SourceName; }
        }

        /// <summary>The station the rows of a group are ordered by.</summary>
        public double X0Sort
        {
            get { return X0_m; }
        }

        public bool IsHighlighted
        {
            get { return _isHighlighted; }
            set
            {
                if (_isHighlighted == value)
                    return;

                _isHighlighted = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(nameof(IsHighlighted)));
            }
        }
    }
}
