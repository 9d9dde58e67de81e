/*
 * Public entry point: CreateSession builds a chain in which Tracker stamps records, PersistTracker
 * stores them on disk, and a background loop hands them to WebTracker for posting. ClientInfo
 * supplies the identity copied into every record. TrackDuration wraps a tracker in a disposable
 * timer.
 */
using System;
using System.Threading.Tasks;

using TelemetryService.Models;

namespace Telemetry.Internals
{
    interface ITrackerInternal
    {
        Task PushAsync(JsonTelemetry t);
    }
}

namespace Telemetry
{
    public enum EventSeverity
    {
        Verbose = 0, Information, Warning, Error, Critical
    }

    public interface ITracker : IDisposable
    {
        void TrackException(string sender, Exception ex, bool handled);
        void TrackEvent(string sender, EventSeverity severity, string text);
        void TrackMetric(string sender, string metric, int value, string units);
    }

    public class ClientInfo
    {
        public string UserName { get; set; }
        public string License { get; set; }
        public string Email { get; set; }
        public string Uid { get; set; }
        public string ApplicationId { get; set; }
        public string Platform { get; set; }

        internal void Copy(JsonTelemetry t)
        {
            if (t == null) throw new ArgumentNullException(nameof(t));
            t.User = UserName;
            t.License = License;
            t.Email = Email;
            t.Uid = Uid;
            t.App = ApplicationId;
            t.Platform = Platform;
        }
    }

    public static class TrackerFactory
    {
        public static ITracker CreateSession(ClientInfo client, string endpoint = null)
        {
            // A null client and a null ApplicationId both give an ArgumentException.
            if (client?.ApplicationId == null)
                throw new ArgumentException(nameof(client.ApplicationId));

            return new Internals.Tracker(new Internals.PersistTracker(UniqueFolderName(client), new Internals.WebTracker(endpoint)), client);
        }

        /// <summary>
        /// Each character is added into the running value, which is then multiplied; ulong
        /// arithmetic wraps on overflow in the default unchecked context.
        /// </summary>
        private static ulong CalculateHash(string read)
        {
            ulong hashedValue = 3074457345618258791;
            for (int i = 0; i < read.Length; i++)
            {
                hashedValue += read[i];
                hashedValue *= 3074457345618258799;
            }
            return hashedValue;
        }

        private static string UniqueFolderName(ClientInfo client)
        {
            // The same ApplicationId always maps to the same lowercase hex folder name, so its
            // sessions share one disk cache while other applications keep separate ones.
            return CalculateHash(client.ApplicationId).ToString("x");
        }
    }

    public static class ITrackerExtension
    {
        public static IDisposable TrackDuration(this ITracker tracker, string name)
        {
            return new Internals.MetricObject(tracker, name);
        }
    }
}
