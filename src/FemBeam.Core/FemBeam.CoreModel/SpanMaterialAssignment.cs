/*
 * Records which material a span uses, either following the project default or chosen by the user.
 * Both setters store the key and name and differ only in the flag they set.
 */
namespace FemBeam.CoreModel
{
    /// <summary>Material of one span: the project default material or an explicitly chosen one.</summary>
    public class SpanMaterialAssignment
    {
        /// <summary>
        /// A new assignment follows the project default until SetExplicit is called.
        /// </summary>
        public bool UseProjectDefault { get; set; } = true;
        public string MaterialKey { get; set; }
        public string MaterialName { get; set; }

        public void SetProjectDefault(string materialKey, string materialName)
        {
            UseProjectDefault = true;
            MaterialKey = materialKey;
            MaterialName = materialName;
        }

        public void SetExplicit(string materialKey, string materialName)
        {
            UseProjectDefault = false;
            MaterialKey = materialKey;
            MaterialName = materialName;
        }

        public SpanMaterialAssignment Clone()
        {
            return new SpanMaterialAssignment
            {
                UseProjectDefault = UseProjectDefault,
                MaterialKey = MaterialKey,
                MaterialName = MaterialName
            };
        }
    }
}
