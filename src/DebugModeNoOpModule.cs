/*
 * Implements the platform interfaces for debug mode, where Core.Initialize with the debug key
 * receives DebugNetworkAvailability and DebugModeWebPoster. Posts are dropped and the stopwatch
 * never advances. The exception processor reports only the exception's own stack trace. The
 * availability object reports an unlimited, active network unless its disableCommunication field
 * is set.
 */
using System;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.IO;

namespace Xamarin.InsightsCore
{
    /// <summary>
    /// Every call is ignored, so ElapsedMilliseconds stays 0 whatever is started or stopped.
    /// </summary>
    internal class DebugModeStopWatch : IStopwatch
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void Restart()
        {
        }

        public long ElapsedMilliseconds
        {
            get { return 0; }
        }
    }

    internal class DebugModeWebPoster : IWebPoster
    {
        /// <summary>
        /// Public flags that shape the TestPing reply; the constructor sets both to false.
        /// </summary>
        public bool ShouldReturnPingTrue;
        public bool ShouldReturnNewDeviceInfoRequest;

        public DebugModeWebPoster()
        {
            ShouldReturnPingTrue = false;
            ShouldReturnNewDeviceInfoRequest = false;
        }

        /// <summary>
        /// The post methods accept their payloads and drop them; no request is made, and the
        /// callback passed to WebPostStringWithCallback is never invoked.
        /// </summary>
        public void WebPostBlob(string host, string apikey, ApiBlob blob)
        { }

        public void WebPostString(string endpoint, string json, CompressionType compressionType = CompressionType.None)
        { }

        public void WebPostBytes(string endpoint, byte[] data, CompressionType compressionType = CompressionType.None)
        { }

        /// <summary>
        /// Builds a new header map each call: ShouldReturnPingTrue adds an X-Pong key and
        /// ShouldReturnNewDeviceInfoRequest adds an X-Request-DeviceInfo key. Only the keys'
        /// presence is set here, and with both flags false the map is empty.
        /// </summary>
        public IDictionary<string, string> TestPing(string host, string apikey)
        {
            IDictionary<string, string> response = new Dictionary<string, string>();
            if (ShouldReturnPingTrue)
                response["X-Pong"] = "";
            if (ShouldReturnNewDeviceInfoRequest)
                response["X-Request-DeviceInfo"] = "";

            return response;
        }

        public void WebPostStringWithCallback(string endpoint, string message, WebPostBlobWithCallbackCallback callback)
        { }
    }

    /// <summary>
    /// Exception processing without platform data: the stack trace is the exception's own
    /// StackTrace, which is null if it was never thrown. Extra data is null and the log list is
    /// empty.
    /// </summary>
    class DebugModeExceptionProcessor : IExceptionProcessor
    {
        public string GetStackTrace(Exception exception)
        {
            return exception.StackTrace;
        }

        public IDictionary GatherExtraDataForException(Exception exception)
        {
            return null;
        }

        public IEnumerable<Log> GatherLogs()
        {
            return new List<Log>();
        }
    }

    /// <summary>
    /// LogDebug, LogWarning, EmitInternalException, Ready and the public OnUnhandledException do
    /// nothing. CreateWebPoster, GetStopwatch and GetExceptionProcessor return a new instance of
    /// the debug types above on each call.
    /// </summary>
    internal sealed class DebugModePlatformServices : IPlatformServices
    {
        public event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
        public event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;
        public event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;
        public event EventHandler<EventArgs> Terminating;
        public event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;
        public event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;
        public event EventHandler<PortableTrackEventArgs> TrackEvent;

        public void Ready()
        {
        }

        public void InjectMockEventEmitter(IMockUnhandledExceptionEventEmitter eventEmitter)
        {
            throw new NotImplementedException();
        }

        public Assembly[] GetAssemblies()
        {
            throw new NotImplementedException();
        }

        string IPlatformServices.GetDeviceId()
        {
            throw new NotImplementedException();
        }

        public bool IsBackgrounded()
        {
            throw new NotImplementedException();
        }

        public IExceptionProcessor GetExceptionProcessor()
        {
            return new DebugModeExceptionProcessor();
        }

        public AppState GetAppState()
        {
            throw new NotImplementedException();
        }

        public DeviceState GetDeviceState()
        {
            throw new NotImplementedException();
        }

        public Stream GetFileWriteStream(string id)
        {
            throw new NotImplementedException();
        }

        public Stream GetFileWriteStreamBlocking(string id)
        {
            throw new NotImplementedException();
        }

        public string[] GetDirectoryListing()
        {
            throw new NotImplementedException();
        }

        public void DeleteFile(string filename)
        {
            throw new NotImplementedException();
        }

        public AppState GetAppStateBlocking()
        {
            throw new NotImplementedException();
        }

        public DeviceState GetDeviceStateBlocking()
        {
            throw new NotImplementedException();
        }

        public string GetAppVersion()
        {
            throw new NotImplementedException();
        }

        public DeviceInfoData GetDeviceInfoData()
        {
            throw new NotImplementedException();
        }

        public DeviceInfoData GetDeviceInfoDataBlocking()
        {
            throw new NotImplementedException();
        }

        public Stream GetFileReadStream(string id)
        {
            throw new NotImplementedException();
        }

        public void LogDebug(string message)
        {
        }

        public void LogWarning(string message)
        {
        }

        public bool IsCompressedStreamSupported()
        {
            throw new NotImplementedException();
        }

        public Stream GetCompressedStream(Stream stream, CompressionMode compressionMode)
        {
            throw new NotImplementedException();
        }

        public IWebPoster CreateWebPoster()
        {
            return new DebugModeWebPoster();
        }

        public IStopwatch GetStopwatch()
        {
            return new DebugModeStopWatch();
        }

        public string GenerateHash(string input)
        {
            throw new NotImplementedException();
        }

        public void EmitInternalException(Exception exception, bool disableInsights = false)
        {
        }

        /// <summary>
        /// UTC milliseconds since the Unix epoch; the cast truncates the fractional
        /// TotalMilliseconds, so 1500.9 ms becomes 1500.
        /// </summary>
        public long GetMilliSecondsSinceEpoch()
        {
            return (long)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, 0))).TotalMilliseconds;
        }

        public string SystemLogs()
        {
            return "";
        }

        public Task<string> GetDeviceId()
        {
            throw new NotImplementedException();
        }

        public void OnUnhandledException(object sender, PortableUnhandledExceptionEventArgs args)
        {
        }

        /// <summary>
        /// Each raiser copies the event to a local first, so an unsubscribe on another thread
        /// between the null check and the call cannot cause a null invocation.
        /// </summary>
        private void OnBackgroundStateChange(BackgroundedChangedEventArgs e)
        {
            var handler = BackgroundStateChange;
            if (handler != null)
                handler(this, e);
        }

        private void OnTerminating(EventArgs e)
        {
            var handler = Terminating;
            if (handler != null)
                handler(this, e);
        }

        private void OnUnhandledException(PortableUnhandledExceptionEventArgs e)
        {
            var handler = UnhandledException;
            if (handler != null)
                handler(this, e);
        }

        private void OnInternalException(PortableUnhandledExceptionEventArgs e)
        {
            var handler = InternalException;
            if (handler != null)
                handler(this, e);
        }

        private void OnNetworkChanged(FuzzyNetworkChangeEventArgs e)
        {
            var handler = NetworkChanged;
            if (handler != null)
                handler(this, e);
        }

        private void OnNewCrashBlob(PortableCrashBlobEventArgs e)
        {
            var handler = NewCrashBlob;
            if (handler != null)
                handler(this, e);
        }

        private void OnTrackEvent(PortableTrackEventArgs e)
        {
            var handler = TrackEvent;
            if (handler != null)
                handler(this, e);
        }

        public string GetAppExtraVersion()
        {
            return "";
        }
    }

    /// <summary>
    /// Network gate driven only by disableCommunication. False, the default, reads as Unlimited,
    /// active and passing TestCommunication; true reads as None, inactive and failing. Assignments
    /// to NetworkState and IsActive are discarded.
    /// </summary>
    class DebugNetworkAvailability : INetworkAvailability
    {
        public bool disableCommunication;

        public FuzzyNetworkState NetworkState
        {
            get
            {
                if (!disableCommunication)
                    return FuzzyNetworkState.Unlimited;

                return FuzzyNetworkState.None;
            }
            set
            {
            }
        }

        /// <summary>
        /// ForceCommunication and LastCommunicationTime are plain stored values that affect none of
        /// the other members.
        /// </summary>
        public bool ForceCommunication
        {
            get;
            set;
        }

        public bool IsActive
        {
            get { return !disableCommunication; }
            set
            {
                
            }
        }

        /// <summary>
        /// The reason text is fixed, whatever disableCommunication holds.
        /// </summary>
        public string IsActiveReason
        {
            get { return "DebugModeActive"; }
        }

        public int LastCommunicationTime
        {
            get;
            set;
        }

        public bool TestCommunication(string apiHost, string apikey)
        {
            if (!disableCommunication)
                return true;

            return false;
        }
    }
}
