// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: an ETABS model and the present units of the values given to it and read from it.
using System;

namespace ETABSv1
{
    public sealed class cSapModel
    {
        internal cSapModel()
        {
            File = new cFile(this);
            PointObj = new cPointObj(this);
            FrameObj = new cFrameObj(this);
            LoadPatterns = new cLoadPatterns(this);
            RespCombo = new cCombo(this);
            View = new cView();
            PropFrame = new cPropFrame(this);
            PropMaterial = new cPropMaterial(this);
            Analyze = new cAnalyze(this);
            DatabaseTables = new cDatabaseTables(this);
        }

        internal EtabsModelData Data { get; set; } = new EtabsModelData();
        internal string FilePath { get; set; }
        internal eForce Force { get; private set; } = eForce.kN;
        internal eLength Length { get; private set; } = eLength.m;
        internal eTemperature Temperature { get; private set; } = eTemperature.C;

        public cFile File { get; }
        public cPointObj PointObj { get; }
        public cFrameObj FrameObj { get; }
        public cLoadPatterns LoadPatterns { get; }
        public cCombo RespCombo { get; }
        public cView View { get; }
        public cPropFrame PropFrame { get; }
        public cPropMaterial PropMaterial { get; }
        public cAnalyze Analyze { get; }
        public cDatabaseTables DatabaseTables { get; }

        public int GetVersion(ref string version, ref double myVersionNumber)
        {
            // The version is fixed in this stub, whereas ETABS reports the version that is
            // installed.
            version = "22.0.0";
            myVersionNumber = 22.0;
            return 0;
        }

        /// <summary>Clears the model; the given unit set becomes the present units.</summary>
        public int InitializeNewModel(eUnits units)
        {
            // Only kip_in_F is accepted in this stub, whereas ETABS starts a new model in any of
            // its unit sets.
            if (units != eUnits.kip_in_F) return 1;
            Data = new EtabsModelData();
            FilePath = null;
            return SetPresentUnits_2(eForce.kip, eLength.inch, eTemperature.F);
        }

        public int SetPresentUnits_2(eForce forceUnits, eLength lengthUnits, eTemperature temperatureUnits)
        {
            if (!Enum.IsDefined(typeof(eForce), forceUnits) || !Enum.IsDefined(typeof(eLength), lengthUnits) || !Enum.IsDefined(typeof(eTemperature), temperatureUnits)) return 1;
            Force = forceUnits;
            Length = lengthUnits;
            Temperature = temperatureUnits;
            return 0;
        }

        public int GetPresentUnits_2(ref eForce forceUnits, ref eLength lengthUnits, ref eTemperature temperatureUnits)
        {
            forceUnits = Force;
            lengthUnits = Length;
            temperatureUnits = Temperature;
            return 0;
        }

        public int SetModelIsLocked(bool lockIt)
        {
            Data.Locked = lockIt;
            return 0;
        }

        /// <summary>Metres in one present length unit.</summary>
        internal double L
        {
            get { return Length == eLength.m ? 1.0 : Length == eLength.mm ? 0.001 : 0.0254; }
        }

        /// <summary>Kilonewtons in one present force unit.</summary>
        internal double F
        {
            get { return Force == eForce.kN ? 1.0 : 4.4482216152605; }
        }
    }
}
