/*
 * Defines the records the insights client turns into JSON: device info, device state, and
 * envelopes for identity, track and exception reports. It also holds wrappers that present
 * exceptions to the serializer, and the interfaces, enums and constant tables the rest of the
 * client builds on. Each envelope subclass goes through the protected Envelope constructor. That
 * constructor stamps the device id, a millisecond timestamp, a per-millisecond ordering counter
 * and the app versions, read from Device.PlatformServices. RawException wraps its exception in an
 * ExceptionMessage, whose FakeException tree and gathered data are produced lazily, on every
 * property read. ApproximateSizeInBytes gives a fixed or content-based size estimate for each
 * envelope kind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore.Json
{
	/// <summary>
	/// Immutable record of one gathered log, as returned by IExceptionProcessor.GatherLogs and
	/// exposed through ExceptionMessage.Logs; every field is set once in the constructor.
	/// </summary>
	class Log
	{
		public readonly bool IsBinary;
		public readonly string Contents;
		public readonly long Timestamp;
		public readonly string Name;

		public Log(string name, long timestamp, string contents, bool isBinary)
		{
			Name = name;
			Timestamp = timestamp;
			this.Contents = contents;
			this.IsBinary = isBinary;
		}
	}
}

namespace Xamarin.InsightsCore.Json
{
	using Xamarin.InsightsCore.Attributes;

	/// <summary>
	/// Static facts about the device and app. Most fields carry a JsonFieldType category;
	/// ApplicationID, PlatformID and OS carry none.
	/// </summary>
	internal class DeviceInfoData
	{
		public string ApplicationID;
		public string PlatformID;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.HardwareInfo)]
		public Drive[] Drives;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.Jailbroken)]
		public bool Jailbroken;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.HardwareInfo)]
		public string Manufacturer;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.NetworkInfo)]
		public string MobileOperator;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.HardwareInfo)]
		public string Model;

		public string OS;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.HardwareInfo)]
		public DeviceResolution PhysicalSize;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.HardwareInfo)]
		public DeviceResolution Resolution;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.HardwareInfo)]
		public long TotalMemory;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.HardwareInfo)]
		public int CpuCount;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.Locale)]
		public string Locale;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.HardwareInfo)]
		public string Version;

		internal string GetRepresentation()
		{
			// Serializes the whole object, every field included, in one TinyJson call.
			return TinyJson.Serialize(this);
		}
	}

	/// <summary>
	/// One entry of DeviceInfoData.Drives.
	/// </summary>
	internal class Drive
	{
		public string Name;
		public long Size;
	}
}

namespace Xamarin.InsightsCore.Json
{
	using Xamarin.InsightsCore.Attributes;

	/// <summary>
	/// Snapshot of changing device conditions, taken by GetRawException when an exception report is
	/// built. TotalMemory and MobileOperator are repeated from DeviceInfoData so each report
	/// carries its own copy.
	/// </summary>
	internal class DeviceState
	{
		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.OSInfo)]
		public float BatteryLevel;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.OSInfo)]
		public bool Charging;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.OSInfo)]
		public string DeviceOrientation;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.OSInfo)]
		public long FreeSpace;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.OSInfo)]
		public long MemoryUse;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.HardwareInfo)]
		public long TotalMemory;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.NetworkInfo)]
		public string MobileOperator;

		[JsonFieldType(global::Xamarin.Insights.CollectionTypes.NetworkInfo)]
		public string NetworkState;
	}
}

namespace Xamarin.InsightsCore.Json
{
	using Xamarin.InsightsCore.Attributes;

	/// <summary>
	/// Base of every outgoing message. Subclasses supply an API revision and a linked identity, and
	/// this class fills in the device, time, ordering and version fields.
	/// </summary>
	internal class Envelope
	{
		/// <summary>
		/// JsonIgnore keeps the revision out of the serialized body.
		/// </summary>
		[JsonIgnore]
		public readonly int ApiRevision;
		public readonly string AppVersion;
		public readonly string AppExtraVersion;
		public readonly string ClientVersion;
		public readonly string DeviceId;
		public readonly long Timestamp;
		/// <summary>
		/// Position of this envelope among those created in the same millisecond, so envelopes
		/// sharing a Timestamp can still be ordered.
		/// </summary>
		public readonly long InTimestampOrder;
		public readonly string LinkedIdentity;

		/// <summary>
		/// These two statics are shared by every envelope of every subclass and are only changed
		/// while syncRoot is held.
		/// </summary>
		static long globalCounter = 0;
		static long lastRecordedTimestamp;

		static readonly object syncRoot = new object();

		Envelope(string uniqueDeviceId, int apiRevision, string linkedIdentity)
		{
			LinkedIdentity = linkedIdentity;
			DeviceId = uniqueDeviceId;
			// The stored revision is the passed value plus 5: RawException passes 8 and stores 13,
			// while Identity and Track pass 1 and store 6.
			ApiRevision = apiRevision + 5;
			Timestamp = Utilities.GetMillisecondsSinceEpoch();
			// The lock makes compare, reset, read and increment one step, so two threads can't
			// take the same number. Three envelopes in millisecond 100 get 0, 1, 2, and the first
			// in 101 gets 0 again. Because the test is only inequality, a clock going 100, 101,
			// 100 resets each time and yields 0, 0, 0.
			lock (syncRoot)
			{
				if (Timestamp != lastRecordedTimestamp)
				{
					System.Threading.Interlocked.Exchange(ref globalCounter, 0);
					System.Threading.Interlocked.Exchange(ref lastRecordedTimestamp, Timestamp);
				}

				InTimestampOrder = globalCounter;

				System.Threading.Interlocked.Increment(ref globalCounter);
			}

			ClientVersion = "1.12.0-Release";

			// Both versions are read once, at construction, so Device.PlatformServices must
			// already be set before any envelope is created.
			AppVersion = Device.PlatformServices.GetAppVersion();
			AppExtraVersion = Device.PlatformServices.GetAppExtraVersion();
		}

		/// <summary>
		/// The only route subclasses use; the device id always comes from Device.Id.
		/// </summary>
		protected Envelope(int apiRevision, string linkedIdentity) : this(Device.Id, apiRevision, linkedIdentity) { }

		public override string ToString()
		{
			return TinyJson.Serialize(this, 12);
		}

		/// <summary>
		/// Default estimate for envelopes that don't override it; RawException, Identity and Track
		/// each replace it.
		/// </summary>
		public virtual int ApproximateSizeInBytes()
		{
			return 512;
		}
	}
}

namespace Xamarin.InsightsCore.Json
{
	internal static class FakeExceptionFactory
	{
		/// <summary>
		/// An AggregateException gets the subclass that also exposes InnerExceptions; every other
		/// exception gets the plain wrapper.
		/// </summary>
		public static FakeException GetFakeException(Exception exception)
		{
			var ae = exception as AggregateException;

			if (ae != null)
			{
				return new FakeAggregateExcepion(ae);
			}

			return new FakeException(exception);
		}
	}

	/// <summary>
	/// Read-only view of an exception. Each property forwards to the wrapped exception at the
	/// moment it is read, and GetRealType reports the wrapped exception's own type rather than this
	/// wrapper's.
	/// </summary>
	internal class FakeException : ITinyJsonMockedObject
	{
		internal readonly Exception ActualException;

		public FakeException(Exception actual)
		{
			ActualException = actual;
		}

		public string StackTrace { get { return ActualException.StackTrace; } }

		public IEnumerable Data { get { return ActualException.Data; } }

		public string HelpLink { get { return ActualException.HelpLink; } }

		public string Message { get { return ActualException.Message; } }

		public string Source { get { return ActualException.Source; } }

		/// <summary>
		/// Goes back through the factory, so a nested AggregateException keeps its InnerExceptions.
		/// The chain ends with null at the innermost exception.
		/// </summary>
		public FakeException InnerException
		{
			get
			{
				if (ActualException.InnerException != null)
				{
					return FakeExceptionFactory.GetFakeException(ActualException.InnerException);
				}

				return null;
			}
		}

		public Type GetRealType()
		{
			return ActualException.GetType();
		}
	}

	internal class FakeAggregateExcepion : FakeException
	{
		public FakeAggregateExcepion(Exception actual) : base(actual) { }

		/// <summary>
		/// Builds a fresh list of wrappers on every read, each made through the factory, so nesting
		/// of any depth is walked recursively.
		/// </summary>
		public ReadOnlyCollection<FakeException> InnerExceptions
		{
			get
			{
				// Null is returned when the wrapped object isn't an AggregateException or has no
				// inner collection.
				var ae = ActualException as AggregateException;

				if (ae != null && ae.InnerExceptions != null)
				{
					var fakes = new List<FakeException>();
					for (int i = 0; i < ae.InnerExceptions.Count; i++)
					{
						fakes.Add(FakeExceptionFactory.GetFakeException(ae.InnerExceptions[i]));
					}

					return new ReadOnlyCollection<FakeException>(fakes);
				}

				return null;
			}
		}
	}
}

namespace Xamarin.InsightsCore.Json
{
	internal class RawException : Envelope
	{
		public AppState AppState;
		public DeviceState DeviceState;
		public ExceptionMessage RawStackTrace;
		public string Source;

		/// <summary>
		/// Private, so callers go through GetRawException, which also attaches the state snapshots.
		/// The revision 8 becomes 13 in the base constructor.
		/// </summary>
		RawException(string linkedIdentity, Exception exception, Insights.Severity warningLevel = Insights.Severity.Warning) 
			: base(8, linkedIdentity)
		{
			RawStackTrace = new ExceptionMessage(exception, warningLevel);
			Source = "";
		}

		public static RawException GetRawException(string linkedIdentity, Exception exception, Insights.Severity warningLevel = Insights.Severity.Warning)
		{
			// The object initializer runs after the constructor, so AppState and DeviceState are
			// taken once, when the report is built, not when it is serialized.
			return new RawException(linkedIdentity, exception, warningLevel) 
			{
				AppState = Device.PlatformServices.GetAppState(),
				DeviceState = Device.PlatformServices.GetDeviceState()
			};
		}

		public override int ApproximateSizeInBytes()
		{
			return 1024;
		}
	}

	internal class ExceptionMessage
	{
		readonly Exception actualException;
		public readonly FakeException BaseException;
		readonly Insights.Severity warningLevel;

		/// <summary>
		/// Maps the severity to its lowercase name. Any value besides Warning, Error and Critical
		/// falls back to "warning".
		/// </summary>
		public string WarningLevel
		{
			get
			{
				switch (this.warningLevel)
				{
					case Insights.Severity.Warning:
						return "warning";
					case Insights.Severity.Error:
						return "error";
					case Insights.Severity.Critical:
						return "critical";
					default:
						return "warning";
				}
			}
		}

		public ExceptionMessage(Exception baseException) : this(baseException, Insights.Severity.Warning)
		{
		}

		public ExceptionMessage(Exception baseException, Insights.Severity warningLevel)
		{
			actualException = baseException;
			BaseException = FakeExceptionFactory.GetFakeException(baseException);
			this.warningLevel = warningLevel;
		}

		/// <summary>
		/// Asks the platform exception processor again on each read. A non-null result gets the
		/// system logs written under X-Exception-LogCat, replacing any entry with that key. A null
		/// result becomes an empty dictionary without logs.
		/// </summary>
		public IDictionary GatheredData
		{
			get
			{
				var data = Device.PlatformServices.GetExceptionProcessor().GatherExtraDataForException(actualException);
				if (data != null)
				{
					data["X-Exception-LogCat"] = Device.PlatformServices.SystemLogs();
				}

				return data ?? new Dictionary<string, string>();

			}
		}

		/// <summary>
		/// Fetched anew from the exception processor on every read, like Assemblies below.
		/// </summary>
		public IEnumerable<Log> Logs
		{
			get
			{
				return Device.PlatformServices.GetExceptionProcessor().GatherLogs();
			}
		}

		public IEnumerable<System.Reflection.Assembly> Assemblies
		{
			get
			{
				return Device.PlatformServices.GetAssemblies();
			}
		}
	}
}

namespace Xamarin.InsightsCore.Json
{

	/// <summary>
	/// The identifier is passed to the base as the linked identity and also kept as Identifier, so
	/// both name the same user.
	/// </summary>
	internal class Identity : Envelope
	{
		public string Identifier;

		public IDictionary<string, string> Traits;

		public Identity(string identifier, IDictionary<string, string> traits)
			: base(1, identifier)
		{
			Traits = traits;
			Identifier = identifier;
		}

		/// <summary>
		/// Traits are copied into a new dictionary, so writing the identifier key never changes the
		/// caller's Traits; an existing trait with that key is replaced in the output. Null traits
		/// count as none.
		/// </summary>
		internal string GetRepresentation()
		{
			var combined = Traits == null ? new Dictionary<string, string>() : new Dictionary<string, string>(Traits);
			combined["x-xamarin-identifier"] = Identifier;

			return TinyJson.Serialize(combined);
		}

		public override int ApproximateSizeInBytes()
		{
			// Estimate is 128, plus the UTF-8 bytes of Identifier, plus for each trait its key and
			// value bytes and 6 more. Identifier "abc" with one trait "k" to "vv" gives 128 + 3 +
			// 1 + 2 + 6 = 140. Encoding.GetByteCount throws on a null string, so Identifier must
			// not be null here.
			var baseSize = 128;

			baseSize += System.Text.Encoding.UTF8.GetByteCount(Identifier);

			// Null traits are treated as an empty sequence, so they add nothing to the estimate.
			foreach (var kvp in Traits ?? System.Linq.Enumerable.Empty<KeyValuePair<string, string>>())
			{
				baseSize += string.IsNullOrEmpty(kvp.Key) ? 0 : System.Text.Encoding.UTF8.GetByteCount(kvp.Key);
				baseSize += string.IsNullOrEmpty(kvp.Value) ? 0 : System.Text.Encoding.UTF8.GetByteCount(kvp.Value);
				baseSize += 6; //just "assume" baseSize of \\ and ::
			}

			return baseSize;
		}
	}
}

namespace Xamarin.InsightsCore.Json
{
	internal class Track : Envelope
	{
		public IDictionary<string, string> Properties;
		public string TrackId;

		public Track(string linkedIdentity, string trackId, IDictionary<string, string> properties)
			: base(1, linkedIdentity)
		{
			Properties = properties;
			TrackId = trackId;
		}

		public override int ApproximateSizeInBytes()
		{
			// Same scheme as Identity but without identifier bytes, and TrackId is not counted.
			// Null properties give exactly 128, and one property "a" to "b" gives 128 + 1 + 1 + 6
			// = 136.
			var baseSize = 128;

			foreach (var kvp in Properties ?? System.Linq.Enumerable.Empty<KeyValuePair<string, string>>())
			{
				baseSize += string.IsNullOrEmpty(kvp.Key) ? 0 : System.Text.Encoding.UTF8.GetByteCount(kvp.Key);
				baseSize += string.IsNullOrEmpty(kvp.Value) ? 0 : System.Text.Encoding.UTF8.GetByteCount(kvp.Value);
				baseSize += 6; //just "assume" baseSize of \\ and ::
			}

			return baseSize;
		}
	}
}

namespace Xamarin
{
	/// <summary>
	/// Public handle that can be started, stopped and disposed, and exposes its data as a string
	/// dictionary.
	/// </summary>
	public interface ITrackHandle : IDisposable
	{
		void Start();
		void Stop();

		IDictionary<string, string> Data { get; }
	}
}

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// The source ExceptionMessage reads from. GatherExtraDataForException feeds GatheredData and
	/// may return null; GatherLogs feeds Logs.
	/// </summary>
	internal interface IExceptionProcessor
	{
		string GetStackTrace(Exception exception);
		IDictionary GatherExtraDataForException(Exception exception);
		IEnumerable<Log> GatherLogs();
	}
}

namespace Xamarin.InsightsCore
{
	internal interface INetworkAvailability
	{
		FuzzyNetworkState NetworkState { get; set; }
		
		bool ForceCommunication { get; set; }
		
		bool IsActive { get; set; }

		string IsActiveReason { get; }
		
		int LastCommunicationTime { get; set; }

		bool TestCommunication(string apiHost, string apikey);
	}
}

namespace Xamarin.InsightsCore
{

	internal interface IMockUnhandledExceptionEventEmitter
	{
		event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
	}

	/// <summary>
	/// Platform abstraction that the shown code reaches through Device.PlatformServices for
	/// versions, app and device state, assemblies, system logs and the exception processor.
	/// </summary>
	internal interface IPlatformServices
	{
		event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
		event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;

		event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;
		event EventHandler<EventArgs> Terminating;

		event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;
		event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;
		event EventHandler<PortableTrackEventArgs> TrackEvent;

		void Ready();

		void InjectMockEventEmitter(IMockUnhandledExceptionEventEmitter eventEmitter);

		string GetDeviceId();

		bool IsBackgrounded();

		IExceptionProcessor GetExceptionProcessor();

		Assembly[] GetAssemblies();

		DeviceInfoData GetDeviceInfoData();

		Stream GetFileReadStream(string id);
		Stream GetFileWriteStream(string id);

		string[] GetDirectoryListing();
		void DeleteFile(string filename);

		AppState GetAppState();
		DeviceState GetDeviceState();

		string GetAppVersion();
		string GetAppExtraVersion();

		void LogDebug(string message);
		void LogWarning(string message);

		bool IsCompressedStreamSupported();

		Stream GetCompressedStream(Stream stream, CompressionMode compressionMode);

		IWebPoster CreateWebPoster();

		IStopwatch GetStopwatch();

		string GenerateHash(string input);

		void EmitInternalException(Exception exception, bool disableInsights = false);

		long GetMilliSecondsSinceEpoch();

		string SystemLogs();
	}

	internal enum WebPosterCompression
	{
		None,
		GZip
	}

	internal interface IWebPoster
	{
		void WebPostBlob(string host, string apikey, ApiBlob blob);
		/// <summary>
		/// Both posting methods default to GZip when no compression type is given.
		/// </summary>
		void WebPostString(string endpoint, string json, CompressionType compressionType = CompressionType.GZip);
		void WebPostBytes(string endpoint, byte[] data, CompressionType compressionType = CompressionType.GZip);

		IDictionary<string, string> TestPing(string host, string apiKey);
	}

	internal interface IStopwatch
	{
		void Start();
		void Stop();
		void Restart();

		long ElapsedMilliseconds { get; }
	}

    internal enum MessageBusEvent
    {
        SendDeviceInfo,
        NetworkActive,
        HintNewData,
		HintInvalidKey
    }
}

namespace Xamarin.InsightsCore
{
	internal interface ITinyJsonMockedObject
	{
		Type GetRealType();
	}
}

namespace Xamarin.InsightsCore
{
	internal delegate void NativeUnhandledExceptionEvent(object source, PortableUnhandledExceptionEventArgs e);

	internal delegate void TrackHandleReadyEvent(object source, TrackHandleReadyEventArgs e);
}

namespace Xamarin.InsightsCore
{
	internal delegate void WebPostBlobWithCallbackCallback(string returnValue);
}

namespace Xamarin.InsightsCore.Json
{
	internal static class CrashBlobTypes
	{
		public const string PLCrashReporter = "plcrashreporter";
	}
}

namespace Xamarin.InsightsCore.Resources
{
	internal struct ApiHosts
	{
		public const string Global = "https://collector.example/api";
		public const string Europe = "https://collector-eu.example/api";
	}

	internal static class Api
	{
		public const string Collected = "collected";
		public const string Crash = "crash";
		public const string CrashBlob = "crashblob";
		public const string Device = "device";
		public const string Identity = "identity";
		public const string Ping = "ping";
		public const string Session = "session";
		public const string Track = "track";
	}

	internal struct Numbers
	{
		/// <summary>
		/// Values are taken as given: the timeout in seconds and the journal limit in bytes.
		/// </summary>
		public const int NetworkTimeoutLength = 5; //In Seconds
		public const int MaxJournalSize = 262144; //.25 MB
	}
}

namespace Xamarin.InsightsCore.Resources.TrackStrings
{
	internal struct AppState
	{
		public const string Key = "X-App-State";
		public const string Status = "status";

		public const string Terminated = "Terminated";
		public const string Started = "Started";
		public const string Resumed = "Resumed";
		/// <summary>
		/// The stored value is "Background", not the member name.
		/// </summary>
		public const string Backgrounded = "Background";
		public const string Crashed = "Crashed";
	}

	internal struct NetworkChange
	{
		public const string Key = "X-Network-Change";
		public const string Status = "genericStatus";

		public const string StatusWifi = "wifi";
		public const string StatusCellular = "cellular";
		public const string StatusRoaming = "roaming";
		/// <summary>
		/// Unknown status is sent as "unavailable", unlike States.Network.Unknown, which is
		/// "unknown".
		/// </summary>
		public const string StatusUnknown = "unavailable";
		public const string StatusWired = "wired";

		public const string DetailedStatus = "detailedStatus";
	}

	internal struct StartupTiming
	{
		public const string Key = "X-Startup-Timing";
		/// <summary>
		/// Shares its string with TrackTime.Key, so startup timing and tracked durations use the
		/// same property key.
		/// </summary>
		public const string EstimatedStartupTime = "X-Xamarin-Duration";
	}

	internal struct TrackTime
	{
		public const string Key = "X-Xamarin-Duration";
	}

	internal struct UIChanged
	{
		public const string Key = "X-UIView-Changed";
		public const string Title = "viewTitle";
		public const string Handle = "viewHandle";
		public const string NibName = "nibName";
	}
}

namespace Xamarin.InsightsCore.States
{
	internal enum CompressionMode
	{
		Compress,
		Decompress,
		Uncompressed
	}

	internal enum CompressionType
	{
		None,
		GZip
	}

	internal enum FuzzyNetworkState
	{
		Unlimited,
		Limited,
		Expensive,
		None
	}

	/// <summary>
	/// Network kinds as strings. Wired, Wifi, Cellular and Roaming match the NetworkChange status
	/// values, but None and Unknown don't.
	/// </summary>
	internal static class Network
	{
		public const string Wired = "wired";
		public const string Wifi = "wifi";
		public const string Cellular = "cellular";
		public const string Roaming = "roaming";
		public const string None = "none";
		public const string Unknown = "unknown";
		public const string Connected = "connected";
	}

	internal static class Orientation
	{
		public const string Landscape = "landscape";
		public const string Portrait = "portrait";
		public const string LandscapeFlipped = "landscapeFlipped";
		public const string PortraitFlipped = "portraitFlipped";
		public const string FaceUp = "faceUp";
		public const string FaceDown = "faceDown";
		public const string Unknown = "unknown";
	}
}

namespace Xamarin
{
	/// <summary>
	/// Passing true makes any use of this enum a compile error rather than a warning.
	/// </summary>
	[Obsolete("Use Xamarin.Insights.Severity instead", true)]
	public enum ReportSeverity
	{
		Warning,
		Error, //No critical for easy conversion
	}
}
