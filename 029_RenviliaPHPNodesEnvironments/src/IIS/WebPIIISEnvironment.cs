/*
 * Local IIS environment whose PHP path, install state, requested version, bitness and development
 * flag come from a WebPIIConfiguration. Validate first requires Visual Studio to run elevated. It
 * then gathers IIS, FastCGI and WebPI installation issues and runs base validation only when none
 * of those are found.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Config.IISExpress;
using System.Collections.Generic;
using System.Linq;
using Renvilia.VisualStudio.Shell;
using System;

#nullable enable

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    internal class WebPIIISEnvironment: IISEnvironment
    {
        readonly WebPIIConfiguration _webpiConfiguration;

        public WebPIIISEnvironment(IProjectFolder project, WebPIIConfiguration webpiConfiguration)
            :base(project, webpiConfiguration.PhpCgiExePath)
        {
            _webpiConfiguration = webpiConfiguration ?? throw new ArgumentNullException($"{nameof(webpiConfiguration)} cannot be null");
        }

        /// <summary>
        /// Before PHP is installed, the version requested from WebPI is reported; after that, the
        /// base class supplies the version.
        /// </summary>
        public override Version RuntimeVersion
        {
            get
            {
                if (IsPhpInstalled)
                {
                    return base.RuntimeVersion;
                }

                return _webpiConfiguration.RequestedVersion;
            }
        }

        public override bool IsPhpInstalled => _webpiConfiguration.IsPhpInstalled;

        /// <summary>
        /// Yields at most one issue: an IIS install request with the Express flag false.
        /// </summary>
        public IEnumerable<IEnvironmentIssue> ValidateIISInstalled()
        {
            if (!IsIISServiceInstalled)
            {
                yield return _webpiConfiguration.InstallIIS(false);
            }
        }

        public bool IsVsRunningElevated()
        {
            return ShellUtils.IsVSRunningElevated();
        }

        public override IEnumerable<IEnvironmentIssue> Validate()
        {
            if (!IsVsRunningElevated())
            {
                // A missing elevation is thrown as an exception rather than returned as an issue.
                throw ErrorHandlerHelpers.ElevationRequiredException("Local IIS requires Visual Studio to have elevated permissions.");
            }

            // The sequence is deferred: Any() runs the iterators only up to the first issue, and
            // the returned sequence is evaluated again when the caller enumerates it.
            var issues = ValidateIISInstalled()
                .Concat(ValidateCGIInstalled())
                .Concat(_webpiConfiguration.Validate());

            if (issues.Any())
            {
                return issues;
            }

            // Base validation runs only once IIS, FastCGI and WebPI report nothing.
            return base.Validate();
        }

        private IEnumerable<IEnvironmentIssue> ValidateCGIInstalled()
        {
            // Yields at most one issue: a FastCGI install request.
            if (!IISConfigHelper.IsIISFastCgiInstalled())
            {
                yield return _webpiConfiguration.InstallCGI();
            }
        }

        public override bool IsWellKnown => true;

        public override bool? Is64Bit => _webpiConfiguration.Is64Bit;

        public override bool? IsDevelopment => _webpiConfiguration.IsDevelopment;
    }
}
