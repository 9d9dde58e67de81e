using System.ComponentModel.Composition;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio;
using System.Collections.Immutable;

namespace Renvilia.VisualStudio.ProjectSystem.Input
{
    /// <summary>
    /// Dotnet project does not support user secrets.
    /// </summary>
    [ProjectCommand("{9C5B3619-FD0B-467C-B06D-FBEB1496FB1A}", 1792L)]
    [AppliesTo("PHP")]
    [Order(1000)]
    class SupressManageUserSecretsCommands : SupressCommandsBase
    {
    }
}
