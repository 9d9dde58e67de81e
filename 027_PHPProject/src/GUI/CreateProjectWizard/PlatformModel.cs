/*
 * Wraps a PHP executable for display in the wizard. The display name, the DEV suffix and the
 * install notice come from the executable's version, development flag and existence. Equality uses
 * only the display name, compared case-insensitively, so two executables with the same major and
 * minor version compare equal.
 */
using Renvilia.PHP.Nodes.Environments;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;
using Microsoft.Build.Framework;
using PHP.VisualStudio.Configuration;

namespace PHP.Project.GUI.CreateProjectWizard
{
    internal class PlatformModel
    {
        /// <summary>
        /// Exposed as a floor of 5.4; nothing in this class checks it.
        /// </summary>
        public static Version MinPhpVersion => new Version(5, 4);

        public PhpExecutable Executable { get; }

        public string ExecutablePath => Executable.ExecutablePath;

        /// <summary>
        /// ToString(2) keeps only major and minor, so version 8.1.2 gives PHP 8.1.
        /// </summary>
        public string Name => "PHP " + this.Version.ToString(2);

        public string Suffix => IsDevelopment ? "DEV" : null;

        /// <summary>
        /// The notice appears only when the executable file does not exist yet.
        /// </summary>
        public string Notice => IsInstalled ? null : "(will be installed)";

        public Version Version => this.Executable.Version;

        public bool IsInstalled => this.Executable.Exists;

        public bool IsDevelopment => this.Executable.IsDevelopment;

        public PlatformModel(PhpExecutable exe)
        {
            this.Executable = exe ?? throw new ArgumentNullException(nameof(exe));
        }

        public override int GetHashCode() => Name.GetHashCode();

        public override bool Equals(object obj)
        {
            return obj is PlatformModel p && Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString() => this.Name;
    }
}
