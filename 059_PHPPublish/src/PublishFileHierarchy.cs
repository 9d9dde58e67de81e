namespace PHP.Publish {
using System.Collections;
using System.Collections.Generic;

using EnvDTE;

internal interface IPublishFileInfo {
	string Name { get; } // display name for visual elements
	string FullPath { get; } // full path to the file
	/// <summary>
	/// Implementations must keep this a valid URL with no leading '/', so it can be joined to a
	/// server base path.
	/// </summary>
	string RelativePath { get; } // relative URL to the file (may differ from FullPath), always a valid URL and without leading '/'
	bool IsFolder { get; } // true only for folder
}

internal interface IPublishFolderInfo : IPublishFileInfo {
	bool HasChildren { get; }
	bool IsRootFolder { get; }
	/// <summary>
	/// Only direct children are listed; a full tree walk has to recurse through Folders.
	/// </summary>
	IEnumerable<IPublishFileInfo> Files { get; } // non-recusive immediate children files
	IEnumerable<IPublishFolderInfo> Folders { get; } // non-recursive immediate children folders
}
}
