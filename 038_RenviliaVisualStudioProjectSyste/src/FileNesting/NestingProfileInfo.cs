/*
 * Immutable pair of a nesting profile's display name and file path, handed to the project system
 * as one INestingProfileInfo entry by the profile providers.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.FileNesting;

namespace Renvilia.VisualStudio.ProjectSystem.FileNesting
{
    internal class NestingProfileInfo : INestingProfileInfo
    {
        public NestingProfileInfo(string path, string name)
        {
            this.Name = name;
            this.Path = path;
        }

        public string Name { get; }

        public string Path { get; }
    }
}
