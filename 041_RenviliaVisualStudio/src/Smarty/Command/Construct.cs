/*
 * Describes one Smarty block snippet: the keyword it expands, the parameter text placed after that
 * keyword, and whether a closing tag follows. End and Complete read the project's delimiters on
 * every access, starting from "{" and "}" before GetSmartyDelimiters is called.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Smarty.Utils;
using System;


namespace Renvilia.VisualStudio.Smarty.Command
{
    internal struct Construct
    {
        private bool _isPair;
        private IProject _project;

        public readonly string Keyword;
        public readonly string Params;
        public readonly int CaretOffset;

        /// <summary>
        /// Empty for single tags such as include; otherwise the closing tag, such as "{/if}".
        /// </summary>
        public string End
        {
            get
            {
                var start = "{";
                var end = "}";
                SmartyUtils.GetSmartyDelimiters(_project, ref start, ref end);
                // For a pair with default delimiters, keyword "foreach" gives "{/foreach}".
                return _isPair ? (start + "/" + Keyword + end) : string.Empty;
            }
        }

        /// <summary>
        /// Example with default delimiters: keyword "if", params " $name == 'name'" gives " $name
        /// == 'name'}{/if}".
        /// </summary>
        public string Complete
        {
            get
            {
                var start = "{";
                var end = "}";
                SmartyUtils.GetSmartyDelimiters(_project, ref start, ref end);
                // Starts with the parameters rather than a delimiter and keyword because the
                // keyword is already in the buffer; for the non-pair "include" with ' file=""'
                // this gives ' file=""}'.
                return Params + end + End;
            }
        }

        public Construct(string construct, string parameters, IProject project, int caretOffset = 0, bool isPair = true)
        {
            SmartyUtils.ThrowIfNull(construct, "construct");
            SmartyUtils.ThrowIfNull(parameters, "parameters");
            SmartyUtils.ThrowIfNull(project, "project");

            Keyword = construct;
            Params = parameters;
            _isPair = isPair;
            CaretOffset = caretOffset;
            _project = project;
        }

        public bool IsCompatible(string name)
        {
            // Case-insensitive ordinal match, so "IF" matches "if"; null or empty names never
            // match.
            return !string.IsNullOrEmpty(name) && Keyword.Equals(name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
