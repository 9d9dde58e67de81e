/*
 * Drives the debug engine through a launch and attach with a fake Xdebug on loopback. The engine
 * is launched suspended for a PhpProcess, and a TCP client sends a DBGp init packet. The accepted
 * socket is handed to the process, and only then does the IDE attach. The fake IDE records the IID
 * of every event, and the test expects engine creation, program creation, thread creation and load
 * completion as the first four, in that order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Debugger.Interop;
using PHP.VisualStudio.Debugger;
using PHP.VisualStudio.Debugger.DebugEngine;
using PHP.VisualStudio.Debugger.XDebug;
using Renvilia.VisualStudio.Shell;
using Xunit;

namespace Renvilia.Tests.Debugger
{
    public class DebugEngineTests
    {
        /// <summary>
        /// The Xdebug side stays open for the rest of the run: closing it ends the session through
        /// the IDE's output window and feedback services.
        /// </summary>
        static TcpClient s_xdebug;

        /// <summary>
        /// Every method returns 0 (S_OK) with a fixed name, an empty GUID or null, which is enough
        /// for LaunchSuspended to accept the port.
        /// </summary>
        sealed class Port : IDebugPort2
        {
            public int GetPortName(out string name) { name = "test"; return 0; }
            public int GetPortId(out Guid id) { id = Guid.Empty; return 0; }
            public int GetPortRequest(out IDebugPortRequest2 request) { request = null; return 0; }
            public int GetPortSupplier(out IDebugPortSupplier2 supplier) { supplier = null; return 0; }
            public int GetProcess(AD_PROCESS_ID id, out IDebugProcess2 process) { process = null; return 0; }
            public int EnumProcesses(out IEnumDebugProcesses2 processes) { processes = null; return 0; }
        }

        /// <summary>
        /// The IDE's event callback and its telemetry (which the IDE exports; Connected reports to it).
        /// </summary>
        sealed class Ide : IDebugEventCallback2, ITelemetryTracker
        {
            /// <summary>
            /// The engine can raise events on its own threads, so Event and the final assertion
            /// both lock this list.
            /// </summary>
            public readonly List<Guid> Events = new List<Guid>();
            public void TrackEvent(string name, IDictionary<string, string> p = null, IDictionary<string, double> m = null) { }
            public void TrackException(Exception e, IDictionary<string, string> p = null, IDictionary<string, double> m = null) { }
            public Task TrackMetricAsync(string name, double value, IDictionary<string, string> p = null) => Task.CompletedTask;
            public void TrackTrace(string message, TraceSeverity severity = TraceSeverity.Information, IDictionary<string, string> p = null) { }
            public int Event(IDebugEngine2 engine, IDebugProcess2 process, IDebugProgram2 program, IDebugThread2 thread, IDebugEvent2 e, ref Guid iid, uint attributes)
            {
                lock (Events) Events.Add(iid);
                return 0;
            }
        }

        /// <summary>
        /// Xdebug connects (its init packet arrives) after LaunchSuspended and before the IDE attaches.
        /// </summary>
        [Fact]
        public void Attach_AfterXdebugConnected_ReportsThreadAndLoadComplete()
        {
            var ide = new Ide();
            // Reflection puts the fake into the private static s_telemetry field of Services, so
            // the telemetry report made by Connected goes to it.
            typeof(Renvilia.VisualStudio.Shell.Services).GetField("s_telemetry", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ide);
            // The process uses the test's own process id, which the init packet repeats as appid
            // further down.
            var process = new PhpProcess(Environment.ProcessId, "test", new Version(8, 2), remote: false);
            var engine = new AD7Engine();
            // The process GUID is passed as a string in the argument LaunchSuspended uses to find
            // the PhpProcess; 0 means S_OK.
            Assert.Equal(0, ((IDebugEngineLaunch2)engine).LaunchSuspended(null, new Port(), process.ProcessGuid.ToString(), null, null, null, null, 0, 0, 0, 0, null, out _));

            // Port 0 lets the system pick a free port. The listener stops after one accepted
            // connection, while the accepted socket stays open.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var xdebug = s_xdebug = new TcpClient();
            xdebug.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var socket = listener.AcceptSocket();
            listener.Stop();
            var init = $"<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><init xmlns=\"urn:debugger_protocol_v1\" xmlns:xdebug=\"https://xdebug.org/dbgp/xdebug\" fileuri=\"file:///tmp/index.php\" language=\"PHP\" xdebug:language_version=\"8.2.7\" protocol_version=\"1.0\" appid=\"{Environment.ProcessId}\" idekey=\"test\"/>";
            // DBGp framing: the decimal length of the XML, a NUL byte, the XML, then another NUL
            // byte.
            xdebug.Client.Send(Encoding.ASCII.GetBytes($"{init.Length}\0{init}\0"));
            var message = (InitMessage)socket.ReadMessage();
            // The appid, file URI and PHP version read from the init packet are matched to the
            // process, and the open socket is handed over to it.
            Assert.True(process.Connected(message.AppId, message.FileUri, message.PHPVersion, socket));

            // The engine is passed as the only program, with a count of 1 and the fake IDE as the
            // event callback.
            Assert.Equal(0, ((IDebugEngine2)engine).Attach(new IDebugProgram2[] { engine }, null, 1, ide, enum_ATTACH_REASON.ATTACH_REASON_LAUNCH));

            // Only the first four events are compared; anything the engine reports later is not
            // checked.
            lock (ide.Events)
                Assert.Equal(new[] { AD7EngineCreateEvent.IID, AD7ProgramCreateEvent.IID, AD7ThreadCreateEvent.IID, AD7LoadCompleteEvent.IID }, ide.Events.GetRange(0, 4));
        }
    }
}
