/*
 * Declares three handlers, each bound by ProjectCommandAttribute to one command group GUID and its
 * IDs and limited by AppliesTo to projects with the PHP capability. Their behaviour comes entirely
 * from SupressCommandsBase, and Order(10) ranks them among other exports.
 */
using System.ComponentModel.Composition;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio;
using System.Collections.Immutable;

namespace Renvilia.VisualStudio.ProjectSystem.Input
{
    /// <summary>
    /// Dotnet project does not support rebuild.
    /// </summary>
    [ProjectCommand("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 893L)]
    [AppliesTo("PHP")]
    [Order(10)]
    class SupressRebuildCommand : SupressCommandsBase
    {

    }

    [ProjectCommand("{568ABDF7-D522-474D-9EED-34B5E5095BA5}", 8192L)]
    [AppliesTo("PHP")]
    [Order(10)]
    class SupressPackCommands : SupressCommandsBase
    {

    }

    [ProjectCommand("{160961B3-909D-4B28-9353-A1BEF587B4A6}", 256L, 289L, 290L)]
    [AppliesTo("PHP")]
    [Order(10)]
    class SupressCodeCleanupCommands : SupressCommandsBase
    {

    }
}
