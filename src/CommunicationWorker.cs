/*
 * Performs the actual upload for one round: it tests reachability, sends any older journal files
 * on disk oldest first, then posts the fresh journal, gzip-compressed when the platform supports
 * it. QueueCommunication runs that work on the thread pool and turns every exception into a
 * CommunicationResult carrying the journal, so the caller can put the data back. The
 * communicationQueued flag makes an overlapping request fail at once instead of running twice. The
 * target host depends on the API key.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using Xamarin.InsightsCore.States;
using System.Threading.Tasks;

namespace Xamarin.InsightsCore
{
    class CommunicationWorker
    {
        private string apiHost { 
            get {
                // INSIGHTS_API_HOST, when set, points every key at that collector.
                var configuredHost = Environment.GetEnvironmentVariable ("INSIGHTS_API_HOST");
                if (!string.IsNullOrEmpty (configuredHost))
                    return configuredHost;
                // Keys starting with "eu-" are sent to a second collector host; all other keys go
                // to the default one.
                if (apiKey.StartsWith ("eu-"))
                    return Resources.ApiHosts.Europe;
                return Resources.ApiHosts.Global;
            }
        }

        readonly INetworkAvailability networkAvailability;
        readonly IWebPoster webPoster;
        bool communicationQueued = false;
        private readonly string apiKey;

        public bool IsBusy {
            get {
                return this.communicationQueued;
            }
        }


        /// <summary>
        /// A result with a null Exception means success; Failure keeps the journal so its contents
        /// can be cached again.
        /// </summary>
        public struct CommunicationResult
        {
            public Exception Exception;
            public Journal QueuedJournal;

            public static CommunicationResult Failure (Exception failure, Journal journal)
            {
                return new CommunicationResult { Exception = failure, QueuedJournal = journal };
            }

            public static CommunicationResult Success ()
            {
                return new CommunicationResult ();
            }
        }


        /// <summary>
        /// The availability checker gets its own web poster, separate from the one used for posting
        /// data.
        /// </summary>
        public CommunicationWorker (string apiKey) : this (apiKey, new NetworkAvailability(Device.PlatformServices.CreateWebPoster()), Device.platformServices.CreateWebPoster ())
        {
        }

        public CommunicationWorker (string apiKey, INetworkAvailability networkAvailability) : this(apiKey, networkAvailability, Device.platformServices.CreateWebPoster())
        {
        }

        public CommunicationWorker (string apiKey, INetworkAvailability networkAvailability, IWebPoster webPoster)
        {
            this.networkAvailability = networkAvailability;
            this.apiKey = apiKey;
            this.webPoster = webPoster;
        }


        public Task<CommunicationResult> QueueCommunication ()
        {
            return QueueCommunication (null);
        }

        public Task<CommunicationResult> QueueCommunication (Journal upstreamedData)
        {
            // A second call while one is running returns an already finished failure instead of
            // waiting.
            if (communicationQueued) {
                return Utilities.GetCompletedTask (CommunicationResult.Failure (new Exception ("Communication already queued."), upstreamedData));
            } else {
                communicationQueued = true;
                return Task.Run (() => {
                    CommunicationResult result;
                    try {
                        result = AttemptCommunication (upstreamedData);
                    } catch (Exception error) {
                        // Exceptions become a failure result, so the returned task completes
                        // normally and the flag below is always cleared.
                        result = CommunicationResult.Failure (error, upstreamedData);
                    }
                    communicationQueued = false;
                    return result;
                });
            }
        }


        internal void SendData (string data)
        {
            // Whitespace-only input or an empty JSON array such as "[ ]" is skipped without
            // posting.
            if (string.IsNullOrWhiteSpace (data) || emptyJournal.IsMatch (data)) {
                Device.PlatformServices.LogDebug ("SendData failed, no data or empty journal");
                return;
            }

            if (Device.PlatformServices.IsCompressedStreamSupported ()) {
                using (var outStream = new MemoryStream ()) {
                    var gzipStream = Device.PlatformServices.GetCompressedStream (outStream, CompressionMode.Compress);
                    var buf = System.Text.Encoding.UTF8.GetBytes (data);
                    gzipStream.Write (buf, 0, buf.Length);
                    gzipStream.Flush();
                    // Disposing the compressing wrapper before ToArray lets it write its remaining
                    // bytes; the check leaves outStream open when the platform returns that same
                    // stream.
                    if(gzipStream != outStream) gzipStream.Dispose();
                    SendData (outStream.ToArray (), CompressionType.GZip);
                }
            } else {
                // Without compression the text is posted as plain JSON; currentTime carries the
                // client's Unix timestamp.
                var messageUri = string.Format ("{0}/{1}?apikey={2}&currentTime={3}", apiHost, Resources.Api.Collected, apiKey, Utilities.GetUnixTimestamp());

                webPoster.WebPostString (messageUri, data, CompressionType.None);        
            }
        }

        private void SendData(byte[] data, CompressionType compressionType) {
            // An empty byte array is logged and dropped rather than posted.
            if (data.Length < 1) {
                Device.PlatformServices.LogDebug ("(" + GetHashCode() + ")SendData failed, no data");
                return;
            }

            var messageUri = string.Format ("{0}/{1}?apikey={2}&currentTime={3}", apiHost, Resources.Api.Collected, apiKey, Utilities.GetUnixTimestamp());

            Device.PlatformServices.LogDebug ("Sending data to: " + apiHost + "/collected - " + data.Length + " bytes");

            webPoster.WebPostBytes (messageUri, data, compressionType);
        }

        /**
         * expects the network communication semaphore to be claimed before calling.
         * Deletes all journal files that are older than the current one that were successfully sent.
         * Returns true if all old journal entries were successfully sent, false otherwise.
         */
        public bool SendOldJournals (string skipJournalFilename)
        {
            if (!networkAvailability.IsActive)
                return false;

            JournalFilenameMangler nameHelper;

            // Deleting each returned name, including the skipped one, is what advances the loop;
            // an exception from SendData leaves that file in place and ends the loop.
            while ((nameHelper = JournalManager.GetOldestJournalFilenameFromConfigDirectory (this.apiKey)) != null) {
                // A saved journal is listed under its name with ".gz" when compressed.
                if (nameHelper.JournalName != skipJournalFilename && nameHelper.JournalName != skipJournalFilename + ".gz") {
                    // Rechecked for each file, so losing the network partway through returns false
                    // and keeps the remaining files.
                    if (!networkAvailability.IsActive)
                        return false;
                    
                    Device.PlatformServices.LogDebug ("sending old data to insights: " + nameHelper.JournalName);

                    var data = IOWriter.ReadRawDiskImage (nameHelper.JournalName);
                    SendData (data, nameHelper.JournalName.EndsWith (".gz") ? CompressionType.GZip : CompressionType.None);
                }
                
                JournalManager.DeleteJournal (nameHelper.JournalName);
            }

            return true;
        }

        CommunicationResult AttemptCommunication (Journal upstreamedData)
        {
            var skipThisJournalName = upstreamedData != null ? upstreamedData.JournalName : "";
            // Runs first so that the IsActive checks below reflect the latest ping.
            TestCommunication ();

            // Old journals go out before the fresh one. If SendOldJournals returns false or the
            // network is inactive, the result is a failure that carries the fresh journal and uses
            // IsActiveReason as its message.
            if (networkAvailability.IsActive && SendOldJournals (skipThisJournalName) && networkAvailability.IsActive) {
                // A null or empty journal posts nothing and still counts as success.
                if (upstreamedData != null && upstreamedData.Count > 0) {
                    try {

                        Device.PlatformServices.LogDebug ("sending fresh data to insights: " + upstreamedData.JournalName);
                        SendData (upstreamedData.JsonRepresentation);

                    } catch (Exception e) {
                        return CommunicationResult.Failure (e, upstreamedData);
                    }
                }
                Device.PlatformServices.LogDebug ("Data sent without exception");
                return CommunicationResult.Success ();
            }

            return CommunicationResult.Failure (new Exception (networkAvailability.IsActiveReason), upstreamedData);
        }
        
        public void TestCommunication()
        {
            networkAvailability.TestCommunication (apiHost, apiKey);
        }

        /// <summary>
        /// Matches optional whitespace around optional brackets, for example "", "  ", "[]" and " [
        /// ] ".
        /// </summary>
        static readonly Regex emptyJournal = new Regex(@"^\s*\[?\s*\]?\s*$");
    }
}
