// Stand-in for the debugger systray program: a tray icon showing the server URL (a click opens
// it), ending when the server process ends or the caller releases the close mutex.
// Arguments, as the callers pass them: \url:"URL" \pid:PID \mutex:"NAME" (the mutex without "Global\").
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PHP.Debugger.Systray
{
    public class frmMain : Form
    {
        readonly NotifyIcon _icon;
        readonly System.Windows.Forms.Timer _timer;
        readonly string _url;
        readonly Process _server;
        readonly Mutex _closeMutex;

        public frmMain(string url, int pid, string mutexName)
        {
            _url = url;
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;

            if (pid > 0)
            {
                try { _server = Process.GetProcessById(pid); } catch (ArgumentException) { }
            }

            if (!string.IsNullOrEmpty(mutexName))
            {
                try { _closeMutex = Mutex.OpenExisting(@"Global\" + mutexName); } catch (WaitHandleCannotBeOpenedException) { }
            }

            _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = Truncate("PHP server: " + url, 63), Visible = true };
            _icon.Click += (s, e) => { if (!string.IsNullOrEmpty(_url)) Process.Start(_url); };

            _timer = new System.Windows.Forms.Timer { Interval = 500 };
            _timer.Tick += (s, e) => { if (ShouldClose()) Close(); };
            _timer.Start();
        }

        static string Truncate(string text, int length) => text.Length <= length ? text : text.Substring(0, length);

        /// <summary>
        /// The server ended, or the caller released the close mutex (we get it then).
        /// </summary>
        bool ShouldClose()
        {
            if (_server != null && _server.HasExited)
            {
                return true;
            }

            if (_closeMutex != null)
            {
                try
                {
                    if (_closeMutex.WaitOne(0))
                    {
                        _closeMutex.ReleaseMutex();
                        return true;
                    }
                }
                catch (AbandonedMutexException)
                {
                    return true;
                }
            }

            return _server == null && _closeMutex == null;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Hide();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            _icon.Visible = false;
            _icon.Dispose();
            base.OnFormClosed(e);
        }

        [STAThread]
        static void Main(string[] args)
        {
            string url = null, mutex = null;
            int pid = 0;
            foreach (var arg in args)
            {
                var a = arg.TrimStart('\\', '/');
                if (a.StartsWith("url:", StringComparison.OrdinalIgnoreCase)) url = a.Substring(4).Trim('"');
                else if (a.StartsWith("pid:", StringComparison.OrdinalIgnoreCase)) int.TryParse(a.Substring(4), out pid);
                else if (a.StartsWith("mutex:", StringComparison.OrdinalIgnoreCase)) mutex = a.Substring(6).Trim('"');
            }

            Application.EnableVisualStyles();
            Application.Run(new frmMain(url, pid, mutex));
        }
    }
}
