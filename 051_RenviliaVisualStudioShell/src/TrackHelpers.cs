using Renvilia.VisualStudio.Features;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Provides helper methods for tracking metrics (tracking usage of extension).
    /// </summary>
    public static class TrackHelpers
    {
       
        #region Nested Class: DurationMetric

        /// <summary>
        /// Timing starts when the object is constructed. Every call to Finish, including the one
        /// Dispose makes, measures from that start and sends its own metric.
        /// </summary>
        private sealed class DurationMetric : IDurationMetric, IDisposable
        {
            private readonly string _name;
            private readonly DateTime _start;
            private readonly Func<IDictionary<string, string>> _properties;
            private readonly double _minimumDuration;

            public DurationMetric(string name,
                Func<IDictionary<string, string>> properties = null,
                double minimumDuration = 0)
            {
                _name = name;
                _properties = properties;
                // UTC keeps clock adjustments such as daylight saving from changing the measured
                // duration.
                _start = DateTime.UtcNow;
                _minimumDuration = minimumDuration;
            }

            public string Name => _name;

            public void Finish(IDictionary<string, string> properties = null)
            {
                double duration = (DateTime.UtcNow - _start).TotalSeconds;

                // Durations are in seconds. With a minimum of 0.5, a 0.25 s operation sends
                // nothing; the default of 0 sends any non-negative duration.
                if (duration >= _minimumDuration)
                {
                    // Sending runs on the thread pool and is not awaited. The property provider
                    // runs at send time, and failures there or in telemetry never reach the
                    // caller.
                    Task.Run(() =>
                    {
                        // Provider values are copied first and the values passed to Finish second,
                        // so Finish wins on duplicate keys: {"kind":"a"} and {"kind":"b"} send
                        // "b".
                        var merged = new Dictionary<string, string>();
                        if (_properties != null)
                        {
                            var local = _properties();
                            if (local != null)
                            {
                                foreach (var kv in local) merged[kv.Key] = kv.Value;
                            }
                        }
                        if (properties != null)
                        {
                            foreach (var kv in properties) merged[kv.Key] = kv.Value;
                        }

                        return Services.Telemetry.TrackMetricAsync(_name, duration, merged);
                    });
                }
            }

            public void Dispose() => Finish();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts tracking some operation.
        /// </summary>
        /// <param name="name">Name of the operation.</param>
        /// <param name="properties">Optional method to get additional properties to be associated with the metric.</param>
        /// <param name="minimumDuration">Minimum duration of the operation to track the metric.</param>
        /// <returns></returns>
        public static IDurationMetric TrackDuration(string name, IDictionary<string, string> properties = null, double minimumDuration = 0.0)
        {
            // The check happens only at creation, so keys added later to a dictionary that was
            // empty here are never sent.
            if (properties == null || properties.Count == 0)
            {
                return new DurationMetric(name, null, minimumDuration); // no need for a method getting properties, we'll just send an empty set
            }
            else
            {
                // The dictionary itself is captured rather than copied, so changes made to it
                // before Finish are what get sent.
                return new DurationMetric(name, () => properties, minimumDuration);
            }
        }

        /// <summary>
        /// Starts tracking some operation.
        /// </summary>
        /// <param name="name">Name of the operation.</param>
        /// <param name="properties">Optional method to get additional properties to be associated with the metric.</param>
        /// <param name="minimumDuration">Minimum duration of the operation to track the metric.</param>
        /// <returns></returns>
        public static IDurationMetric TrackDuration(string name, Func<IDictionary<string, string>> properties, double minimumDuration = 0.0)
        {
            return new DurationMetric(name, properties, minimumDuration);
        }

        /// <summary>
        /// Tracks an exception.
        /// </summary>
        /// <param name="exception">Exception to be tracked.</param>
        /// <param name="properties">Additional properties to be associated with the exception.</param>
        /// <param name="metrics">Additional metrics to be associated with the exception.</param>
        public static void TrackException(this Exception exception, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            void TrackExceptionAsync()
            {
                Services.Telemetry.TrackException(exception, properties, metrics);
            }

            // The exception is reported on the thread pool, so this returns at once and telemetry
            // failures are not seen by the caller.
            Task.Run(TrackExceptionAsync);
        }

        /// <summary>
        /// Tracks PHP feature usage.
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="properties"></param>
        public static void TrackFeature(PhpFeature feature, IDictionary<string, string> properties = null)
        {
            if (string.IsNullOrEmpty(feature.Tag))
            {
                return; // not tagged for telemetry, ignore
            }
            Services.FeatureTracking.Track(feature);
        }

        #endregion
    }
}
