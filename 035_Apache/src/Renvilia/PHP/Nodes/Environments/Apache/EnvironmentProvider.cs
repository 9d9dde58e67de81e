/*
 * Exports through MEF an environment provider whose GetHosts yields an empty sequence for every
 * project folder, contributing no host environments.
 */
using Renvilia.PHP.Nodes.Providers;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments.Apache
{
    [Export(typeof(IPhpEnvironmentProvider))]
    class EnvironmentProvider : IPhpEnvironmentProvider
    {
        public IEnumerable<PhpHostEnvironments> GetHosts(IProjectFolder folder)
        {
            yield break;
        }
    }
}
