/*
 * Event data holding one IFileInfo, stored by the constructor as given, including null, and
 * read-only afterwards.
 */
using System;

using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Frameworks
{
    public class SourceFileAnalysedEventArgs : EventArgs
    {
        public SourceFileAnalysedEventArgs(IFileInfo file)
        {
            SourceFile = file;
        }
        public IFileInfo SourceFile { get; }
    }
}
