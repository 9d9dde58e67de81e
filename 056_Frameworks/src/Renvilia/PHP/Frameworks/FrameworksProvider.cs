/*
 * Registers itself through MEF as the IPhpFrameworkProvider export and supplies three PHP
 * framework entries in a fixed order.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Renvilia.PHP.Nodes.Frameworks;

namespace Renvilia.PHP.Frameworks
{
    [Export(typeof(IPhpFrameworkProvider))]
    internal sealed class FrameworksProvider : IPhpFrameworkProvider
    {
        /// <summary>
        /// The iterator runs lazily, so each enumeration creates fresh instances.
        /// </summary>
        public IEnumerable<IPhpFramework> GetFrameworks()
        {
            yield return new EmptyPhpProject();
            yield return new SimpleCMSProject();
            yield return new LaravelProject();
        }
    }
}
