using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Generators
{
    /// <summary>
    /// Generates code into a project (a framework's "make" command, for example).
    /// </summary>
    public interface IPhpCodeGenerator
    {
        string Name { get; }

        string Description { get; }

        /// <summary>
        /// Group the generator is listed under.
        /// </summary>
        string Category { get; }

        /// <summary>
        /// The arguments the generator takes.
        /// </summary>
        IReadOnlyList<CodeGeneratorParameter> Parameters { get; }

        /// <summary>
        /// Runs the generator with the given arguments (by parameter name); <c>true</c> on success.
        /// </summary>
        bool Generate(IProject project, IDictionary<string, string> arguments);
    }

    /// <summary>
    /// A generator that runs a command line tool.
    /// </summary>
    public interface IPhpCodeGeneratorTask : IPhpCodeGenerator
    {
        /// <summary>The command.</summary>
        string Cmd { get; }

        /// <summary>The arguments of the command, with placeholders of the parameters.</summary>
        string[] CmdArgs { get; }
    }

    /// <summary>
    /// Provides the code generators available in a project (implemented by frameworks).
    /// </summary>
    public interface IPhpCodeGeneratorsProvider
    {
        IEnumerable<IPhpCodeGenerator> ResolveGenerators(IProject project);
    }
}
