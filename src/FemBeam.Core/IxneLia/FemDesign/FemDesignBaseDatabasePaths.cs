using System.IO;

namespace IxneLia.FemDesign
{
    /// <summary>
    /// The FEM-Design export reads its base material and section databases (loematerials.struxml,
    /// loesections.struxml) from the paths in its options; relative names that are not found from the
    /// working folder are taken from the connector's folder, where the databases ship.
    /// </summary>
    public static class FemDesignBaseDatabasePaths
    {
        public static void Apply(FemDesignExportOptions options, string connectorAssemblyPath)
        {
            if (options == null || string.IsNullOrWhiteSpace(connectorAssemblyPath))
                return;

            string directory = Path.GetDirectoryName(connectorAssemblyPath);
            options.BaseMaterialsStruxmlPath = Resolve(options.BaseMaterialsStruxmlPath, directory);
            options.BaseSectionsStruxmlPath = Resolve(options.BaseSectionsStruxmlPath, directory);
        }

        private static string Resolve(string configured, string directory)
        {
            if (string.IsNullOrWhiteSpace(configured) || Path.IsPathRooted(configured) || File.Exists(configured) ||
                string.IsNullOrWhiteSpace(directory))
            {
                return configured;
            }

            string candidate = Path.Combine(directory, configured);
            return File.Exists(candidate) ? candidate : configured;
        }
    }
}
