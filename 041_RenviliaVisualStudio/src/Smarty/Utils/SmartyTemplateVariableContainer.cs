using Renvilia.PHP.Nodes;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Smarty.Utils
{
    /// <summary>
    /// Stores variables defined with {assign} tag. They are stored to access them from
    /// other .php or .tpl file. By default, templates don't know about php variables and
    /// viceversa. But Smarty offers mechanism to define variables from template files.
    /// </summary>
    public class SmartyTemplateVariableContainer
    {
        /// <summary>
        /// Keys are variable names. The first node added for a name is kept, and later duplicates
        /// are ignored.
        /// </summary>
        private Dictionary<string, INode> _variables = new Dictionary<string, INode>();

        public Dictionary<string, INode> Variables => _variables;

        public void ClearVariables() => _variables.Clear();

        public void AddVariable(string text, INode node)
        {
            // Duplicates are skipped silently, so a later {assign} never replaces an earlier one
            // until ClearVariables.
            if (!_variables.ContainsKey(text))
            {
                _variables.Add(text, node);
            }
        }

        public bool TryGetVariable(string text, out INode node) => _variables.TryGetValue(text, out node);
    }
}
