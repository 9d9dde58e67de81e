/*
 * Holds one hook record and its tag list, with TagModel holding one tag; Params returns only the
 * tags named "param", and ToString shows name and type.
 */
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.WordPress
{
    class HookModel
    {
        public string name { get; set; }
        public string file { get; set; }
        public string[] aliases { get; set; }
        public string type { get; set; }
        public string description { get; set; }
        public string long_description { get; set; }
        public TagModel[] tags { get; set; }

        public override string ToString()
        {
            // For example, name "init" with type "action" gives "init (action)".
            return $"{name} ({type})";
        }

        public System.Collections.Generic.IEnumerable<TagModel> Params
        {
            get
            {
                // A null tags array would make Where throw, so null and empty both give an empty
                // sequence.
                if (tags == null || tags.Length == 0) return System.Linq.Enumerable.Empty<TagModel>();
                return tags.Where(t => t.name == "param");
            }
        }
    }

    class TagModel
    {
        public string name { get; set; }
        public string content { get; set; }
        public string type { get; set; }
        public string variable { get; set; }
    }
}
