using Renvilia.PHP.CodeSense.Completion;

namespace PHP.VisualStudio.Language.IntelliSense
{
    sealed partial class PhpCompletionSet
    {
        sealed partial class PhpCompletion
        {
            /// <summary>
            /// The completion of <paramref name="item"/> in <paramref name="list"/>: its node, display text and flags.
            /// </summary>
            public PhpCompletion(NodeItem item, PhpCompletionList list)
            {
                _node = item.Node;
                _list = list;
                NodeItemFlags = item.DisplayFlags;
                DisplayText = item.DisplayText;
            }
        }
    }
}
