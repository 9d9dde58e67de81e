using System;

namespace Renvilia.PHP.Nodes.Project
{
    /// <summary>
    /// Neither the file nor the code is checked for null, and both stay settable after
    /// construction.
    /// </summary>
    public class FileUpdatedEventArgs : EventArgs
    {
        public IFileInfo FileInfo { get; set; }
        public string Code { get; set; }

        public FileUpdatedEventArgs(IFileInfo finfo, string code)
        {
            FileInfo = finfo;
            Code = code;
        }
    }

    /// <summary>
    /// The name is stored apart from the removed node. Neither is checked, and both are read-only
    /// once built.
    /// </summary>
    public class FileRemovedEventArgs : EventArgs
    {
        public FileRemovedEventArgs(string fname, IFileInfo removednode)
        {
            FileName = fname;
            RemovedNode = removednode;
        }

        public string FileName { get; }

        public IFileInfo RemovedNode { get; }
    }

    /// <summary>
    /// Notifies the <see cref="IProject"/> have changed.
    /// </summary>
    public class ProjectPropertyChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Key of the property that have changed.
        /// </summary>
        public IPropertyKey PropertyKey { get; set; }

        /// <summary>
        /// Whether to raise property change event for settings stored in user .php.json instead of .php.json file.
        /// </summary>
        public bool UserScope { get; set; }

        /// <summary>
        /// Initializes the instance of <see cref="ProjectPropertyChangedEventArgs"/>.
        /// </summary>
        /// <param name="key">Key of the property that have changed.</param>
        public ProjectPropertyChangedEventArgs(IPropertyKey key, bool user)
        {
            // The key is not checked. `user` selects the user settings file scope instead of the
            // shared one.
            PropertyKey = key;
            UserScope = user;
        }
    }
}
