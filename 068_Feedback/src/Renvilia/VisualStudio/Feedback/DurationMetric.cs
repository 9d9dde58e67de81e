using System;
using System.Collections.Generic;
using Renvilia.VisualStudio.Shell;

namespace Renvilia.VisualStudio.Feedback
{
    /// <summary>
    /// Counter of how much time was spent for a task.
    /// </summary>
    sealed class DurationMetric : IDurationMetric
    {
        readonly Telemetry _telemetry;

        readonly string _name;

        readonly DateTime _start;

        readonly IDictionary<string, string> _properties;

        public DurationMetric(Telemetry telemetry, string name, IDictionary<string, string> properties)
        {
            _telemetry = telemetry;
            _name = name;
            _properties = properties;
            // The start time is set last, so the measured span begins once construction finishes.
            _start = DateTime.UtcNow;
        }

        public string Name => _name;

        public void Dispose() => Finish();

        public void Finish(IDictionary<string, string> properties = null)
        {
            // Elapsed time runs from construction to finishing or disposal, measured in UTC seconds;
            // finishing twice reports the metric twice because nothing guards against it. Properties
            // passed here win over those given at construction.
            var merged = new Dictionary<string, string>();
            if (_properties != null) foreach (var kv in _properties) merged[kv.Key] = kv.Value;
            if (properties != null) foreach (var kv in properties) merged[kv.Key] = kv.Value;
            _telemetry.TrackMetricAsync(_name, (DateTime.UtcNow - _start).TotalSeconds, merged);
        }
    }
}
