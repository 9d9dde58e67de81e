/*
 * Registers Twig as a PHP framework that cannot create new projects and declares no file
 * extensions, requirements, environments or project properties. It also exposes the
 * Twig_Environment class name that other code uses to detect Twig in a project. HookProject
 * attaches to a project session: it subscribes TwigVariableProvider.SourceFileAnalysed to later
 * analysis events, then runs that handler once for each file already in the project. This way,
 * files analysed before the hook still contribute their Twig variables.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser.FilterInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.VisualStudio.Twig.Analysis;

namespace Renvilia.VisualStudio.Twig.Frameworks
{
    /// <summary>
    /// Framework for Twig - template engine.
    /// </summary>
    internal class TwigFramework : IPhpFramework, IEquatable<IPhpFramework>
    {
        const string _name = "Twig";

        public const string TwigEnvironment = "Twig_Environment";

        /// <summary>
        /// Built from the bare class name. TwigFrameworks.IsTwigPresent looks this class up in the
        /// project's tables to decide whether Twig is present.
        /// </summary>
        public static readonly QualifiedName TwigEnvironmentClass = new QualifiedName(new Name(TwigEnvironment));

        #region IPhpFramework

        public bool CanCreateNewProject => false;

        public object IconImage => null;

        public string Name => _name;

        public string[] PhpFileExtensions => Array.Empty<string>();

        public IPhpFrameworkRequirement[] Requirements => null;

        public IEnumerable<PhpEnvironmentId> SupportedEnvironments => Enumerable.Empty<PhpEnvironmentId>();

        public string Url => "https://twig.symfony.com/";

        public IEnumerable<IPropertyKey> UsedProjectProperties => Enumerable.Empty<IPropertyKey>();

        public string Vendor => _name;

        public string Description => null;

        public Task CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken)
        {
            return null;
        }

        /// <summary>
        /// Frameworks are equal when their names match, compared with the ordinal, case-sensitive
        /// string Equals.
        /// </summary>
        public bool Equals(IPhpFramework other)
        {
            return Name.Equals(other.Name);
        }

        public void HookProject(IPhpFrameworkProjectSession session)
        {
            // A session without a project gets no subscription and no replay.
            if (session.Project != null)
            {
                session
                    .SourceFileAnalysed += TwigVariableProvider.SourceFileAnalysed;
                foreach (var file in session.Project.Files)
                {
                    TwigVariableProvider.SourceFileAnalysed(session, new SourceFileAnalysedEventArgs(file));
                }
            }
        }

        #endregion
    }
}
