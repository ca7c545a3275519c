/*
 * Plain data record: a field's display and inner names, its type and three flags.
 */
namespace Lorlevo.SPS2010.WebParts.BriroMex
{
    public class FieldInfo
    {
        public string FieldDisplayName;
        public string FieldInnerName;
        public string FieldType;
        public bool Filterable;
        public bool Hidden;
        public bool ExcludedFromQuery;
    }
}
