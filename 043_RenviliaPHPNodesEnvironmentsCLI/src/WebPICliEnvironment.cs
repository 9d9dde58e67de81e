/*
 * CLI environment for a PHP build described by a WebPI feed configuration. It takes its php.exe
 * path, bitness, development flag and fallback version from that configuration and reports itself
 * as well known.
 */
using Renvilia.PHP.Nodes.Environments.Config;
using Renvilia.PHP.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Project.Immutable;

namespace Renvilia.PHP.Nodes.Environments.CLI
{
    class WebPICliEnvironment: CliEnvironment, IWellKnownPhpEnvironment
    {
        private readonly WebPIIConfiguration _webpiConfiguration;
        private readonly Version _requestedVersion;

        public WebPICliEnvironment(IProjectFolder project, WebPIIConfiguration webPiConfig)
            :base(project, webPiConfig.PhpExePath)
        {
            _webpiConfiguration = webPiConfig;
            _requestedVersion = webPiConfig.RequestedVersion;
        }

        /// <summary>
        /// Before installation there is no php.exe to read a version from, so the version requested
        /// from the feed is reported instead.
        /// </summary>
        public override Version RuntimeVersion => IsInstalled ? base.RuntimeVersion : _requestedVersion;
        public override bool? Is64Bit => _webpiConfiguration.Is64Bit;

        public override bool? IsDevelopment => _webpiConfiguration.IsDevelopment;

        /// <summary>
        /// Feed issues come first, then the php.ini checks of the base class.
        /// </summary>
        public override IEnumerable<IEnvironmentIssue> Validate() => _webpiConfiguration.Validate().Concat(base.Validate());

        public override bool IsWellKnown => true;
    }
}
