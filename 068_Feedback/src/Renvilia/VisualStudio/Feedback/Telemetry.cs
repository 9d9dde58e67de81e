/*
 * Sends telemetry through one shared Application Insights TelemetryClient, which Instance creates
 * lazily. Initialization fills the client context with the user name, a new session id, the OS,
 * and the IDE name, edition and version. It also copies license tags and an email into the global
 * properties, refreshing them whenever the licensing service reports a change. It then starts
 * performance counter collection and hooks a flush to IDE shutdown. The Track methods hand their
 * work to the thread pool so callers return at once, and tracked exceptions also carry their Data
 * entries and chunked log contents.
 */
using Renvilia.VisualStudio.Shell;
using EnvDTE;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.PerfCounterCollector;
using PHP.VisualStudio.Language.Immutable;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Feedback
{
    /// <summary>
    /// Tracking anonymous telemetry.
    /// </summary>
    internal class Telemetry : ITelemetryTracker, ITelemetryShell
    {
        const string INSIGHTS_KEY = "00000000-0000-0000-0000-000000000000";
        const string LICENSE_KEY = "license-key";

        #region Singleton

        static Telemetry _instance;
        readonly DTEEvents _dteEvents;
        public static Telemetry Instance
        {
            get
            {
                // CompareExchange stores a new instance only while the field is still null, and
                // only the thread whose object was stored calls Initialize; a thread that loses
                // the race discards the object it built and returns the stored one.
                if (_instance == null && Interlocked.CompareExchange(ref _instance, new Telemetry(INSIGHTS_KEY), null) == null)
                {
                    _instance.Initialize();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Instance of <see cref="TelemetryClient"/>.
        /// </summary>
        public static TelemetryClient Client => Instance._tc;

        #endregion

        readonly TelemetryClient _tc = new TelemetryClient();

        private Telemetry(string insightskey)
        {
            _dteEvents = global::Renvilia.VisualStudio.Shell.Services.DTE.Events.DTEEvents; // might throw TypeInitializationException if assemblies do not match
            _tc.InstrumentationKey = insightskey;
        }

        private void Initialize()
        {
            var dte = global::Renvilia.VisualStudio.Shell.Services.DTE;
            // These context values go with every item the client sends; the session id is new for
            // each created instance, so each one reports a separate session.
            _tc.Context.User.Id = Environment.UserName;
            _tc.Context.Session.Id = Guid.NewGuid().ToString();
            _tc.Context.Component.Version = "1.88.18463";
            _tc.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
            _tc.Context.Device.Model = String.Format("{0} {1} {2}", dte.Name, dte.Edition, dte.Version);
            UpdateLicense();
            AddPerformanceCounters();
            _dteEvents.OnBeginShutdown += DTEEvents_OnBeginShutdown;
        }

        void UpdateLicense()
        {
            try
            {
                // When the licensing service is available, its tags are applied now and again on
                // every OnChanged; any failure, including a missing service, is swallowed so
                // telemetry still starts without license data.
                ILicensingService svc = global::Renvilia.VisualStudio.Shell.Services.ILicensingService;
                if (svc != null)
                {
                    UpdateLicense(svc);
                    svc.OnChanged += (s, e) => UpdateLicense((ILicensingService)s);
                }

            }
            catch
            {

            }
        }

        /// <summary>
        /// Lets the service write its tags straight into GlobalProperties; if one of them is the
        /// license-key entry, its value also becomes the account id, and the email entry is set
        /// last.
        /// </summary>
        void UpdateLicense(ILicensingService service)
        {
            try
            {
                IDictionary<string, string> props = _tc.Context.GlobalProperties;
                service.AddFeedbackTags(props);

                string key;
                if (props.TryGetValue(LICENSE_KEY, out key))
                {
                    _tc.Context.User.AccountId = key;
                }

                // EmailOpt casts the feedback service, so an exception there lands in the catch
                // after the tags and account id were already applied.
                props["email"] = EmailOpt;
            }
            catch
            {
                // ignore
            }
        }

        public string EmailOpt => ((PhpFeedbackService)global::Renvilia.VisualStudio.Shell.Services.IFeedbackService).IdeMail;

        ///<summary>
        /// Installs a new <see cref="PerformanceCollectorModule"/> and initializes it with the current <see cref="TelemetryConfiguration"/>.<para/>
        /// Microsoft.ApplicationInsights.PerfCounterCollector must be refered in csproj so this method can use compiled <see cref="PerformanceCollectorModule"/>.
        ///</summary>
        private void AddPerformanceCounters()
        {
            var perfCounterModule = new PerformanceCollectorModule();
            perfCounterModule.Initialize(TelemetryConfiguration.Active);
        }

        private void DTEEvents_OnBeginShutdown()
        {
            // Sends items still buffered by the client before the IDE closes.
            _tc.Flush();
        }

        public void TrackEvent(string eventName, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            // Queued on the thread pool so the caller never waits; no completion is reported back.
            ThreadPool.QueueUserWorkItem(_ => _tc.TrackEvent(eventName, properties, metrics));
        }

        public void TrackException(Exception exception, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Copy Exception.Data so we can track the log file contents
                var data = exception.Data;
                // Only entries with a string key and a non-null string or enum value are copied,
                // overwriting any property of the same name; a null properties argument is
                // replaced by a new dictionary, otherwise the caller's dictionary itself gains the
                // entries.
                if (data != null && data.Count > 0)
                {
                    if (properties == null)
                        properties = new Dictionary<string, string>();

                    // A failure while copying or reading the log stops enrichment but keeps what
                    // was added so far; the exception is still tracked below.
                    try
                    {
                        foreach (DictionaryEntry pair in data)
                        {
                            if (pair.Value == null)
                                continue;

                            var key = pair.Key as string;
                            if (key != null)
                            {
                                if (pair.Value is string || pair.Value is Enum)
                                {
                                    properties[key] = pair.Value.ToString();
                                }
                            }
                        }

                        string logPath; // log.txt path
                        // A LogPath entry naming an existing file has its trimmed lines packed
                        // into chunks stored as Log-0, Log-1 and so on; for lines of 600 and 500
                        // characters the first joins as 601 (newline included), then 601 + 500 is
                        // not under 1024, so Log-0 gets the first line and the second becomes
                        // Log-1 as residue.
                        if (properties.TryGetValue("LogPath", out logPath) && File.Exists(logPath))
                        {
                            int logc = 0;
                            var logl = string.Empty;

                            foreach (string logline in File.ReadLines(logPath))
                            {
                                string log = logline.Trim();

                                if (logl.Length + log.Length < 1024)
                                    logl = logl + "\n" + log; // join
                                else
                                {
                                    properties["Log-" + (logc++)] = logl;
                                    logl = log;
                                }
                            }

                            // residue
                            if (!string.IsNullOrWhiteSpace(logl))
                            {
                                properties["Log-" + (logc++)] = logl;
                            }
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // Track the exception
                _tc.TrackException(exception, properties, metrics);

                // Flushed at once, unlike the other Track methods, so the exception report is sent
                // without waiting for the client's buffer.
                _tc.Flush();
            });
        }

        public Task TrackMetricAsync(string name, double value, IDictionary<string, string> properties = null)
        {
            // Unlike the other Track methods this returns the Task, so callers can await or
            // observe the metric call.
            return Task.Run(() => _tc.TrackMetric(name, value, properties));
        }

        public void TrackTrace(string message, TraceSeverity severity = TraceSeverity.Information, IDictionary<string, string> properties = null)
        {
            ThreadPool.QueueUserWorkItem(_ => _tc.TrackTrace(message, AsSeverityLevel(severity), properties));
        }

        static SeverityLevel AsSeverityLevel(TraceSeverity severity)
        {
            // Any value not listed here, including Information itself, maps to Information.
            switch (severity)
            {
                case TraceSeverity.Verbose: return SeverityLevel.Verbose;
                case TraceSeverity.Warning: return SeverityLevel.Warning;
                case TraceSeverity.Critical: return SeverityLevel.Critical;
                case TraceSeverity.Error: return SeverityLevel.Error;
                default: return SeverityLevel.Information;
            }
        }
    }
}
