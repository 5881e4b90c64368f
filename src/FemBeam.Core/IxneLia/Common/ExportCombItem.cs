/*
 * One load case of a combination, with the factor that scales it.
 */
namespace IxneLia.Common
{
    public sealed class ExportCombItem
    {
        public string LoadCaseName { get; set; }
        public double Factor { get; set; }
    }
}
