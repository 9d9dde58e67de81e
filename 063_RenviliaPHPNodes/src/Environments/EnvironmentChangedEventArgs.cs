/*
 * Event data carrying the environment that was replaced and the one replacing it; both properties
 * stay settable after construction and may be null.
 */
using System;

namespace Renvilia.PHP.Nodes.Environments
{
    public class EnvironmentChangedEventArgs : EventArgs
    {
        public IPhpEnvironment OldEnvironment { get; set; }
        public IPhpEnvironment NewEnvironment { get; set; }

        public EnvironmentChangedEventArgs(IPhpEnvironment oldEnv, IPhpEnvironment newEnv)
        {
            OldEnvironment = oldEnv;
            NewEnvironment = newEnv;
        }
    }
}
