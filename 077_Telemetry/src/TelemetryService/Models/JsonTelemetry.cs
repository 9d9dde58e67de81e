/*
 * One telemetry record, filled in by the trackers and serialized as JSON for both the disk cache
 * and the HTTP body. Serialization omits null and default values, so Metric 0 or HandledException
 * false never appear.
 */
using System;

namespace TelemetryService.Models
{
    public class JsonTelemetry
    {
        public Guid Session { get; set; }
        public string App { get; set; }
        public string User { get; set; }
        public string Uid { get; set; }
        public string Email { get; set; }
        public string License { get; set; }
        public string Platform { get; set; }
        public string Machine { get; set; }
        public DateTime DateTime { get; set; }
        public string RemoteAddress { get; set; }
        public string Text { get; set; }
        public string CallStack { get; set; }
        public bool HandledException { get; set; }
        public int Metric { get; set; }
        public string MetricUnit { get; set; }
    }
}
