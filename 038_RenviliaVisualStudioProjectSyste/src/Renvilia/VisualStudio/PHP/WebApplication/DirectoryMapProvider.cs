/*
 * Base class for mapping a remote server path to local project folders. The constructor computes
 * the local root as the project directory, joined with the web root when one is set and stripped
 * of any trailing separator, and stores it for subclasses. Both factory methods return a manual
 * mapper when the mapping provider returns data. Otherwise they fall back to general folder
 * matching, which Create wraps in a reference mapper.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.ProjectSystem;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;

using PHP.VisualStudio.Debugger;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
	/// <summary>
	/// Class which provides mapping functionality for web server and local file system.
	/// </summary>
	internal abstract class DirectoryMapProvider : IDirectoryMapProvider
	{
		protected readonly IProjectFolder _project;
		protected readonly string _projectFolder;

		public DirectoryMapProvider(IProjectFolder project)
		{
			this._project = project;
			var projectFolder = project.ProjectDir;
			var webFolder = project.GetWebRoot();
			if (!String.IsNullOrEmpty(webFolder))
			{
				projectFolder = Path.Combine(projectFolder, webFolder);
			}

			// With project directory C:\p and web root "www" this gives C:\p\www; with no web root
			// it stays C:\p.
			this._projectFolder = Microsoft.VisualStudioTools.CommonUtils.TrimEndSeparator(projectFolder);
		}

		protected static string RemoveFilePrefix(string remotePath)
		{
			const string filePrefix = "file://";
			if (remotePath.StartsWith(filePrefix))
			{
				remotePath = remotePath.Substring(filePrefix.Length, remotePath.Length - filePrefix.Length);
			}

			return remotePath;
		}

		protected static string NormalizeSlashes(string path)
		{
			return path.Replace("\\", "/");
		}

		public static DirectoryMapProvider Create(IProject project, IPathMappingProvider mappingProvider)
		{
			var mappingData = mappingProvider.GetPathMapping();
			if (mappingData != null)
				return new ManualMapProvider(project, mappingData);

			// Without manual mapping data, the general matcher is created first and then handed to
			// the reference mapper.
			var generalProvider = new GeneralDirectoryMapProvider(project);
			return new ReferenceMapProvider(project, generalProvider);
		}

		public static DirectoryMapProvider CreateFromProjectFolder(IProjectFolder project, IPathMappingProvider mappingProvider)
		{
			var mappingData = mappingProvider.GetPathMapping();
			if (mappingData != null)
				return new ManualMapProvider(project, mappingData);

			return new GeneralDirectoryMapProvider(project);
		}

		/// <summary>
		/// When implemented mapp remote path to the local file system.
		/// When not possible return null.
		/// </summary>
		/// <param name="remotePath">Path from the server.</param>
		public abstract IReadOnlyList<DirectoryMap> GetMapping(string remotePath);
	}
}
