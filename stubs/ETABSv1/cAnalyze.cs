// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: the analysis. ETABS saves the model before it analyses it, and refuses a model never saved;
// the stand-in has no solver, so after saving it calculates nothing.
namespace ETABSv1
{
    public sealed class cAnalyze
    {
        private readonly cSapModel _model;

        internal cAnalyze(cSapModel model)
        {
            _model = model;
        }

        public int RunAnalysis()
        {
            return _model.File.Save(string.Empty);
        }
    }
}
