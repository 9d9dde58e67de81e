/*
 * Maps a remote path to the local root by looking for its segments on disk. CreateMapping splits
 * the path on '/', skips leading empty segments and starts the recursive search. The shared field
 * _remoteProjectPart records the last remote segment skipped as lying above the site. The remote
 * prefix up to that segment is paired with the local root; if no match is found, GetMapping logs a
 * message and returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Renvilia.PHP.Nodes.Project;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;

using PHP.Project;
using PHP.VisualStudio.Debugger;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
	internal class GeneralDirectoryMapProvider : DirectoryMapProvider
	{
		/// <summary>
		/// Reset by CreateMapping before each search, so calls on one instance must not overlap.
		/// </summary>
		int _remoteProjectPart;

		internal GeneralDirectoryMapProvider(IProjectFolder project) : base(project)
		{
		}

		/// <summary>
		/// The last segment must be an existing file inside the project. Earlier segments must be
		/// project directories whose remainder also matches. Otherwise the segment is recorded as
		/// skipped and the next one is tried at the same local level. For example, with local root
		/// C:/p/www and remote /var/www/index.php, "var" and "www" are skipped and index.php is
		/// found, leaving _remoteProjectPart at 2.
		/// </summary>
		bool TryMapRootFolder(string actual, int part, string[] remote)
		{
			string path = actual + '/' + remote[part];
			if (part == remote.Length - 1)
			{
				// We are at the end of the remote path.
				if (File.Exists(path) && FileExistsInProject(path))
					return true;

				return false;
			}

			if (Directory.Exists(path) && DirectoryExistsInProject(path) && TryMapRootFolder(path, part + 1, remote))
			{
				return true;
			}

			// Just continue testing, this root folder may be wider than the site.
			_remoteProjectPart = part;
			return TryMapRootFolder(actual, part + 1, remote);
		}

		bool FileExistsInProject(string path)
		{
			// Because path is absolute, Path.Combine returns it unchanged, and the prefix test
			// stops files outside the project directory from counting.
			var fullPath = Path.Combine(_project.ProjectDir, Microsoft.VisualStudioTools.CommonUtils.NormalizePath(path));
			return fullPath.StartsWith(_project.ProjectDir + Path.DirectorySeparatorChar) && File.Exists(fullPath);
		}

		bool DirectoryExistsInProject(string path)
		{
			var fullPath = Path.Combine(_project.ProjectDir, Microsoft.VisualStudioTools.CommonUtils.NormalizeDirectoryPath(path));
			return fullPath.StartsWith(_project.ProjectDir) && Directory.Exists(fullPath);
		}

		public override IReadOnlyList<DirectoryMap> GetMapping(string remotePath)
		{
			var mapping = CreateMapping(remotePath);
			if (mapping != null)
			{
				return new[] { mapping.Value };
			}

			// Initialize with full path in case exception happens, end user will see full path.
			string localDirectory = remotePath;
			try
			{
				localDirectory = Path.GetFileName(remotePath);
			}
			catch { }

			Utils.OutputDebugMessage("Couldn't map \"" + remotePath + "\" to local project. Please check if the \"" + localDirectory + "\" exists and it's included in your project.");

			return null;
		}

		internal DirectoryMap? CreateMapping(string remotePath)
		{
			var path1 = NormalizeSlashes(_projectFolder);
			var normalizedRemotePath = NormalizeSlashes(remotePath);

			// Split remote path and try to find equality to the local path.
			var remoteFoldersSplitted = normalizedRemotePath.Split(new char[] { '/' });

			// Skip empty items(OS root for remote host) '/'.
			var startLocalProjectPart = GetIndexOfFirstNotNullOrEmpty(remoteFoldersSplitted);
			// Starts one before the first real segment, so a match with no skipped segment leaves
			// it negative and the remote prefix empty.
			_remoteProjectPart = startLocalProjectPart - 1;
			if (TryMapRootFolder(path1, startLocalProjectPart, remoteFoldersSplitted))
			{
				var partialRemotePath = _remoteProjectPart < 0 ? string.Empty : GetPartialPath(normalizedRemotePath, _remoteProjectPart);

				return new DirectoryMap(_projectFolder, partialRemotePath);
			}

			return null;
		}

		static int GetIndexOfFirstNotNullOrEmpty(string[] remotePathParts)
		{
			var firstNotEmpty = 0;
			foreach (var slashSeparatedValue in remotePathParts)
			{
				if (string.IsNullOrEmpty(slashSeparatedValue))
				{
					++firstNotEmpty;
				}
				else
				{
					break;
				}
			}

			return firstNotEmpty;
		}

		/// <summary>
		/// Returns the text before the (part+1)-th '/', so "/var/www/index.php" with part 2 gives
		/// "/var/www".
		/// </summary>
		static string GetPartialPath(string path, int part)
		{
			int occurence = 0, i = 0;
			while (occurence <= part)
			{
				if (path[i] == '/')
				{
					occurence++;
				}

				++i;
			}

			return path.Substring(0, i - 1);
		}
	}
}
