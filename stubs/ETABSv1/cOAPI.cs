// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: an ETABS instance.
namespace ETABSv1
{
    public sealed class cOAPI
    {
        private readonly cSapModel _sapModel = new cSapModel();
        private bool _started;

        internal cOAPI(string programPath)
        {
            ProgramPath = programPath;
        }

        /// <summary>The ETABS program this instance was created from (null: the registered one).</summary>
        public string ProgramPath { get; }

        /// <summary>The model of a started instance.</summary>
        public cSapModel SapModel
        {
            get { return _started ? _sapModel : null; }
        }

        public int ApplicationStart()
        {
            _started = true;
            Helper.Started(this);
            return 0;
        }

        /// <summary>Ends the instance; with fileSave its model is first saved to its file (a model never saved has none: 1).</summary>
        public int ApplicationExit(bool fileSave)
        {
            if (!_started) return 1;
            if (fileSave && _sapModel.File.Save(string.Empty) != 0) return 1;
            _started = false;
            Helper.Exited(this);
            return 0;
        }
    }
}
