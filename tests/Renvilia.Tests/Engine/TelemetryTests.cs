/*
 * Exercises the telemetry tracker on disk and over HTTP. A tracked event must reach a local HTTP
 * listener as a JSON POST, and a truncated record in the queue folder must be removed once a
 * session starts. A session without an application id is refused. TEMP is pointed at a fresh
 * folder, so each run gets its own queue.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Telemetry;
using Telemetry.Internals;
using Xunit;

namespace Renvilia.Tests.Engine
{
    public class TelemetryTests
    {
        [Fact]
        public async Task AnEventIsQueuedOnDiskAndPostedToTheEndpoint()
        {
            // The queue folder lives under %TEMP% where %LOCALAPPDATA% is not set.
            Environment.SetEnvironmentVariable("TEMP", Directory.CreateTempSubdirectory("telemetry").FullName);
            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so HttpListener can claim the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();

            // The GUID makes the application id unique to this run, so finding it in the posted
            // body ties the request to this client.
            var client = new ClientInfo { ApplicationId = "tests-" + Guid.NewGuid(), UserName = "someone" };
            using (var tracker = TrackerFactory.CreateSession(client, $"http://127.0.0.1:{port}/"))
            {
                tracker.TrackEvent("test", EventSeverity.Information, "hello");

                // WaitAsync caps the wait at 30 seconds, so a tracker that never posts fails the
                // test instead of hanging it.
                var context = await http.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.Close();

                Assert.Equal("POST", context.Request.HttpMethod);
                Assert.Contains("\"Text\":\"hello\"", body);
                Assert.Contains("\"User\":\"someone\"", body);
                Assert.Contains(client.ApplicationId, body);
            }
        }

        [Fact]
        public void AnUnreadableQueuedRecordIsDropped()
        {
            var temp = Directory.CreateTempSubdirectory("telemetry").FullName;
            Environment.SetEnvironmentVariable("TEMP", temp);
            var client = new ClientInfo { ApplicationId = "tests-" + Guid.NewGuid() };
            // UniqueFolderName is private, so reflection gets the same per-client queue folder
            // name that the tracker computes.
            var name = (string)typeof(TrackerFactory).GetMethod("UniqueFolderName", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { client });
            // a record cut short, as a write that never finished leaves it
            var record = Path.Combine(Directory.CreateDirectory(Path.Combine(temp, @"Telemetry\PersistCache", name)).FullName, "cut.json");
            File.WriteAllText(record, "{\"Text\":");

            using (TrackerFactory.CreateSession(client, "http://127.0.0.1:9/"))
            {
                // Polls up to 100 times at 50 ms intervals, about five seconds, for the session to
                // remove the cut record.
                for (var i = 0; i < 100 && File.Exists(record); i++)
                    Thread.Sleep(50);
                Assert.False(File.Exists(record));
            }
        }

        [Fact]
        public void ASessionNeedsAnApplicationId()
        {
            Assert.Throws<ArgumentException>(() => TrackerFactory.CreateSession(new ClientInfo()));
        }
    }
}
