/*
 * The public entry for apps. Every call goes to the Core of the time of the call, since an invalid
 * key replaces the Core with a debug-mode one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.InsightsCore;

namespace Xamarin
{
    public static class Insights
    {
        /// <summary>
        /// Initializing with this key starts debug mode: nothing is collected or sent.
        /// </summary>
        public const string DebugModeKey = "debug";

        public enum Severity
        {
            Warning,
            Error,
            Critical
        }

        /// <summary>
        /// Each value is a single bit, so values can be combined. For example, HardwareInfo |
        /// Locale = 17 disables both kinds of field at once. TinyJson leaves out any member whose
        /// JsonFieldType has a bit in common with the disabled set.
        /// </summary>
        [Flags]
        public enum CollectionTypes
        {
            None = 0,
            HardwareInfo = 1,
            Jailbroken = 2,
            NetworkInfo = 4,
            OSInfo = 8,
            Locale = 16
        }

        /// <summary>
        /// Raised during Initialize when the last run left a crash report; the argument is true
        /// for a crash within 5 seconds of its start. Subscribe before Initialize.
        /// </summary>
        public static event EventHandler<bool> HasPendingCrashReport;

        /// <summary>
        /// The delegate is copied to a local first, so an unsubscribe on another thread cannot make
        /// it null between the check and the call.
        /// </summary>
        internal static void InvokeHasPendingCrashReport(bool isStartupCrash)
        {
            var handler = HasPendingCrashReport;
            if (handler != null)
                handler(null, isStartupCrash);
        }

        public static void Initialize(string apiKey, bool blockOnStartupCrashes = false)
        {
            // Platform services are chosen only when none exist yet. The debug key gets
            // DebugModePlatformServices, and any other key gets DotNetPlatformServices. A later
            // Initialize keeps whatever services were set first.
            if (!Device.PlatformServiceExists)
                Device.PlatformServices = apiKey == DebugModeKey ? (IPlatformServices)new DebugModePlatformServices() : new DotNetPlatformServices();
            Device.Core.Initialize(apiKey, blockOnStartupCrashes);
        }

        static Core InitializedCore
        {
            get
            {
                var core = Device.core;
                // A Core whose WebApi is null counts as not initialized. Every public method and
                // property except Initialize passes through here, so each one throws
                // InsightsIsNotInitialized until initialization has succeeded.
                if (core == null || core.WebApi == null)
                    throw new InsightsIsNotInitialized();
                return core;
            }
        }

        static void CheckInitialized()
        {
            // The property is read only for its check; the Core it returns is discarded.
            _ = InitializedCore;
        }

        static MessageProcessor Processor
        {
            // The processor is fetched on every call, so calls reach whichever Core is current at
            // that moment.
            get { return InitializedCore.GetMessageProcessor(); }
        }

        public static void Identify(string uid, IDictionary<string, string> traits)
        {
            Processor.Identify(uid, traits);
        }

        public static void Identify(string uid, string key, string value)
        {
            Processor.Identify(uid, key, value);
        }

        public static void Track(string id, IDictionary<string, string> data = null)
        {
            Processor.Track(id, data);
        }

        public static void Track(string id, string key, string value)
        {
            Processor.Track(id, key, value);
        }

        public static ITrackHandle TrackTime(string id, IDictionary<string, string> data = null)
        {
            return Processor.TrackTime(id, data);
        }

        public static void Report(Exception exception, IDictionary extraData = null, Severity warningLevel = Severity.Warning)
        {
            // Exceptions reported here are always tagged as coming from the user, and their
            // severity defaults to Warning.
            Processor.SubmitException(exception, extraData, MessageProcessor.ExceptionSource.User, warningLevel);
        }

        public static void Report(Exception exception, string key, string value, Severity warningLevel = Severity.Warning)
        {
            Processor.SubmitException(exception, key, value, MessageProcessor.ExceptionSource.User, warningLevel);
        }

        public static Task Save()
        {
            return InitializedCore.Save();
        }

        public static Task SendAllPendingData()
        {
            return InitializedCore.SendAllPendingData();
        }

        /// <summary>
        /// Sends the journals stored by earlier runs, crash reports among them, and deletes them.
        /// </summary>
        public static Task PurgePendingCrashReports()
        {
            return InitializedCore.SendPendingCrashReports();
        }

        public static bool DisableCollection
        {
            get { return InitializedCore.DisableCollection; }
            set { InitializedCore.DisableCollection = value; }
        }

        public static bool DisableDataCommunication
        {
            get { return InitializedCore.DisableDataCommunication; }
            set { InitializedCore.DisableDataCommunication = value; }
        }

        public static bool ForceDataCommunication
        {
            get { return InitializedCore.ForceDataCommunication; }
            set { InitializedCore.ForceDataCommunication = value; }
        }

        public static bool DisableExceptionCatching
        {
            // These two properties read and write static settings on Config and Device, not on the
            // Core, yet they still require initialization first.
            get { CheckInitialized(); return Config.DisableExceptionCatching; }
            set { CheckInitialized(); Config.DisableExceptionCatching = value; }
        }

        public static CollectionTypes DisableCollectionTypes
        {
            get { CheckInitialized(); return Device.DisabledCollectionTypes; }
            set { CheckInitialized(); Device.DisabledCollectionTypes = value; }
        }
    }
}
