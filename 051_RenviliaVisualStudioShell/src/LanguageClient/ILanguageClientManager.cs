using System;
using System.Runtime.InteropServices;
using PHP.VisualStudio.Language.Immutable;

namespace Renvilia.VisualStudio.Shell.LanguageClient
{
    /// <summary>
    /// The language servers of the IDE, offered as a service; calls go through <see cref="LanguageClientExtensions"/>.
    /// </summary>
    [Guid(Constants.LanguageClientManagerGuidString)]
    public interface ILanguageClientManager : IDisposable
    {
    }
}
