/*
 * Sends HTTP requests to the collection service through one shared HttpClient and turns any status
 * outside 2xx into a WebPostFailed exception. The posting methods feed into each other.
 * WebPostBlob builds the URL from the blob and calls WebPostString, which UTF-8 encodes the text
 * (gzipped for GZip) and calls WebPostBytes, which labels the bytes with a content type and posts
 * them. TestPing sends a GET to the host's ping path with the key as a query parameter and returns
 * the response headers, or an empty dictionary on any error. Every call blocks the calling thread
 * until the exchange completes or times out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Xamarin.InsightsCore
{
    class WebPoster45 : IWebPoster
    {
        static object clientLock = new object();
        static HttpClient client_;
        /// <summary>
        /// Created lazily under clientLock so that concurrent first calls build only one client; it
        /// is static, so every WebPoster45 shares it and its 5-second timeout.
        /// </summary>
        static HttpClient client {
            get {
                lock (clientLock) {
                    if (client_ == null) {
                        client_ = new HttpClient ();
                        client_.Timeout = TimeSpan.FromSeconds (Resources.Numbers.NetworkTimeoutLength);
                    }
                }
                return client_;
            }
        }

        public void WebPostBlob (string host, string apiKey, ApiBlob blob)
        {
            WebPostString (host + blob.GetApiPath(apiKey), blob.DataString, States.CompressionType.GZip);
        }

        public void WebPostBytes (string endpoint, byte[] data, States.CompressionType compressionType = States.CompressionType.None)
        {
            var httpContent = GetHttpContent(data, compressionType);
            var response = WebPostContentReturnResponse(endpoint, httpContent);
            // Waits until the response body has been read in full and then discards it, so the
            // call returns only after the whole exchange has finished.
            response.Content.ReadAsStringAsync().Wait();
        }

        public void WebPostString (string endpoint, string json, States.CompressionType compressionType = States.CompressionType.GZip)
        {
            // The text is written through IOWriter, so GZip posts compressed bytes.
            using (var stream = new System.IO.MemoryStream()) {
                IOWriter.WriteStringToStream(stream, json, compressionType);
                WebPostBytes(endpoint, stream.ToArray(), compressionType);
            }
        }

        public IDictionary<string, string> TestPing (string host, string apikey)
        {
            try {
                var message = string.Format ("{0}/{1}?apikey={2}", host, Resources.Api.Ping, apikey);
                var response = WebPostMessageReturnResponse(new HttpRequestMessage(HttpMethod.Get, message));
                Dictionary<string, string> result = new Dictionary<string, string> ();
                foreach (var header in response.Headers) {
                    // Multiple values of one header are concatenated with no separator, so values
                    // "a" and "b" become "ab".
                    result[header.Key] = header.Value.Aggregate<string> ((current, next) => {
                        return current + next;
                    });
                }
                return result;
            } catch (Exception e) {
                Device.PlatformServices.LogDebug (e.Message);
                Device.PlatformServices.LogDebug (e + "");
                return new Dictionary<string, string> ();
            }
        }

        static bool CheckStatusCode (HttpStatusCode statusCode)
        {
            // Accepts only 200–299: 204 passes, while 199 or 301 logs a warning and returns false.
            if ((statusCode < HttpStatusCode.OK) ||
                (statusCode >= HttpStatusCode.MultipleChoices)/*status >= 300*/) {
                Device.PlatformServices.LogWarning  ("Got bad http status code from insights api server: " + ((int)statusCode));
                return false;
            }
            return true;
        }

        static HttpResponseMessage WebPostMessageReturnResponse (HttpRequestMessage message)
        {
            var response = client.SendAsync(message).Result;
            if (!CheckStatusCode (response.StatusCode))
                throw new WebPostFailed (response+"");
            return response;
        }

        static HttpResponseMessage WebPostContentReturnResponse (string endpoint, HttpContent content)
        {
            var response = client.PostAsync(endpoint, content).Result;
            if (!CheckStatusCode (response.StatusCode))
                throw new WebPostFailed (response+"");
            return response;
        }

        static HttpContent GetHttpContent (byte[] data, States.CompressionType compressionType)
        {
            // Only labels the bytes with a content type; nothing here compresses them, so data
            // passed as GZip must already be compressed.
            HttpContent httpContent = new ByteArrayContent(data);
            switch(compressionType) {
                case States.CompressionType.None:
                    httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    break;
                case States.CompressionType.GZip:
                    httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-gzip");
                    break;
                default:
                    throw new Exception("Unknown compressionType: " + compressionType);
            }
            return httpContent;
        }
    }
}
