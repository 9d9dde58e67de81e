/*
 * An assembly resolve handler that only acts on names starting with "System.". It first looks for
 * a matching DLL next to the test discoverer's assembly, then tries a normal load by short name. A
 * shared set of names being resolved stops recursive resolution of the same name. Any load
 * exception is swallowed, and the handler then returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    internal static class AssUtils
    {
        /// <summary>
        /// Hashset to avoid recursion in Assembly resolving if we could not load dependence.
        /// </summary>        
        static readonly HashSet<string> ResolvingAssemblies = new HashSet<string>();
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly resAss;

            //handling infinite recursion if we can't resolve assemblies
            lock (ResolvingAssemblies)
            {
                // Assembly.Load inside this handler can raise AssemblyResolve again for the same
                // name. Returning null on that nested call ends the cycle.
                if (ResolvingAssemblies.Contains(args.Name))
                {
                    return null;
                }
                ResolvingAssemblies.Add(args.Name);
            }

            resAss = null;
            try
            {
                if (args.Name.StartsWith("System.", StringComparison.InvariantCultureIgnoreCase))
                {
                    var pos = args.Name.IndexOf(',');

                    var dllname = pos > 0
                        ? args.Name.Remove(pos)
                        : args.Name;

                    foreach (var p in new string[] {
                        Path.GetDirectoryName(typeof(PhpTestDiscoverer).Assembly.Location) })
                    {
                        var assPath = Path.Combine(p, $"{dllname}.dll");

                        if (File.Exists(assPath))
                        {
                            resAss = Assembly.UnsafeLoadFrom(assPath);
                        }

                    }
                    // Falls back to a load by short name when no file was found beside the
                    // adapter.
                    if (resAss == null)
                    {
                        resAss = Assembly.Load(dllname);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                lock (ResolvingAssemblies)
                {
                    ResolvingAssemblies.Remove(args.Name);
                }
            }

            return resAss;
        }
    }
}
