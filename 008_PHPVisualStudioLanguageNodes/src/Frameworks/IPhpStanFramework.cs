/*
 * Returns a PHPStan configuration context for a directory path given as characters.
 */
using System;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    public interface IPhpStanFramework
    {
        IPhpStanConfigurationContext GetContext(ReadOnlyMemory<char> dir);
    }
}
