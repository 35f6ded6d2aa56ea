/*
 * Runs the analytics client: it wires a WebApi, a network-availability gate, a MessageProcessor
 * and a CommunicationManager together, subscribes to platform and task-scheduler events, and turns
 * them into tracked app-state, network, crash and internal-exception messages. Initialize must run
 * first, because until WebApi is set DoChecks makes the exception, crash and termination handlers
 * return early. With the debug-mode key the components are built but no handlers or message-bus
 * listeners are attached. A crash leaves a small note file keyed by API key, which the next start
 * reads to raise a pending-crash event. DisableInsights swaps in a debug-mode Core before
 * disposing this one and deleting stored data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.States;
using Xamarin.InsightsCore.Resources.TrackStrings;

namespace Xamarin.InsightsCore
{
    internal class Core : IDisposable
    {
        /// <summary>
        /// Milliseconds since epoch at construction; ProcessUnhandledException compares against it
        /// to tell crashes in the first 5000 ms from later ones.
        /// </summary>
        private readonly long startupTime;

        internal WebApi WebApi;

        /// <summary>
        /// Volatile because Dispose nulls these three while the delayed device-info continuation
        /// and platform callbacks may still read them from other threads.
        /// </summary>
        private volatile INetworkAvailability networkAvailability;
        private volatile MessageProcessor messageProcessor;
        private volatile CommunicationManager communicationManager;

        /// <summary>
        /// Kept in fields so Dispose can unsubscribe the exact lambda instances that
        /// SetupPlatformServices attached.
        /// </summary>
        private EventHandler<BackgroundedChangedEventArgs> backgroundStateChangeHandler;
        private EventHandler<EventArgs> terminatingHandler;

        /// <summary>
        /// Set once by Dispose; it makes repeated disposal do nothing and stops the delayed
        /// device-info submission.
        /// </summary>
        private bool disposedValue;

        public Core()
        {
            startupTime = Utilities.GetMillisecondsSinceEpoch();

            // Config is shared static state, so every new Core, including the one DisableInsights
            // creates, clears all four switches, a previous silent disable among them.
            Config.DisableExceptionCatching = false;
            Config.disableDataCommunication = false;
            Config.silentDisable = false;
            Config.disableCollection = false;
        }

        public bool ForceDataCommunication
        {
            get
            {
                // In debug mode this reads false whatever the availability object holds.
                return !Config.ClientDebugMode && networkAvailability.ForceCommunication;
            }

            set
            {
                if (Config.ClientDebugMode)
                    return;

                networkAvailability.ForceCommunication = value;

                // Forcing communication on also clears the communication manager's recorded
                // failures.
                if (value)
                    communicationManager.ResetFailures();
            }
        }

        public bool DisableCollection
        {
            get { return Config.disableCollection; }
            set { Config.disableCollection = value; }
        }

        public bool DisableDataCommunication
        {
            get { return Config.disableDataCommunication; }
            set
            {
                if (value)
                    Device.PlatformServices.LogWarning("Insights data communication has been manually disabled");
                else
                    Device.PlatformServices.LogWarning("Insights data communication has been manually enabled");
                // The flag is stored and failures are reset even in debug mode; only the
                // availability gate and the new-data hint are skipped there.
                Config.disableDataCommunication = value;

                if (!value)
                    communicationManager.ResetFailures();

                if (Config.ClientDebugMode)
                    return;

                // The availability gate is active exactly when communication is not disabled;
                // re-enabling also fires HintNewData on the message bus.
                networkAvailability.IsActive = !value;

                if (!value)
                    MessageBus.FireEvent(MessageBusEvent.HintNewData);
            }
        }

        /// <summary>
        /// Returns true when the caller should do nothing: before Initialize (also printing a
        /// console hint), after a silent disable, or while collection is disabled.
        /// </summary>
        private bool DoChecks()
        {
            if (WebApi == null)
            {
                Console.WriteLine("Insights must be initialized before any api will function");
                return true;
            }

            return Config.silentDisable || DisableCollection;
        }

        private void HandleInternalException(object source, PortableUnhandledExceptionEventArgs arguments)
        {
            var exception = arguments.Exception;

            //Don't listen to internal exceptions if we're already disabled
            if (DoChecks())
                return;

            // A DisableInsights flag sets silentDisable, so later DoChecks calls return true and
            // the guarded handlers go quiet; the triggering exception is still submitted below.
            if (arguments.DisableInsights)
            {
                Config.silentDisable = arguments.DisableInsights;
                Device.PlatformServices.LogWarning("Internal Exception Detected - Insights is now disabling itself: " + exception);
            }
            else
            {
                Device.PlatformServices.LogDebug("Internal Exception Detected: " + exception);
            }

            messageProcessor.SubmitInternalException(exception);
        }

        /// <summary>
        /// Null, empty or whitespace keys throw. The debug-mode key gets a debug availability
        /// object and a poster that sends nothing; any other key gets the platform's poster and a
        /// NetworkAvailability built around that same poster.
        /// </summary>
        public void Initialize(string clientApiKey, bool blockOnStartupCrashes = false)
        {
            if (string.IsNullOrWhiteSpace(clientApiKey))
                throw new InvalidInitialization("ApiKey is empty");

            if (clientApiKey == Insights.DebugModeKey)
            {
                Initialize(clientApiKey, new WebApi(clientApiKey), new DebugNetworkAvailability(), new DebugModeWebPoster());
                return;
            }

            var webPoster = Device.PlatformServices.CreateWebPoster();
            var availability = new NetworkAvailability(webPoster);
            Initialize(clientApiKey, new WebApi(clientApiKey), availability, webPoster, blockOnStartupCrashes);
        }

        /// <summary>
        /// Example: baseId "xamPendingCrashReport", apiKey "abc" and suffix ".note" give
        /// "xamPendingCrashReport-abc.note".
        /// </summary>
        internal static string GetResourceId(string baseId, string apiKey, string suffix = ".hash")
        {
            return string.Format("{0}-{1}{2}", baseId, apiKey, suffix);
        }

        /// <summary>
        /// Later calls return at once because WebApi is already set. Config.apiKey and the
        /// components are assigned before ClientDebugMode is computed and before any handler is
        /// attached, since the handlers rely on them.
        /// </summary>
        public void Initialize(string apikey, WebApi webApi, INetworkAvailability givenNetworkAvailability, IWebPoster webPoster, bool blockOnStartupCrashes = false)
        {
            if (WebApi != null)
                return;

            Config.apiKey = apikey;
            WebApi = webApi;
            networkAvailability = givenNetworkAvailability;
            messageProcessor = new MessageProcessor(webApi);
            communicationManager = new CommunicationManager(Config.apiKey, messageProcessor, givenNetworkAvailability, webPoster);
            Config.ClientDebugMode = Config.apiKey == Insights.DebugModeKey;

            if (Config.ClientDebugMode)
                return;

            //This should be their first process
            SetupUnhandledExceptionHandlers();

            SetupPlatformServices();

            // An invalid-key hint from the message bus tears this instance down through
            // DisableInsights.
            MessageBus.AddListener(MessageBusEvent.HintInvalidKey, (eventName, extraData) => DisableInsights());
            // The collector asks for device info when it has none; it is sent even when unchanged.
            MessageBus.AddListener(MessageBusEvent.SendDeviceInfo, (eventName, extraData) => messageProcessor.SubmitDeviceInfo(true));

            messageProcessor.Track(AppState.Key, AppState.Status, AppState.Started);

            // Device info is submitted on a continuation about 5000 ms after initialization; the
            // disposed check and the null-conditional call cover a Core that was disposed in the
            // meantime.
            Utilities.Delay(5000).ContinueWith(task =>
            {
                //If this is disposed by the time this fires, we don't want it.
                if (!disposedValue) 
                    messageProcessor?.SubmitDeviceInfo();
            });

            // Subscribe to the HasPendingCrashReport to purge startup crash reports before they are sent
            // if blockOnStartupCrashes has been set.
            if (blockOnStartupCrashes)
            {
                // Wait blocks the raising thread until the purge finishes, so startup crash
                // reports are gone before the raising code continues.
                Insights.HasPendingCrashReport += (sender, isStartupCrash) =>
                {
                    //when called it will purge the startup crashes
                    if (isStartupCrash)
                        Insights.PurgePendingCrashReports().Wait();
                };
            }

            // Runs after the handler above is attached, so a startup crash left by the previous
            // run can still be purged.
            CheckForPendingCrashReports();
        }

        public MessageProcessor GetMessageProcessor()
        {
            return messageProcessor;
        }

        /// <summary>
        /// The global Core is replaced with a debug-mode one before this instance is disposed, so
        /// callers going through Device.Core still get a working object. The key is captured first
        /// because initializing the new Core overwrites Config.apiKey with the debug key.
        /// </summary>
        private void DisableInsights()
        {
            var apiKey = Config.apiKey;

            Device.core = new Core();
            Device.core.Initialize(Insights.DebugModeKey);
            Dispose();

            IOWriter.DeleteFile(GetResourceId("xamPendingStartupCrashReport", apiKey, ".note"));
            IOWriter.DeleteFile(GetResourceId("xamPendingCrashReport", apiKey, ".note"));
            IOWriter.DeleteFile("xamInsightsLastCommunicationTime.cache");

            // Deletes every listed file whose name contains the journal marker.
            foreach (var candidate in Device.PlatformServices.GetDirectoryListing())
            {
                if (candidate.Contains("XamarinInsightsJournal"))
                    IOWriter.DeleteFile(candidate);
            }
        }

        /// <summary>
        /// Scans the directory listing for the two note files ProcessUnhandledException writes for
        /// this API key and raises HasPendingCrashReport once, passing whether a startup crash was
        /// found. It then deletes the notes so the next start does not raise the event again. The
        /// loop stops as soon as a startup note is seen.
        /// </summary>
        private void CheckForPendingCrashReports()
        {
            bool hasPendingCrashReport = false;
            bool hasPendingStartupCrashReport = false;

            var pendingCrashReport = GetResourceId("xamPendingCrashReport", Config.apiKey, ".note");
            var pendingStartupCrashReport = GetResourceId("xamPendingStartupCrashReport", Config.apiKey, ".note");

            foreach (string filename in Device.platformServices.GetDirectoryListing())
            {
                if (filename.EndsWith(pendingCrashReport))
                    hasPendingCrashReport = true;

                if (!filename.EndsWith(pendingStartupCrashReport))
                    continue;

                hasPendingStartupCrashReport = true;
                break;
            }

            if (hasPendingCrashReport || hasPendingStartupCrashReport)
                Insights.InvokeHasPendingCrashReport(hasPendingStartupCrashReport);

            if (hasPendingCrashReport)
                IOWriter.DeleteFile(pendingCrashReport);

            if (hasPendingStartupCrashReport)
                IOWriter.DeleteFile(pendingStartupCrashReport);
        }

        /// <summary>
        /// Internal, platform-unhandled and unobserved-task exceptions all come into this Core; the
        /// last two go through OnUnhandledException.
        /// </summary>
        private void SetupUnhandledExceptionHandlers()
        {
            Device.PlatformServices.InternalException += HandleInternalException;
            Device.PlatformServices.UnhandledException += PlatformServicesOnUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
        }

        private void SetupPlatformServices()
        {
            backgroundStateChangeHandler = (sender, change) => OnBackgroundStateChange(change.IsBackgrounded);
            terminatingHandler = (source, args) => OnTerminating();
            Device.PlatformServices.BackgroundStateChange += backgroundStateChangeHandler;
            Device.PlatformServices.Terminating += terminatingHandler;
            Device.PlatformServices.NewCrashBlob += OnNewCrashBlob;
            Device.PlatformServices.NetworkChanged += OnNetworkChanged;
            Device.PlatformServices.TrackEvent += PlatformServicesOnTrackEvent;
            // Ready is called only after every handler above is attached, so any event the
            // platform raises once ready finds them in place.
            Device.PlatformServices.Ready();
        }

        private void PlatformServicesOnTrackEvent(object sender, PortableTrackEventArgs portableTrackEventArgs)
        {
            messageProcessor.Track(portableTrackEventArgs.ID, portableTrackEventArgs.Data);
        }

        /// <summary>
        /// Updates the availability gate, tracks a network-change event with status and detail, and
        /// clears failure counts. Example: Limited maps to StatusCellular, and with the
        /// one-argument event-args constructor the detail is "cellular". Any state not listed maps
        /// to StatusUnknown.
        /// </summary>
        private void OnNetworkChanged(object sender, FuzzyNetworkChangeEventArgs fuzzyNetworkChangeEventArgs)
        {
            FuzzyNetworkState fuzzyState = fuzzyNetworkChangeEventArgs.State;
            networkAvailability.NetworkState = fuzzyState;

            string networkStatus;
            switch (fuzzyState)
            {
                case FuzzyNetworkState.Unlimited:
                    networkStatus = NetworkChange.StatusWifi;
                    break;
                case FuzzyNetworkState.Limited:
                    networkStatus = NetworkChange.StatusCellular;
                    break;
                case FuzzyNetworkState.Expensive:
                    networkStatus = NetworkChange.StatusRoaming;
                    break;
                default:
                    networkStatus = NetworkChange.StatusUnknown;
                    break;
            }

            var info = new Dictionary<string, string>
            {
                {NetworkChange.Status, networkStatus},
                {NetworkChange.DetailedStatus, fuzzyNetworkChangeEventArgs.DetailedNetworkType}
            };

            messageProcessor.Track(NetworkChange.Key, info);
            communicationManager.ResetFailures();
        }

        /// <summary>
        /// A failure while submitting the blob is re-emitted as an internal exception instead of
        /// being thrown back into the platform.
        /// </summary>
        private void OnNewCrashBlob(object source, PortableCrashBlobEventArgs args)
        {
            if (DoChecks())
                return;
      
            try
            {
                messageProcessor.SubmitCrashBlob(args.Blob, args.BlobType);
            }
            catch (Exception ex)
            {
                Device.PlatformServices.EmitInternalException(ex);
            }
        }

        /// <summary>
        /// Sends only data already stored by the communication manager.
        /// </summary>
        public Task SendPendingCrashReports()
        {
            return communicationManager.SendStoredData();
        }

        /// <summary>
        /// Takes the latest journal first, then starts communication.
        /// </summary>
        public Task SendAllPendingData()
        {
            return communicationManager.GetLatestJournalAndBeginCommunication();
        }

        /// <summary>
        /// Tracks Backgrounded or Resumed; any error is re-emitted as an internal exception.
        /// </summary>
        private void OnBackgroundStateChange(bool backgroundState)
        {
            try
            {
                string status = backgroundState ? AppState.Backgrounded : AppState.Resumed;
                messageProcessor.Track(AppState.Key, AppState.Status, status);
            }
            catch (Exception ex)
            {
                Device.PlatformServices.EmitInternalException(ex);
            }
        }

        /// <summary>
        /// Terminated is tracked before Save so it is part of what is saved; a synchronous save and
        /// a send of stored data follow.
        /// </summary>
        private void OnTerminating()
        {
            if (DoChecks())
                return;

            try
            {
                messageProcessor.Track(AppState.Key, AppState.Status, AppState.Terminated);
                messageProcessor.Save();
            }
            catch (Exception ex)
            {
                Device.PlatformServices.EmitInternalException(ex);
            }

            messageProcessor.SyncSave();
            communicationManager.SendStoredData();
        }

        /// <summary>
        /// Runs the processor's Save on the thread pool and returns that task.
        /// </summary>
        internal Task Save()
        {
            return Task.Run(() => messageProcessor.Save());
        }

        /// <summary>
        /// When DisableExceptionCatching is set, automatically caught exceptions stop here, while
        /// direct calls to ProcessUnhandledException still record them.
        /// </summary>
        internal void OnUnhandledException(Exception exception)
        {
            if (DoChecks())
                return;

            if (Config.DisableExceptionCatching)
                return;

            ProcessUnhandledException(exception);
        }

        internal void ProcessUnhandledException(Exception exception, System.Collections.IDictionary extraData = null)
        {
            if (DoChecks())
                return;

            // Example: a crash 3200 ms after construction writes the empty startup note for this
            // key, and one at 5000 ms or later writes the regular note. The note only marks that a
            // crash happened; CheckForPendingCrashReports reads it on the next start.
            if (Utilities.GetMillisecondsSinceEpoch() - startupTime < 5000)
                IOWriter.WriteDiskImage(GetResourceId("xamPendingStartupCrashReport", Config.apiKey, ".note"), "", CompressionMode.Uncompressed);
            else
                IOWriter.WriteDiskImage(GetResourceId("xamPendingCrashReport", Config.apiKey, ".note"), "", CompressionMode.Uncompressed);

            messageProcessor.Track(AppState.Key, AppState.Status, AppState.Crashed);
            messageProcessor.SubmitUnhandledException(exception, extraData);
            // Unlike Save, this save is synchronous, so the crash data is stored before the method
            // returns.
            messageProcessor.SyncSave();
        }

        private void PlatformServicesOnUnhandledException(object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
        {
            if (DoChecks())
                return;

            // Unsubscribes itself first, so this path reports at most one platform unhandled
            // exception per Core.
            Device.PlatformServices.UnhandledException -= PlatformServicesOnUnhandledException;
            OnUnhandledException(portableUnhandledExceptionEventArgs.Exception);
        }

        private void TaskSchedulerOnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            if (DoChecks())
                return;

            // Likewise unsubscribes first, so at most one unobserved task exception is reported
            // per Core.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= TaskSchedulerOnUnobservedTaskException;
            OnUnhandledException(unobservedTaskExceptionEventArgs.Exception);
        }

        #region IDisposable Support

        /// <summary>
        /// Disposes the communication manager, removes message-bus listeners, clears the three
        /// component references and detaches the handlers attached in
        /// SetupUnhandledExceptionHandlers and SetupPlatformServices; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    communicationManager.Dispose();
                    
                    MessageBus.RemoveListeners();

                    networkAvailability = null;
                    messageProcessor = null;
                    communicationManager = null;

                    Device.PlatformServices.InternalException -= HandleInternalException;
                    Device.PlatformServices.UnhandledException -= PlatformServicesOnUnhandledException;
                    System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= TaskSchedulerOnUnobservedTaskException;
                    Device.PlatformServices.BackgroundStateChange -= backgroundStateChangeHandler;

                    Device.PlatformServices.Terminating -= terminatingHandler;
                    Device.PlatformServices.NewCrashBlob -= OnNewCrashBlob;
                    Device.PlatformServices.NetworkChanged -= OnNetworkChanged;
                    Device.PlatformServices.TrackEvent -= PlatformServicesOnTrackEvent;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
