/*
 * Platform services for .NET: files live in one folder of their own under the user's local
 * application data, and AppDomain and NetworkChange events are passed on to Core. .NET has no
 * source for background state, crash blobs or platform track events; those events are declared
 * and never raised.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    /// <summary>
    /// Every file id the library uses is a bare name, resolved against the one folder set in the
    /// constructor.
    /// </summary>
    internal sealed class DotNetPlatformServices : IPlatformServices
    {
        public event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
        public event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;
        public event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;
        public event EventHandler<EventArgs> Terminating;
        public event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;
        public event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;
        public event EventHandler<PortableTrackEventArgs> TrackEvent;

        /// <summary>
        /// Read streams, write streams, listing and delete all resolve names under this folder.
        /// Listing returns bare names, so they can be passed straight back to the other file
        /// methods.
        /// </summary>
        readonly string folder;
        /// <summary>
        /// Uptime is measured from when this object was constructed, not from when the process
        /// started.
        /// </summary>
        readonly DateTime startTime = DateTime.UtcNow;
        /// <summary>
        /// This holds the device id after its first read, so the file is read at most once per
        /// instance.
        /// </summary>
        string deviceId;

        public DotNetPlatformServices()
        {
            // With SpecialFolderOption.Create, the local application data folder is created if it
            // is missing. CreateDirectory then adds the InsightsCore folder and does nothing when
            // that folder already exists.
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "InsightsCore");
            Directory.CreateDirectory(folder);

            // ExceptionObject is typed as object. When the thrown object is not an Exception, the
            // `as` cast passes null on to the handler.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => Raise(UnhandledException, new PortableUnhandledExceptionEventArgs(args.ExceptionObject as Exception));
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Raise(Terminating, EventArgs.Empty);
            // Only availability is known here. Any available network maps to Unlimited, and no
            // network maps to None.
            NetworkChange.NetworkAvailabilityChanged += (sender, args) => Raise(NetworkChanged, new FuzzyNetworkChangeEventArgs(args.IsAvailable ? FuzzyNetworkState.Unlimited : FuzzyNetworkState.None));
        }

        /// <summary>
        /// The delegate is read once, when it is passed in as an argument. The null check and the
        /// call therefore use the same delegate, even if a subscriber is removed in between.
        /// </summary>
        void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
                handler(this, args);
        }

        /// <summary>
        /// Nothing is pending at start on .NET: network changes are raised as they happen.
        /// </summary>
        public void Ready()
        {
        }

        public void InjectMockEventEmitter(IMockUnhandledExceptionEventEmitter eventEmitter)
        {
            // Events from the mock emitter are raised through UnhandledException, just as real
            // AppDomain crashes are.
            eventEmitter.UnhandledException += (sender, args) => Raise(UnhandledException, args);
        }

        /// <summary>
        /// A random id, stored in the folder on first use, so it stays the same across runs.
        /// </summary>
        public string GetDeviceId()
        {
            if (deviceId == null) {
                var path = Path.Combine(folder, "deviceid");
                // The first run writes a new 32-character hex GUID. Every later run reads it back,
                // and Trim drops any whitespace around the file's text.
                if (!File.Exists(path))
                    File.WriteAllText(path, Guid.NewGuid().ToString("N"));
                deviceId = File.ReadAllText(path).Trim();
            }
            return deviceId;
        }

        public bool IsBackgrounded()
        {
            return false;
        }

        public IExceptionProcessor GetExceptionProcessor()
        {
            return new DebugModeExceptionProcessor();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public DeviceInfoData GetDeviceInfoData()
        {
            // GetEntryAssembly can return null, and the application id is then an empty string.
            var entry = Assembly.GetEntryAssembly();
            return new DeviceInfoData {
                ApplicationID = entry == null ? "" : entry.GetName().Name,
                PlatformID = RuntimeInformation.FrameworkDescription,
                OS = RuntimeInformation.OSDescription,
                Version = Environment.OSVersion.Version.ToString(),
                CpuCount = Environment.ProcessorCount,
                Locale = CultureInfo.CurrentCulture.Name,
                Drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => new Drive { Name = d.Name, Size = d.TotalSize }).ToArray()
            };
        }

        public Stream GetFileReadStream(string id)
        {
            return File.OpenRead(Path.Combine(folder, id));
        }

        public Stream GetFileWriteStream(string id)
        {
            return new FileStream(Path.Combine(folder, id), FileMode.OpenOrCreate, FileAccess.Write);
        }

        public string[] GetDirectoryListing()
        {
            // Only file names are returned, not full paths, so each entry can be passed to
            // GetFileReadStream or DeleteFile as it is.
            return Directory.GetFiles(folder).Select(Path.GetFileName).ToArray();
        }

        public void DeleteFile(string filename)
        {
            // File.Delete does nothing when the file does not exist.
            File.Delete(Path.Combine(folder, filename));
        }

        public AppState GetAppState()
        {
            return new AppState {
                Backgrounded = IsBackgrounded(),
                Uptime = (long)(DateTime.UtcNow - startTime).TotalMilliseconds
            };
        }

        public DeviceState GetDeviceState()
        {
            return new DeviceState {
                FreeSpace = new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace,
                MemoryUse = Environment.WorkingSet,
                NetworkState = NetworkInterface.GetIsNetworkAvailable() ? Network.Connected : Network.None
            };
        }

        public string GetAppVersion()
        {
            var entry = Assembly.GetEntryAssembly();
            return entry == null ? "" : entry.GetName().Version.ToString();
        }

        public string GetAppExtraVersion()
        {
            var entry = Assembly.GetEntryAssembly();
            var version = entry == null ? null : entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // This is the entry assembly's informational version, or an empty string when the
            // assembly or the attribute is missing.
            return version == null ? "" : version.InformationalVersion;
        }

        public void LogDebug(string message)
        {
            // Debug messages go only to attached debug listeners, while warnings are written to
            // standard error.
            System.Diagnostics.Debug.WriteLine(message);
        }

        public void LogWarning(string message)
        {
            Console.Error.WriteLine(message);
        }

        public bool IsCompressedStreamSupported()
        {
            return true;
        }

        /// <summary>
        /// The inner stream stays open: IOWriter and CommunicationWorker dispose the gzip stream
        /// and then still use or dispose the one beneath.
        /// </summary>
        public Stream GetCompressedStream(Stream stream, States.CompressionMode compressionMode)
        {
            // The leaveOpen argument is true. Any mode other than Compress maps to Decompress.
            return new GZipStream(stream, compressionMode == States.CompressionMode.Compress ? System.IO.Compression.CompressionMode.Compress : System.IO.Compression.CompressionMode.Decompress, true);
        }

        public IWebPoster CreateWebPoster()
        {
            return new WebPoster45();
        }

        public IStopwatch GetStopwatch()
        {
            return new Stopwatch();
        }

        public string GenerateHash(string input)
        {
            // The result is the SHA-256 hash of the UTF-8 bytes, written as 64 lowercase hex
            // characters; for example, a byte of 10 becomes "0a".
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public void EmitInternalException(Exception exception, bool disableInsights = false)
        {
            // Internal exceptions are passed on as event arguments, together with the flag asking
            // to disable the library.
            Raise(InternalException, new PortableUnhandledExceptionEventArgs(exception, disableInsights));
        }

        public long GetMilliSecondsSinceEpoch()
        {
            // This returns milliseconds since the Unix epoch, in UTC.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// .NET keeps no system log for the process.
        /// </summary>
        public string SystemLogs()
        {
            return "";
        }

        /// <summary>
        /// The body can be empty because the base class's public Restart, Stop and
        /// ElapsedMilliseconds members fulfil IStopwatch.
        /// </summary>
        class Stopwatch : System.Diagnostics.Stopwatch, IStopwatch
        {
        }
    }
}
