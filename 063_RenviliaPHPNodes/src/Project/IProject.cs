using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Nodes.Project
{
    /// <summary>
    /// A folder with PHP code and its settings.
    /// </summary>
    public interface IProjectFolder
    {
        string ProjectName { get; }

        /// <summary>
        /// Full path of the root directory.
        /// </summary>
        string ProjectDir { get; }

        /// <summary>
        /// The project settings, or <c>null</c>.
        /// </summary>
        IProjectSettingsStorage Settings { get; }

        /// <summary>
        /// The frameworks found in the project.
        /// </summary>
        ObservableCollection<IPhpFramework> Frameworks { get; }
    }

    /// <summary>
    /// A set of declarations that may refer to other sets: a library, or a project with its
    /// references.
    /// </summary>
    public interface IReference : INodesCollection
    {
        /// <summary>
        /// The references of this one, never <c>null</c>.
        /// </summary>
        IReference[] References { get; }
    }

    /// <summary>
    /// A PHP project: its files, its references and its environment.
    /// </summary>
    public interface IProject : IProjectFolder, IReference
    {
        /// <summary>
        /// Declarations of the project and its references.
        /// </summary>
        INodesCollection Tables { get; }

        IEnumerable<IFileInfo> Files { get; }

        int FilesCount { get; }

        /// <summary>
        /// The PHP environment the project runs in, or <c>null</c>.
        /// </summary>
        IPhpEnvironment Environment { get; }

        /// <summary>
        /// Gets a service of the project, or <c>default</c>.
        /// </summary>
        T GetService<T>();

        event EventHandler<FileUpdatedEventArgs> FileUpdated;

        event EventHandler<FileRemovedEventArgs> FileRemoved;

        event EventHandler<EnvironmentChangedEventArgs> EnvironmentChanged;

        event EventHandler Closed;
    }

    /// <summary>
    /// A project made of the files of a PHAR archive.
    /// </summary>
    public interface IPharProject : IProject
    {
        /// <summary>
        /// Content of the entry at <paramref name="path"/> inside the archive, or <c>null</c>.
        /// </summary>
        string GetPharEntryContent(string path);

        /// <summary>
        /// Full path of the archive.
        /// </summary>
        string PharFilePath { get; }

        /// <summary>
        /// Compression of the archive, or <c>null</c>.
        /// </summary>
        string PharCompression { get; }

        /// <summary>
        /// Kind and value of the signature of the archive.
        /// </summary>
        KeyValuePair<string, string> PharSignature { get; }

        /// <summary>
        /// Metadata of the archive, or <c>null</c>.
        /// </summary>
        IDictionary<string, string> PharMetadata { get; }
    }

    /// <summary>
    /// A parsed PHP file and its declarations.
    /// </summary>
    public interface IFileInfo
    {
        /// <summary>
        /// Full path of the file.
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// The syntax tree of the file.
        /// </summary>
        GlobalCode Ast { get; }

        IFunctionNode[] Functions { get; }

        IConstantNode[] Constants { get; }

        ITypeNode[] Types { get; }

        /// <summary>
        /// The project of the file, or <c>null</c>.
        /// </summary>
        IProject Project { get; }
    }

    /// <summary>
    /// Key of a project property.
    /// </summary>
    public interface IPropertyKey
    {
        /// <summary>
        /// Unique name of the property; compared without case.
        /// </summary>
        string Key { get; }

        string Description { get; }

        /// <summary>
        /// Throws <see cref="ArgumentException"/> if <paramref name="value"/> is not valid for the property.
        /// </summary>
        void ThrowIfInvalid(object value);
    }

    /// <summary>
    /// Storage of the project properties.
    /// </summary>
    public interface IProjectSettingsStorage
    {
        /// <summary>
        /// Gets the value, or the default value of the key if it is not set.
        /// </summary>
        T GetProperty<T>(PropertyKey<T> key);

        /// <summary>
        /// Sets the value; <paramref name="user"/> stores it in the user settings.
        /// </summary>
        void SetProperty<T>(PropertyKey<T> key, T value, bool user = false);

        void RemoveProperty(IPropertyKey key);

        event EventHandler<ProjectPropertyChangedEventArgs> PropertyChanged;
    }

    /// <summary>
    /// A framework hooked into a project.
    /// </summary>
    public interface IPhpFrameworkProjectSession
    {
        IProject Project { get; }

        /// <summary>
        /// Data the framework keeps for the project.
        /// </summary>
        object Custom { get; set; }

        /// <summary>
        /// Raised after a file of the project is analysed.
        /// </summary>
        event EventHandler<SourceFileAnalysedEventArgs> SourceFileAnalysed;

        /// <summary>
        /// Calls <paramref name="callback"/> after each file of the project is analysed.
        /// </summary>
        void RegisterOnSourceFileAnalysed(Action<IFileInfo> callback);

        /// <summary>
        /// Writes a message to the project's log.
        /// </summary>
        /// <summary>
        /// Whether the framework hooked nothing into the session (no <see cref="Custom"/> data, no callbacks),
        /// so the project need not keep it.
        /// </summary>
        bool IsEmpty { get; }

        void LogMessage(string message);
    }
}
