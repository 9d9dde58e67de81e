using System.ComponentModel.Composition;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio;
using System.Collections.Immutable;

namespace Renvilia.VisualStudio.ProjectSystem.Input
{
    /// <summary>
    /// Dotnet project does not support nuget.
    /// </summary>
    //NuGet Commands
    //{25fd982b-8cae-4cbd-a440-e03ffccde106} 0x100: Dotnet Project main menu > cmdidProjectNugetPackage
    [ProjectCommand("{25FD982B-8CAE-4CBD-A440-E03FFCCDE106}", 0x100L)]
    [AppliesTo("PHP")]
    [Order(10)]
    class SupressNugetCommands : SupressCommandsBase
    {
    }
}
