using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Library;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    /// <summary>
    /// Exposes what has been discovered about a Laravel project: container bindings, configuration,
    /// paths and model columns.
    /// </summary>
    public interface ILaravelFramework
    {
        /// <summary>
        /// Acquires IoC conteiner entry.
        /// </summary>
        /// <param name="serviceName">IoC key.</param>
        /// <param name="serviceClass">Name of the class of binding object.</param>
        /// <returns><b>True</b> if the requested key was successfully resolved.</returns>
        bool TryResolveServiceClass(string serviceName, out QualifiedName serviceClass);

        /// <summary>
        /// Acquires service definition.
        /// </summary>
        /// <param name="serviceName">IoC key.</param>
        /// <param name="serviceClass">Name of the class of binding object.</param>
        /// <param name="serviceAlias">Informal name under different key.</param>
        /// <returns><b>True</b> if the requested key was successfully resolved.</returns>
        bool TryResolveServiceDefinition(string serviceName, out QualifiedName serviceClass, out string serviceAlias);

        /// <summary>
        /// List of known IoC keys.
        /// </summary>
        IEnumerable<string> Services { get; }

        /// <summary>
        /// Gets Configuration value.
        /// </summary>
        /// <param name="key">Key of configuration item.</param>
        /// <param name="value">Value expression.</param>
        /// <returns><B>True</B> if the configuration item was found.</returns>
        bool TryGetConfigValue(string key, out IExpression value);

        /// <summary>
        /// List of known configuration item keys.
        /// </summary>
        IEnumerable<string> Configs { get; }

        /// <summary>
        /// List of roots of important paths.
        /// </summary>
        IEnumerable<LaravelPathData> Paths { get; }

        /// <summary>
        /// List of known attributes of a model.
        /// </summary>
        /// <param name="modelQN">Qualified name of a model class.</param>
        bool TryGetModelAttributes(QualifiedName modelQN, out IReadOnlyList<(string column, string type)> attributes);

        /// <summary>
        /// Takes a path together with the text content of an IDE helper JSON file; the result
        /// reports whether the content was taken in.
        /// </summary>
        bool AddIdeJson(string path, string content);
    }
}
