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

        public void Dispose()
        {
            // Elapsed time runs from construction to disposal, measured in UTC seconds; disposing
            // twice reports the metric twice because nothing guards against it.
            _telemetry.TrackMetric(_name, (DateTime.UtcNow - _start).TotalSeconds, _properties);
        }
    }
}
