/*
 * IIS Express environment backed by a WebPIIConfiguration. PHP path, install state, requested
 * version, bitness and development flag come from that configuration. Unlike the full IIS variant,
 * it needs no elevation. Validate always joins the IIS Express install check, WebPI issues and
 * base issues into one sequence.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Config.IISExpress;
using System.Collections.Generic;
using System.Linq;
using System;

#nullable enable

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    internal class WebPIIISExpressEnvironment : IISExpressEnvironment
    {
        readonly WebPIIConfiguration _webpiConfiguration;

        public WebPIIISExpressEnvironment(IProjectFolder project, WebPIIConfiguration webpiConfiguration)
            : base(project, webpiConfiguration.PhpCgiExePath)
        {
            _webpiConfiguration = webpiConfiguration ?? throw new ArgumentNullException($"{nameof(webpiConfiguration)} cannot be null");
        }

        /// <summary>
        /// Reports the WebPI-requested version until PHP is installed, then the base class version.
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
        /// Yields at most one issue: an IIS install request with the Express flag true.
        /// </summary>
        public IEnumerable<IEnvironmentIssue> ValidateIISExpressInstalled()
        {
            if (!IsIISServiceInstalled)
            {
                yield return _webpiConfiguration.InstallIIS(true);
            }
        }

        /// <summary>
        /// Base validation is not gated on the other checks. The three sources are concatenated
        /// lazily, and the install check runs only when the result is enumerated.
        /// </summary>
        public override IEnumerable<IEnvironmentIssue> Validate()
        {
            var iisExpressIssues = ValidateIISExpressInstalled();
            var webpiIssues = _webpiConfiguration.Validate();           
            var baseIssues = base.Validate();

            return iisExpressIssues
                .Concat(webpiIssues)
                .Concat(baseIssues);
        }

        public override bool IsWellKnown => true;

        public override bool? Is64Bit => _webpiConfiguration.Is64Bit;

        public override bool? IsDevelopment => _webpiConfiguration.IsDevelopment;
    }
}
