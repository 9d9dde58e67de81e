/*
 * Turns tracking calls into telemetry records and posts them as JSON over HTTP. Tracker stamps
 * each record with its session id, time and client identity, then passes it to the next
 * ITrackerInternal stage without waiting. WebTracker is the last stage and sends the record as a
 * JsonObjectContent body. MetricObject measures the time between its creation and its disposal and
 * reports it through a tracker as a millisecond metric.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using TelemetryService.Models;

namespace Telemetry.Internals
{
    sealed class JsonObjectContent : HttpContent
    {
        private readonly byte[] _value;

        /// <summary>
        /// The body is serialized once here into UTF-8 bytes, leaving out null and default-valued
        /// properties, so a record with Metric 0 and HandledException false carries neither field.
        /// </summary>
        public JsonObjectContent(object value)
        {
            _value = UTF8Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore }));
            Headers.ContentEncoding.Add("utf-8");
            Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        }

        protected override Task SerializeToStreamAsync(System.IO.Stream stream, System.Net.TransportContext context)
        {
            return stream.WriteAsync(_value, 0, _value.Length);
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _value.Length;
            return true;
        }
    }

    sealed class MetricObject : IDisposable
    {
        private readonly DateTime _start;
        private readonly ITracker _tracker;
        private readonly string _name;

        public MetricObject(ITracker tracker, string name)
        {
            _tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
            _start = DateTime.UtcNow;
            _name = name ?? throw new ArgumentNullException(nameof(name));
        }
        /// <summary>
        /// Elapsed time is truncated to whole milliseconds, so 1.9 ms reports 1; each call to
        /// Dispose reports again, measured from the same start.
        /// </summary>
        public void Dispose()
        {
            var duration = DateTime.UtcNow - _start;
            _tracker.TrackMetric(null, _name, (int)duration.TotalMilliseconds, "ms");
        }
    }

    class WebTracker : ITrackerInternal
    {
        private const string DefaultEndpointUrl = "https://telemetry.example/api/track";

        /// <summary>
        /// endpoint serves as both the base address and the post target, and null selects the
        /// built-in default; each request gives up after five seconds.
        /// </summary>
        public WebTracker(string endpoint = null)
        {
            _client.BaseAddress = new Uri(endpoint ?? DefaultEndpointUrl);
            _client.Timeout = TimeSpan.FromSeconds(5);
        }

        Task ITrackerInternal.PushAsync(JsonTelemetry t)
        {
            // A record missing its text, user or application is dropped but reported as done, so
            // the stage before it treats the record as handed on.
            if (t != null && t.Text != null && t.User != null && t.App != null)
                return _client.PostAsync(_client.BaseAddress, new JsonObjectContent(t));
            else
                return TaskExtension.CompletedTask;
        }
        private readonly HttpClient _client = new HttpClient();
    }

    internal static class TaskExtension
    {
        /// <summary>
        /// One completed task is created once and reused by every call that has nothing to wait
        /// for.
        /// </summary>
        public static Task CompletedTask { get { return _completedTask_net45; } }
        private static readonly Task _completedTask_net45 = Task.FromResult(0);

    }
    class Tracker : ITracker
    {
        private readonly ITrackerInternal _tracker;
        private readonly ClientInfo _client;
        private readonly Guid _session;

        private JsonTelemetry NewTelemetry()
        {
            // Every record from one Tracker shares the session id made in its constructor; the
            // time is local, not UTC.
            var r = new JsonTelemetry { Session = _session, DateTime = DateTime.Now };
            // Client fields are copied at each call, so changes to the ClientInfo show up in later
            // records.
            _client.Copy(r);
            return r;
        }

        private void Push(JsonTelemetry t)
        {
            // The returned task is not awaited, so tracking calls return without waiting for the
            // next stage.
            _tracker.PushAsync(t);
        }

        public Tracker(ITrackerInternal tracker, ClientInfo client)
        {
            _tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _session = Guid.NewGuid();
        }

        public void TrackEvent(string sender, EventSeverity severity, string text)
        {
            if (String.IsNullOrEmpty(text))
                return;

            var t = NewTelemetry();
            t.Text = text;
            Push(t);
        }

        public void TrackException(string sender, Exception ex, bool handled)
        {
            // ex must not be null; an exception that was never thrown has no stack trace, so
            // CallStack stays null.
            var t = NewTelemetry();
            t.HandledException = handled;
            t.CallStack = ex.StackTrace;
            t.Text = ex.Message;
            Push(t);
        }
        public void TrackMetric(string sender, string metric, int value, string units)
        {
            var t = NewTelemetry();
            t.Text = metric;
            t.Metric = value;
            t.MetricUnit = units;
            Push(t);
        }

        public void Dispose()
        {
            (_tracker as IDisposable)?.Dispose();
        }

    }
}
