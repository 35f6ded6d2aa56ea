/*
 * Integration tests for the Insights library. The library talks to a local HTTP collector, set
 * through the INSIGHTS_API_HOST environment variable, and writes its files under a per-test temp
 * folder, set through XDG_DATA_HOME. Each test drives the static Insights API and then checks what
 * the collector received, which files appeared, and the decompressed journal text. Dispose calls
 * Reset to clear static state between tests. Parallel runs are disabled because all tests share
 * that static state and the process environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Attributes;
using FuzzyNetworkState = Xamarin.InsightsCore.States.FuzzyNetworkState;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InsightsCore.Tests
{
	// A small collector on localhost: records each ping and the blobs of each post.
	public sealed class Listener : IDisposable
	{
		/// <summary>
		/// Served on a background thread that lives as long as the listener is listening.
		/// </summary>
		readonly HttpListener http = new HttpListener();
		/// <summary>
		/// Decompressed UTF-8 bodies of non-ping requests. The listener thread writes them while
		/// tests read them, so every access locks the list.
		/// </summary>
		public readonly List<string> Posted = new List<string>();
		public int Pings;
		public string Prefix;
		/// <summary>
		/// Read on each request, so a test can flip them between calls, as
		/// FailedPostBacksOffAndTakesBlobsBackOnce does with FailPosts.
		/// </summary>
		public bool FailPosts, RequestDeviceInfo;

		public Listener(string key)
		{
			// The port is picked at random from 20000 to 39999 inclusive, because the upper bound
			// of Next is exclusive.
			var port = new Random().Next(20000, 40000);
			Prefix = "http://localhost:" + port + "/";
			http.Prefixes.Add(Prefix);
			http.Start();
			new Thread(() => {
				while (http.IsListening) {
					HttpListenerContext c;
					// GetContext throws once Dispose stops the listener, which ends the thread.
					try { c = http.GetContext(); } catch { return; }
					if (c.Request.Url.AbsolutePath.EndsWith("ping")) {
						Pings++;
						// Answers X-Pong only when the apikey query value equals the constructor
						// key. A Listener built with "other" therefore rejects clients initialized
						// with "abc123".
						c.Response.AddHeader(c.Request.QueryString["apikey"] == key ? "X-Pong" : "X-Key-Not-Found", "1");
						if (RequestDeviceInfo) c.Response.AddHeader("X-Request-DeviceInfo", "1");
					} else if (FailPosts) {
						// Answers 500 without reading the body, so nothing is recorded.
						c.Response.StatusCode = 500;
					} else try {
						var body = new MemoryStream();
						// A body that is not gzip throws InvalidDataException and is answered with
						// 400.
						new GZipStream(c.Request.InputStream, CompressionMode.Decompress).CopyTo(body);
						lock (Posted) Posted.Add(Encoding.UTF8.GetString(body.ToArray()));
					} catch (InvalidDataException) {
						c.Response.StatusCode = 400;
					}
					// Closing is needed in every branch, or the client would wait for a response.
					c.Response.Close();
				}
			}) { IsBackground = true }.Start();
			Environment.SetEnvironmentVariable("INSIGHTS_API_HOST", Prefix + "api");
		}

		/// <summary>
		/// Posts are joined with newlines, so tests can search across all bodies with Contains.
		/// </summary>
		public string All { get { lock (Posted) return string.Join("\n", Posted); } }
		public void Dispose() { http.Stop(); }
	}

	public class InsightsTests : IDisposable
	{
		/// <summary>
		/// A fresh GUID for each test instance, so file assertions see only files from the current
		/// test.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "insights-" + Guid.NewGuid().ToString("N"));

		public InsightsTests()
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
		}

		public void Dispose()
		{
			Reset();
			Environment.SetEnvironmentVariable("INSIGHTS_API_HOST", null);
		}

		// What a process exit clears: the static state of Device, Config, MessageBus and NetworkAvailability.
		static void Reset()
		{
			// The Core is disposed before the static references are dropped.
			try { if (Device.core != null) Device.core.Dispose(); } catch (NullReferenceException) { } // a Core never initialized
			Device.core = null;
			Device.platformServices = null;
			MessageBus.RemoveListeners();
			Config.disableCollection = Config.disableDataCommunication = Config.clientDebugMode = false;
			Config.DisableExceptionCatching = false;
			Device.DisabledCollectionTypes = Insights.CollectionTypes.None;
			// These private static fields have no public reset, so they are cleared by reflection.
			typeof(NetworkAvailability).GetField("clientPoster", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			typeof(NetworkAvailability).GetField("testCommunicationResult", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
		}

		/// <summary>
		/// Gunzips every file whose name contains "Journal" and joins their text. This assumes
		/// journals are stored gzip-compressed.
		/// </summary>
		string Journals {
			get {
				var d = Path.Combine(folder, "InsightsCore");
				return string.Join("\n", Files.Where(f => f.Contains("Journal")).Select(f => {
					using (var gz = new GZipStream(File.OpenRead(Path.Combine(d, f)), CompressionMode.Decompress))
						return new StreamReader(gz).ReadToEnd();
				}));
			}
		}

		/// <summary>
		/// Polls up to 100 times at 100 ms, about 10 s in total. It returns silently on timeout, so
		/// the assertion that follows reports the failure.
		/// </summary>
		static void WaitFor(Func<bool> condition) { for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100); }

		/// <summary>
		/// Returns an empty array until the library creates its directory, which
		/// DebugKeyWritesNothing relies on.
		/// </summary>
		string[] Files { get { var d = Path.Combine(folder, "InsightsCore"); return Directory.Exists(d) ? Directory.GetFiles(d).Select(Path.GetFileName).ToArray() : new string[0]; } }

		[Fact]
		public void CallsBeforeInitializeAndBlankKeyFail()
		{
			Assert.Throws<InsightsIsNotInitialized>(() => Insights.Track("x"));
			Assert.Throws<InvalidInitialization>(() => Insights.Initialize("  "));
		}

		[Fact]
		public void CallsReachTheCollector()
		{
			using (var collector = new Listener("abc123")) {
				Insights.Initialize("abc123");
				Insights.Identify("user1", "Email", "u@example.com");
				Insights.Track("clicked", "Button", "OK");
				using (var handle = Insights.TrackTime("work")) {
					handle.Start();
					Thread.Sleep(50);
				}
				try { throw new InvalidOperationException("boom"); }
				catch (Exception e) { Insights.Report(e, "Where", "test", Insights.Severity.Error); }
				Insights.Save().Wait();
				// Save has written a journal file, and ReadDiskImage reads it back by file name.
				Assert.Contains(Files, f => f.Contains("Journal"));
				Assert.Contains("clicked", IOWriter.ReadDiskImage(Files.First(f => f.Contains("Journal"))));
				Insights.SendAllPendingData().Wait();
				WaitFor(() => collector.All.Contains("boom"));
				var all = collector.All;
				Assert.Contains("Started", all);
				Assert.Contains("u@example.com", all);
				Assert.Contains("clicked", all);
				Assert.Contains(Xamarin.InsightsCore.Resources.TrackStrings.TrackTime.Key, all);
				Assert.Contains("System.InvalidOperationException", all);

				// Blank ids only warn; a round with nothing new posts nothing.
				Insights.Identify(" ", "Email", "x");
				Insights.Track(" ");
				// Waits until the device post has arrived, so the count below includes every post
				// caused by the calls above.
				WaitFor(() => collector.All.Contains("\"Endpoint\":\"device\""));
				var posts = collector.Posted.Count;
				Insights.SendAllPendingData().Wait();
				Assert.Equal(posts, collector.Posted.Count);

				Assert.Contains("user2", new Xamarin.InsightsCore.Json.Identity("user2", null).GetRepresentation());
				// A string posted with the default GZip type arrives compressed.
				new WebPoster45().WebPostString(collector.Prefix + "api/collected", "[\"posted\"]");
				Assert.Contains("posted", collector.All);
			}
		}

		[Fact]
		public void FailedPostBacksOffAndTakesBlobsBackOnce()
		{
			using (var collector = new Listener("abc123") { FailPosts = true }) {
				Insights.Initialize("abc123");
				Insights.Track("clicked");
				Insights.Save().Wait();
				Insights.SendAllPendingData().Wait();
				// After the 500 the blobs return to the WebApi cache, so this waits for that
				// hand-back.
				WaitFor(() => Device.Core.WebApi.HasCachedData());
				var manager = typeof(Core).GetField("communicationManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Device.Core);
				// One failed post has to count as exactly one network fault.
				Assert.Equal(1, (int)typeof(CommunicationManager).GetField("networkFaults", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager));
				Assert.True(Device.Core.WebApi.HasCachedData());
				// The journal file is gone even though the post failed, so the data now lives only
				// in the in-memory cache.
				Assert.DoesNotContain(Files, f => f.Contains("Journal"));

				collector.FailPosts = false;
				Insights.Save().Wait();
				Insights.SendAllPendingData().Wait();
				WaitFor(() => collector.All.Contains("clicked"));
				// Splitting on "clicked" and skipping the first piece counts its occurrences. One
				// means the returned blobs were sent once, not duplicated.
				Assert.Single(collector.All.Split("clicked").Skip(1));
			}
		}

		[Fact]
		public void OldJournalsAreSentOldestFirst()
		{
			using (var collector = new Listener("abc123")) {
				Insights.Initialize("abc123");
				// The newer stamp (200) is written first, so sending oldest first cannot just
				// follow the order the files were written.
				foreach (var (stamp, id) in new[] { (200, "newer"), (100, "older") }) {
					var api = new WebApi("abc123");
					api.SubmitTrackInformation(id, null);
					var journal = api.TakeJournal();
					journal.SetJournalName(stamp, "abc123");
					journal.WriteToDisk();
				}
				Insights.SendAllPendingData().Wait();
				WaitFor(() => collector.All.Contains("newer"));
				Assert.True(collector.All.IndexOf("older") < collector.All.IndexOf("newer"));
				Assert.DoesNotContain(Files, f => f.Contains("Journal"));
			}
		}

		[Fact]
		public void DeviceInfoIsSentWhenTheCollectorAsks()
		{
			using (var collector = new Listener("abc123") { RequestDeviceInfo = true }) {
				Insights.Initialize("abc123");
				// Unchanged device info is not queued again, so only the collector's request sends it now.
				Device.Core.GetMessageProcessor().SubmitDeviceInfo();
				// Taking the journal drops what was queued, so any PlatformID found later must
				// come from the collector's X-Request-DeviceInfo answer to the ping.
				Device.Core.WebApi.TakeJournal();
				Insights.SendAllPendingData().Wait();
				Insights.Save().Wait();
				Assert.Contains("PlatformID", Journals);
			}
		}

		[Fact]
		public void UnobservedTaskExceptionWritesMarkerAndJournal()
		{
			Insights.Initialize("abc123");
			DropFaultedTask();
			// A faulted task's exception only surfaces as unobserved when the task is finalized,
			// so this repeats collection and finalization up to 50 times.
			for (int i = 0; i < 50 && !Files.Contains("xamPendingStartupCrashReport-abc123.note"); i++) {
				GC.Collect();
				GC.WaitForPendingFinalizers();
				Thread.Sleep(100);
			}
			Assert.Contains("xamPendingStartupCrashReport-abc123.note", Files);
			var journal = Journals;
			Assert.Contains("Crashed", journal);
			Assert.Contains("X-Unhandled-Exception", journal);
			Assert.Contains("unobserved", journal);
		}

		/// <summary>
		/// Not inlined, so the task is unreachable once this method returns and the collector can
		/// finalize it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void DropFaultedTask()
		{
			var task = new Task(() => throw new InvalidOperationException("unobserved"));
			// The exception is stored in the task and never observed, because nothing waits on the
			// task.
			task.RunSynchronously();
		}

		[Fact]
		public void CrashMarkerRules()
		{
			Insights.Initialize("abc123");
			// Moves startup 6000 ms into the past, so the crash below is treated as late and not
			// as a startup crash.
			typeof(Core).GetField("startupTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Device.Core, Utilities.GetMillisecondsSinceEpoch() - 6000);
			Insights.DisableExceptionCatching = true;
			// With exception catching disabled, no marker file is written.
			Device.Core.OnUnhandledException(new Exception("ignored"));
			Assert.DoesNotContain(Files, f => f.EndsWith(".note"));
			Insights.DisableExceptionCatching = false;
			Device.Core.OnUnhandledException(new Exception("late"));
			Assert.Contains("xamPendingCrashReport-abc123.note", Files);
			Assert.DoesNotContain("xamPendingStartupCrashReport-abc123.note", Files);
		}

		[Fact]
		public void PendingCrashReportIsRaisedOnceAndPurged()
		{
			Insights.Initialize("abc123");
			Device.Core.OnUnhandledException(new Exception("crashed at start"));
			// Behaves like a process exit: static state is cleared while the marker and journal
			// files stay on disk.
			Reset();
			var raised = new List<bool>();
			EventHandler<bool> handler = (s, startup) => raised.Add(startup);
			Insights.HasPendingCrashReport += handler;
			try {
				using (var collector = new Listener("abc123")) {
					Insights.Initialize("abc123", blockOnStartupCrashes: true);
					// The handler has already run once with startup true by the time Initialize
					// returns.
					Assert.Equal(new[] { true }, raised);
					Assert.Contains("crashed at start", collector.All);
					Assert.DoesNotContain(Files, f => f.EndsWith(".note") || f.Contains("Journal"));
					Reset();
					Insights.Initialize("abc123");
					// The first run purged the marker, so a second start raises nothing new.
					Assert.Single(raised);
				}
			} finally {
				// The event is static, so the handler must be removed to keep later tests clean.
				Insights.HasPendingCrashReport -= handler;
			}
		}

		[Fact]
		public void SwitchesAndPlatformEvents()
		{
			Insights.Initialize("abc123");
			Insights.DisableCollection = true;
			Insights.Track("hidden");
			Insights.DisableCollection = false;
			var platform = Device.PlatformServices;
			((EventHandler<FuzzyNetworkChangeEventArgs>)typeof(DotNetPlatformServices).GetField("NetworkChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(platform))(platform, new FuzzyNetworkChangeEventArgs(FuzzyNetworkState.Unlimited));
			((EventHandler<EventArgs>)typeof(DotNetPlatformServices).GetField("Terminating", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(platform))(platform, EventArgs.Empty);
			// A listener may add another while its event fires.
			MessageBus.AddListener(MessageBusEvent.NetworkActive, (e, d) => MessageBus.AddListener(MessageBusEvent.NetworkActive, (e2, d2) => { }));
			MessageBus.FireEvent(MessageBusEvent.NetworkActive);
			var journal = Journals;
			Assert.Contains("X-Network-Change", journal);
			Assert.Contains("Terminated", journal);
			// "hidden" was tracked while collection was disabled, so it must not reach the
			// journal.
			Assert.DoesNotContain("hidden", journal);
		}

		[Fact]
		public void InvalidKeyTurnsToDebugModeAndDeletesFiles()
		{
			using (var collector = new Listener("other")) {
				Insights.Initialize("abc123");
				Insights.Track("clicked");
				Insights.Save().Wait();
				Insights.SendAllPendingData().Wait();
				// The collector answers the ping with X-Key-Not-Found, which switches the client
				// into debug mode.
				WaitFor(() => Config.ClientDebugMode);
				Assert.True(Config.ClientDebugMode);
				// Allows time for the file deletion that follows debug mode, before files and
				// posts are checked.
				Thread.Sleep(500);
				Assert.DoesNotContain(Files, f => f.Contains("Journal"));
				Assert.Empty(collector.Posted);
			}
		}

		[Fact]
		public void DebugKeyWritesNothing()
		{
			Insights.Initialize(Insights.DebugModeKey);
			Insights.Track("clicked");
			Insights.Save().Wait();
			// The debug key writes no files at all, not even the directory.
			Assert.Empty(Files);
		}

		class Tagged
		{
			/// <summary>
			/// Holds a quote and a newline so the test can check escaping.
			/// </summary>
			public string Plain = "a\"b\n";
			[JsonIgnore] public string Hidden = "hidden";
			[JsonFieldType(Insights.CollectionTypes.Locale)] public string Locale = "en";
		}

		[Fact]
		public void TinyJsonHonoursAttributesAndEscapes()
		{
			// Hidden is dropped by JsonIgnore, and the quote and newline are escaped.
			Assert.Equal("{\"Plain\":\"a\\\"b\\n\",\"Locale\":\"en\"}", TinyJson.Serialize(new Tagged()));
			// Disabling Locale drops the field tagged with that type. Reset restores None
			// afterwards.
			Device.DisabledCollectionTypes = Insights.CollectionTypes.Locale;
			Assert.Equal("{\"Plain\":\"a\\\"b\\n\"}", TinyJson.Serialize(new Tagged()));
		}

		[Fact]
		public void WebApiHandsOverJournalAndTakesBlobsBack()
		{
			// Set directly because WebApi is used here without Initialize.
			Device.PlatformServices = new DotNetPlatformServices();
			var api = new WebApi("abc123");
			api.SubmitTrackInformation("clicked", null);
			Assert.True(api.HasCachedData());
			var journal = api.TakeJournal();
			Assert.False(api.HasCachedData());
			// Blobs taken by TakeJournal can be put back into the cache, which is what a failed
			// post does.
			api.AddBlobsToCache(journal);
			Assert.True(api.HasCachedData());
		}

		[Fact]
		public void TrackHandleHandsOnDuration()
		{
			Device.PlatformServices = new DotNetPlatformServices();
			TrackHandleReadyEventArgs got = null;
			var handle = new TrackHandle("work", null, (s, e) => got = e);
			handle.Start();
			Thread.Sleep(60);
			handle.Stop();
			// The duration is parsed as an integer and must be at least 50 after a 60 ms sleep,
			// which leaves 10 ms of slack for timer resolution.
			Assert.True(int.Parse(got.Table[Xamarin.InsightsCore.Resources.TrackStrings.TrackTime.Key]) >= 50);
		}
	}
}
