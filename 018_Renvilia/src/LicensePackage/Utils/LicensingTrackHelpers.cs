using Renvilia.VisualStudio.Features;
using static Renvilia.VisualStudio.Shell.Services;
using System.Collections.Generic;
using System.Globalization;

namespace Renvilia.LicensePackage.Utils
{
    /// <summary>
    /// Helpers to track license activation events.
    /// </summary>
    static class LicensingTrackHelpers
    {
        /// <summary>
        /// Tracks the License Activation event.
        /// </summary>
        /// <param name="eventName">Event name.</param>
        /// <param name="key">Key</param>
        /// <param name="error">Error if the activation was failed.</param>
        public static void TrackActivation(string eventName, string key = null, string error = null)
        {
            var props = new Dictionary<string, string>();

            // Keys are added only when given, so a null key or error is left out of the event
            // rather than sent as empty.
            if (key != null)
            {
                props["key"] = key;
            }

            if (error != null)
            {
                props["error"] = error;
            }

            // Feature counts are extra detail: if collecting them fails, the event is still sent
            // with only the key and error.
            try
            {
                foreach (var kvp in FeatureTracking.GetFeatureCounts())
                {
                    // The "feature." prefix keeps these apart from "key" and "error". Invariant
                    // culture means a count of 1200 is always sent as "1200".
                    props["feature." + kvp.Key.Tag] = kvp.Value.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch { }

            Telemetry.TrackEvent(eventName, props);
        }
    }
}
