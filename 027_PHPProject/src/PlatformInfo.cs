/*
 * Presents a PHP environment as a selectable platform. Name joins the runtime name with the
 * major.minor version, so version 7.4.3 becomes "<runtime> 7.4". Two instances are equal when
 * their names match ignoring case, even if their executable paths differ.
 */
using Renvilia.PHP.Nodes.Environments;
using System;

namespace PHP.Project
{
	internal class PlatformInfo : IPlatformInfo
	{
		public IPhpEnvironment Environment { get; set; }

		public string Name => $"{Environment.Id.RuntimeName} {Environment.Id.RuntimeVersion.ToString(2)}";

		public string Executable => Environment.Id.Path;

		public Version RuntimeVersion => Environment.Id.RuntimeVersion;

		public bool IsInstalled => Environment.IsInstalled;

		public PlatformInfo(IPhpEnvironment environment)
		{
			Environment = environment;
		}

		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			var other = obj as PlatformInfo;

			return other != null && this.Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase);
		}

		public override string ToString()
		{
			return Name;
		}

	}
}
