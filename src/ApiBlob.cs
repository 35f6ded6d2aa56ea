/*
 * Wraps one payload bound for an API endpoint, built either from an Envelope or from a ready
 * string, and renders it as text for posting. DataString produces the text from the envelope on
 * first use and caches it. Equality, hashing, ToString and GetApiPath all work on the endpoint,
 * the revision and that text.
 */
using System.Collections.Concurrent;
using System.Json;
using System.Linq;
using Xamarin.InsightsCore.Attributes;
using System.Security.Cryptography;
using Xamarin.InsightsCore.Json;

using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    class ApiBlob
    {
        public readonly int ApiRevision;

        string dataStringLazyCached = null;

        public string DataString {
            get {
                // A null or empty cache counts as not yet computed, so the envelope, if any, is
                // rendered on first read.
                if (string.IsNullOrEmpty (dataStringLazyCached) && envelope != null) {
                    dataStringLazyCached = this.envelope.ToString ();
                }
                return dataStringLazyCached;
            }
        }

        public readonly string Endpoint;

        [JsonIgnore]
        public readonly long Timestamp;
        [JsonIgnore]
        public readonly long InTimestampOrder;

        readonly Envelope envelope;

        /// <summary>
        /// Blobs built from a string have no envelope, and their Timestamp and InTimestampOrder
        /// stay 0.
        /// </summary>
        public ApiBlob (string endpoint, int apiRevision, string dataString)
        {
            dataStringLazyCached = dataString;
            ApiRevision = apiRevision;
            Endpoint = endpoint;
        }

        public ApiBlob (string endpoint, Envelope dataEnvelope)
        {
            this.envelope = dataEnvelope;
            this.Endpoint = endpoint;
            this.ApiRevision = dataEnvelope.ApiRevision;
            this.Timestamp = dataEnvelope.Timestamp;
            this.InTimestampOrder = dataEnvelope.InTimestampOrder;
        }

        public void LazyCacheDataString ()
        {
            dataStringLazyCached = this.envelope.ToString ();
        }

        public override int GetHashCode ()
        {
            return string.Concat (Endpoint, ApiRevision, DataString).GetHashCode();
        }

        public override bool Equals (object obj)
        {
            // Two blobs are equal when their endpoint, revision and data text match.
            var other = obj as ApiBlob;
            return other != null && other.Endpoint == Endpoint && other.ApiRevision == ApiRevision && other.DataString == DataString;
        }

        public override string ToString ()
        {
            return string.Format ("{0}({1}): {2}", Endpoint, ApiRevision, DataString);
        }

        public string GetApiPath (string apiKey)
        {
            // Example: endpoint "collected", key "k1" and revision 3 give
            // "collected?apikey=k1&apiRevision=3".
            return string.Format ("{0}?apikey={1}&apiRevision={2}", Endpoint, apiKey, ApiRevision);
        }

        public int GetApproximateSizeInBytes ()
        {
            return envelope.ApproximateSizeInBytes ();
        }
    }
}
