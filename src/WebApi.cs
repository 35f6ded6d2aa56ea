/*
 * Owns the current journal of one API key and turns each submission into an ApiBlob for its
 * endpoint. Every submission hints the communication manager that new data waits. Device info and
 * identity are compared with the hash stored from their last submission, so unchanged ones are not
 * queued again on every start.
 */
using System;
using System.Collections.Generic;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
    internal class WebApi
    {
        readonly string apiKey;
        readonly object journalLock = new object();
        Journal journal;
        CachedString deviceInfoHash;
        CachedString identityHash;

        public volatile string LinkedIdentity = "";

        public WebApi(string apiKey)
        {
            this.apiKey = apiKey;
            journal = new Journal(apiKey);
        }

        public string JournalName
        {
            get { lock (journalLock) return journal.JournalName; }
        }

        public void SubmitIdentifyInformation(string uid, IDictionary<string, string> traits)
        {
            var identity = new Identity(uid, traits ?? new Dictionary<string, string>());
            if (identityHash == null)
                identityHash = new CachedString(Core.GetResourceId("xamIdentity", apiKey));
            if (identityHash.Update(identity.GetRepresentation()))
                Submit(new ApiBlob(Resources.Api.Identity, identity));
        }

        public void SubmitTrackInformation(string id, IDictionary<string, string> table)
        {
            Submit(new ApiBlob(Resources.Api.Track, new Track(LinkedIdentity, id, table)));
        }

        public void SubmitException(Exception exception, string sourceString, Insights.Severity severity)
        {
            var rawException = RawException.GetRawException(LinkedIdentity, exception, severity);
            rawException.Source = sourceString;
            Submit(new ApiBlob(Resources.Api.Crash, rawException));
        }

        public void SubmitCrashBlob(byte[] blob, string type)
        {
            var data = new Dictionary<string, object> {
                { "DeviceId", Device.Id },
                { "LinkedIdentity", LinkedIdentity },
                { "Timestamp", Utilities.GetMillisecondsSinceEpoch() },
                { "BlobType", type },
                { "Blob", Convert.ToBase64String(blob) }
            };
            Submit(new ApiBlob(Resources.Api.CrashBlob, 6, TinyJson.Serialize(data)));
        }

        /// <summary>
        /// Device info equal to the last submitted is queued only when evenWhenUnchanged is set,
        /// as it is when the collector asks for it.
        /// </summary>
        public void SubmitDeviceInfo(DeviceInfo deviceInfo, bool evenWhenUnchanged = false)
        {
            if (deviceInfoHash == null)
                deviceInfoHash = new CachedString(Core.GetResourceId("xamDeviceInfo", apiKey));
            if (deviceInfoHash.Update(deviceInfo.Data.GetRepresentation()) || evenWhenUnchanged)
                Submit(new ApiBlob(Resources.Api.Device, deviceInfo));
        }

        void Submit(ApiBlob blob)
        {
            // Rendered now, so the blob holds the state of the time of the call.
            blob.LazyCacheDataString();
            lock (journalLock)
                journal.Enqueue(blob);
            MessageBus.FireEvent(MessageBusEvent.HintNewData);
        }

        /// <summary>
        /// Takes back the blobs of a journal that failed to send; a taken journal's own file is
        /// deleted, since its blobs are now saved with the current journal and would be sent twice.
        /// </summary>
        public void AddBlobsToCache(IEnumerable<ApiBlob> blobs)
        {
            lock (journalLock) {
                foreach (var blob in blobs)
                    journal.Enqueue(blob);
            }
            var taken = blobs as Journal;
            if (taken != null)
                taken.DeleteFile();
        }

        public bool HasCachedData()
        {
            lock (journalLock)
                return journal.Count > 0;
        }

        /// <summary>
        /// Hands the current journal over and starts a new one.
        /// </summary>
        public Journal TakeJournal()
        {
            lock (journalLock) {
                var taken = journal;
                journal = new Journal(apiKey);
                return taken;
            }
        }

        /// <summary>
        /// Closes the journal to disk: written when it holds data, its file deleted when empty.
        /// </summary>
        public void Save()
        {
            lock (journalLock)
                journal.Close();
        }

        /// <summary>
        /// Writes the journal at once, for when the process may be about to end.
        /// </summary>
        public void ForceSave()
        {
            lock (journalLock)
                journal.WriteToDisk();
        }
    }
}
