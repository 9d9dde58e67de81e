/*
 * Lets a framework write its data into library node content.
 */
using PHP.VisualStudio.Language.Nodes.Builtin;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    internal interface ISerializablePhpFramework
    {
        void SerializeTo(LibraryNodeContent content);
    }
}
