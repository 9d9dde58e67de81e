/*
 * Holds one string and ten list properties, with no logic of its own. CompletionModel carries a
 * list of these as its conditions. Any list that is never set stays null, and parameters is the
 * only list of integers.
 */
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    internal sealed class ConditionModel
    {
        public string place { get; set; }
        public List<string> keys { get; set; }
        public List<string> functionNames { get; set; }
        public List<string> functionFqn { get; set; }
        public List<int> parameters { get; set; }
        public List<string> parameterNames { get; set; }
        public List<string> classNames { get; set; }
        public List<string> classFqn { get; set; }
        public List<string> methodNames { get; set; }
        public List<string> newClassNames { get; set; }
        public List<string> newClassFqn { get; set; }
    }
}
