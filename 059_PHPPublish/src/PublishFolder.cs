/*
 * Builds the tree of folders and files to publish; each folder keeps its children in the order
 * they were added.
 */
using System.Collections.Generic;

namespace PHP.Publish
{
    /// <summary>
    /// Folder of the tree of items to publish; <see cref="RelativePath"/> is the URL below the
    /// publish root, with '/' separators and no leading '/'.
    /// </summary>
    class PublishFolder
    {
        private readonly List<PublishFolder> _folders = new List<PublishFolder>();
        private readonly List<PublishFileInfo> _files = new List<PublishFileInfo>();

        public string Name { get; }

        public string RelativePath { get; }

        public IReadOnlyList<PublishFolder> Folders => _folders;

        public IReadOnlyList<PublishFileInfo> Files => _files;

        public PublishFolder(string name, string relativePath)
        {
            this.Name = name;
            this.RelativePath = relativePath;
        }

        public PublishFolder AddFolder(string name)
        {
            // Child paths join with '/' and skip the separator at the root: under the root "" a
            // folder "css" gets "css", and under it "img" gets "css/img".
            var folder = new PublishFolder(name, RelativePath.Length == 0 ? name : RelativePath + "/" + name);
            _folders.Add(folder);
            return folder;
        }

        public PublishFolder AddFolderOrReturnExisting(string name)
        {
            // Names match ignoring case, so asking for "CSS" returns an existing "css". AddFolder
            // itself adds a duplicate each time it is called.
            return _folders.Find(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase)) ?? AddFolder(name);
        }

        public void AddFile(PublishFileInfo info)
        {
            _files.Add(info);
        }
    }
}
