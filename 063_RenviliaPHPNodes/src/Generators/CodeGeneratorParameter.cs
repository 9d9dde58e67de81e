using System;

namespace Renvilia.PHP.Nodes.Generators
{
    /// <summary>
    /// default(CodeGeneratorParameter) skips the constructor, leaving Name and Type null.
    /// </summary>
    public readonly struct CodeGeneratorParameter
    {
        /// <summary>
        /// Name of the parameter. Not empty nor <c>null</c>.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Optional description. Should not end with <c>.</c>.
        /// </summary>
        public string Description { get; }
        /// <summary>
        /// Type name. Used for optional type hinting and required conversion. Not empty nor <c>null</c>.
        /// </summary>
        public string Type { get; }
        /// <summary>
        /// Whether the parameter is optional.
        /// </summary>
        public bool Optional { get; }
        /// <summary>
        /// Whether the parameter is internal and should not be used. Like <c>page</c> template.
        /// </summary>
        public bool Internal { get; }

        /// <summary>
        /// Name and type throw on null. The description may be null and is stored as given.
        /// </summary>
        public CodeGeneratorParameter(string name, string description, string type, bool optional = false, bool @internal = false)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Description = description;
            Type = type ?? throw new ArgumentNullException(nameof(type));
            Optional = optional;
            Internal = @internal;
        }
    }
}
