using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Watches a registry key and raises <see cref="RegChanged"/> when it or its subkeys change.
    /// </summary>
    public sealed class RegistryMonitor : IDisposable
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int RegNotifyChangeKeyValue(SafeRegistryHandle hKey, bool bWatchSubtree, RegChangeNotifyFilter dwNotifyFilter, SafeWaitHandle hEvent, bool fAsynchronous);

        RegistryKey _key;
        readonly string _keyName;
        readonly object _sync = new object();
        Thread _thread;
        ManualResetEvent _terminate;

        /// <summary>
        /// Raised on the monitor's thread after a change of the key.
        /// </summary>
        public event EventHandler RegChanged;

        /// <summary>
        /// The kinds of change reported; key and value changes by default.
        /// </summary>
        public RegChangeNotifyFilter RegChangeNotifyFilter { get; set; } = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value;

        /// <summary>
        /// Whether the monitor has been started and not stopped.
        /// </summary>
        public bool IsMonitoring => _thread != null;

        /// <param name="key">The open key to watch; the monitor disposes it.</param>
        public RegistryMonitor(RegistryKey key)
        {
            _key = key ?? throw new ArgumentNullException(nameof(key));
        }

        /// <param name="name">Full name of the key, starting with its hive, e.g. <c>HKEY_CURRENT_USER\Software</c>.</param>
        public RegistryMonitor(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            _keyName = name;
        }

        static RegistryKey OpenKey(string name)
        {
            var slash = name.IndexOf('\\');
            var hiveName = slash < 0 ? name : name.Substring(0, slash);
            RegistryHive hive;
            switch (hiveName.ToUpperInvariant())
            {
                case "HKEY_CLASSES_ROOT": hive = RegistryHive.ClassesRoot; break;
                case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUser; break;
                case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
                case "HKEY_USERS": hive = RegistryHive.Users; break;
                case "HKEY_CURRENT_CONFIG": hive = RegistryHive.CurrentConfig; break;
                default: throw new ArgumentException("Unknown registry hive: " + hiveName, nameof(name));
            }

            var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            return slash < 0 ? root : root.OpenSubKey(name.Substring(slash + 1), false);
        }

        /// <summary>
        /// Starts watching on a background thread.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_thread != null)
                {
                    return;
                }

                if (_key == null)
                {
                    _key = OpenKey(_keyName) ?? throw new InvalidOperationException("Registry key not found: " + _keyName);
                }

                _terminate = new ManualResetEvent(false);
                _thread = new Thread(MonitorThread)
                {
                    IsBackground = true,
                    Name = nameof(RegistryMonitor),
                };
                _thread.Start(_terminate);
            }
        }

        /// <summary>
        /// Stops watching and waits for the background thread to end.
        /// </summary>
        public void Stop()
        {
            Thread thread;
            lock (_sync)
            {
                thread = _thread;
                if (thread == null)
                {
                    return;
                }

                _terminate.Set();
                _thread = null;
            }

            if (thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        void MonitorThread(object state)
        {
            var terminate = (ManualResetEvent)state;

            try
            {
                using (var changed = new AutoResetEvent(false))
                {
                    var waitHandles = new WaitHandle[] { changed, terminate };

                    while (!terminate.WaitOne(0))
                    {
                        // the notification is armed again after each change
                        var result = RegNotifyChangeKeyValue(_key.Handle, true, RegChangeNotifyFilter, changed.SafeWaitHandle, true);
                        if (result != 0)
                        {
                            throw new Win32Exception(result);
                        }

                        if (WaitHandle.WaitAny(waitHandles) == 0)
                        {
                            RegChanged?.Invoke(this, EventArgs.Empty);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // the key cannot be watched any more
                GuardedOperations.Singleton.HandleException(this, ex);
                lock (_sync)
                {
                    if (_terminate == terminate)
                    {
                        _thread = null;
                    }
                }
            }
            finally
            {
                terminate.Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
            _key?.Dispose();
        }
    }
}
