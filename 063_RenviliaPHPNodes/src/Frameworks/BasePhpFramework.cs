/*
 * Base class that implements every IPhpFramework member explicitly with inert values: the type
 * name as the name, empty strings and arrays, no icon, and no project creation. Because the
 * implementations are explicit, callers reach them only through the interface.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.Frameworks
{
    /// <summary>
    /// Common base for custom PHP framework support.
    /// </summary>
    public abstract class BasePhpFramework: IPhpFramework, IEquatable<IPhpFramework>
    {
        /// <summary>
        /// Reports the runtime type name, so a subclass named LaravelFramework reports
        /// "LaravelFramework".
        /// </summary>
        string IPhpFramework.Name => this.GetType().Name;
        string IPhpFramework.Vendor => string.Empty;
        string IPhpFramework.Url => string.Empty;
        string IPhpFramework.Description => string.Empty;
        object IPhpFramework.IconImage => null;
        string[] IPhpFramework.PhpFileExtensions => EmptyArray<string>.Instance;
        IPhpFrameworkRequirement[] IPhpFramework.Requirements => EmptyArray<IPhpFrameworkRequirement>.Instance;
        IEnumerable<IPropertyKey> IPhpFramework.UsedProjectProperties => EmptyArray<IPropertyKey>.Instance;
        bool IPhpFramework.CanCreateNewProject => false;

        void IPhpFramework.HookProject(IPhpFrameworkProjectSession session) { }
        /// <summary>
        /// Throws NotSupportedException, consistent with CanCreateNewProject returning false.
        /// </summary>
        Task IPhpFramework.CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken) => throw new NotSupportedException();

        /// <summary>
        /// Equality compares exact runtime types; a null argument yields a null type, which never
        /// equals this type, so the result is false.
        /// </summary>
        bool IEquatable<IPhpFramework>.Equals(IPhpFramework other) => other?.GetType() == this.GetType();
    }
}
