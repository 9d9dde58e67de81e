/*
 * Declares the telemetry contracts: a provider hands out a tracker that records events,
 * exceptions, metrics and traces, each able to carry optional string properties, and events and
 * exceptions also numeric measurements. Traces take a severity level, and duration metrics are
 * named and can attach properties when finished.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Members take default values 0 through 4 in declaration order, so severity comparisons such
    /// as &gt;= Warning follow this order.
    /// </summary>
    public enum TraceSeverity
    {
        Verbose,
        Information,
        Warning,
        Error,
        Critical,
    }

    /// <summary>
    /// A metric measuring a duration, finished explicitly or on dispose.
    /// </summary>
    public interface IDurationMetric : IDisposable
    {
        string Name { get; }

        void Finish(IDictionary<string, string> properties = null);
    }

    public interface ITelemetryShell
    {
        string EmailOpt
        {
            get;
        }
    }

    /// <summary>
    /// Wrapper arround actual implementation.
    /// </summary>
    public interface ITelemetryTracker
    {
        void TrackEvent(string eventName, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null);
        void TrackException(Exception exception, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null);
        /// <summary>
        /// The only tracker member returning a Task, so callers must await it or observe its
        /// result.
        /// </summary>
        Task TrackMetricAsync(string name, double value, IDictionary<string, string> properties = null);
        void TrackTrace(string message, TraceSeverity severity = TraceSeverity.Information, IDictionary<string, string> properties = null);
    }

    /// <summary>
    /// Exposes telemetry API.
    /// </summary>
    public interface ITelemetryTrackerProvider
    {
        ITelemetryTracker GetTelemetry();
    }
}
