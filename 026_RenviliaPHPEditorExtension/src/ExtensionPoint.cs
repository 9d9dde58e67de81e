using System;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Editor.Extension
{
    /// <summary>
    /// Describes php editor extension.
    /// </summary>
    [Flags]
    public enum ExtensionType
    {
        /// <summary>
        /// Bit flags that can be combined: a class implementing both code sense and blocks has Type
        /// 5.
        /// </summary>
        None = 0,
        IEditorBlocks = 1,
        IEditorClassifier = 2,
        IPhpEditorCodeSense = 4,
        IPhpEditorValidator = 8,
        IPhpEditorSnippets = 16,

        /// <summary>
        /// Word colours come from classifiers; block triggers come from block splitters.
        /// </summary>
        Colors = IEditorClassifier,
        Triggers = IEditorBlocks,
    }
}

namespace Renvilia.PHP.Editor.Extension.PhpProxy
{
    /// <summary>
    /// Represents a class in the editor that implements one of the editor extensions.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ClassName} : {Type}")]
    internal sealed class ExtensionPoint
    {
        /// <summary>
        /// File containing the <see cref="ClassName"/> definition.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Type name of the extension implementation..
        /// </summary>
        public QualifiedName ClassName { get; set; }

        /// <summary>
        /// One of the extensions implemented by the <see cref="ClassName"/>.
        /// </summary>
        public ExtensionType Type { get; set; }
    }
}

namespace Renvilia.PHP.Editor.Extension
{
    /// <summary>
    /// Provides notifications about registered and unregistered editor extensions.
    /// </summary>
    public interface IPhpExtensionManager
    {
        /// <summary>
        /// Raised synchronously from project file update and removal events.
        /// </summary>
        event EventHandler<ExtensionChangedEventArgs> ExtensionAdded;
        event EventHandler<ExtensionChangedEventArgs> ExtensionRemoved;
    }
}
