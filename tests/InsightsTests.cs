using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xamarin;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Attributes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InsightsCore.Tests
{
	// A small collector on localhost: records each ping and the blobs of each post.
	public sealed class Listener : IDisposable
	{
		readonly HttpListener http = new HttpListener();
		public readonly List<string> Posted = new List<string>();
		public int Pings;
		public string Prefix;

		public Listener(string key)
		{
			var port = new Random().Next(20000, 40000);
			Prefix = "http://localhost:" + port + "/";
			http.Prefixes.Add(Prefix);
			http.Start();
			new Thread(() => {
				while (http.IsListening) {
					HttpListenerContext c;
					try { c = http.GetContext(); } catch { return; }
					if (c.Request.Url.AbsolutePath.EndsWith("ping")) {
						Pings++;
						c.Response.AddHeader(c.Request.QueryString["apikey"] == key ? "X-Pong" : "X-Key-Not-Found", "1");
					} else {
						var body = new MemoryStream();
						new GZipStream(c.Request.InputStream, CompressionMode.Decompress).CopyTo(body);
						lock (Posted) Posted.Add(Encoding.UTF8.GetString(body.ToArray()));
					}
					c.Response.Close();
				}
			}) { IsBackground = true }.Start();
			Environment.SetEnvironmentVariable("INSIGHTS_API_HOST", Prefix + "api");
		}

		public string All { get { lock (Posted) return string.Join("\n", Posted); } }
		public void Dispose() { http.Stop(); }
	}

	public class InsightsTests : IDisposable
	{
		readonly string folder = Path.Combine(Path.GetTempPath(), "insights-" + Guid.NewGuid().ToString("N"));

		public InsightsTests()
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
		}

		public void Dispose()
		{
			try { if (Device.core != null) Device.core.Dispose(); } catch (NullReferenceException) { } // a Core never initialized
			Device.core = null;
			Device.platformServices = null;
			MessageBus.RemoveListeners();
			Config.disableCollection = Config.disableDataCommunication = Config.clientDebugMode = false;
			Config.DisableExceptionCatching = false;
			Device.DisabledCollectionTypes = Insights.CollectionTypes.None;
			foreach (var name in new[] { "clientPoster" })
				typeof(NetworkAvailability).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			typeof(NetworkAvailability).GetField("testCommunicationResult", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
			Environment.SetEnvironmentVariable("INSIGHTS_API_HOST", null);
		}

		string[] Files { get { var d = Path.Combine(folder, "InsightsCore"); return Directory.Exists(d) ? Directory.GetFiles(d).Select(Path.GetFileName).ToArray() : new string[0]; } }

		[Fact]
		public void CallsBeforeInitializeAndBlankKeyFail()
		{
			Assert.Throws<InsightsIsNotInitialized>(() => Insights.Track("x"));
			Assert.Throws<InvalidInitialization>(() => Insights.Initialize("  "));
		}

		[Fact]
		public void JobsReachTheCollector()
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
				Assert.Contains(Files, f => f.Contains("Journal"));
				Insights.SendAllPendingData().Wait();
				for (int i = 0; i < 100 && !collector.All.Contains("boom"); i++) Thread.Sleep(100);
				var all = collector.All;
				Assert.Contains("Started", all);
				Assert.Contains("u@example.com", all);
				Assert.Contains("clicked", all);
				Assert.Contains(Xamarin.InsightsCore.Resources.TrackStrings.TrackTime.Key, all);
				Assert.Contains("System.InvalidOperationException", all);
			}
		}

		[Fact]
		public void InvalidKeyTurnsToDebugModeAndDeletesFiles()
		{
			using (var collector = new Listener("other")) {
				Insights.Initialize("abc123");
				Insights.Track("clicked");
				Insights.Save().Wait();
				Insights.SendAllPendingData().Wait();
				for (int i = 0; i < 100 && !Config.ClientDebugMode; i++) Thread.Sleep(100);
				Assert.True(Config.ClientDebugMode);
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
			Assert.Empty(Files);
		}

		class Tagged
		{
			public string Plain = "a\"b\n";
			[JsonIgnore] public string Hidden = "hidden";
			[JsonFieldType(Insights.CollectionTypes.Locale)] public string Locale = "en";
		}

		[Fact]
		public void TinyJsonHonoursAttributesAndEscapes()
		{
			Assert.Equal("{\"Plain\":\"a\\\"b\\n\",\"Locale\":\"en\"}", TinyJson.Serialize(new Tagged()));
			Device.DisabledCollectionTypes = Insights.CollectionTypes.Locale;
			Assert.Equal("{\"Plain\":\"a\\\"b\\n\"}", TinyJson.Serialize(new Tagged()));
		}

		[Fact]
		public void WebApiHandsOverJournalAndTakesBlobsBack()
		{
			Device.PlatformServices = new DotNetPlatformServices();
			var api = new WebApi("abc123");
			api.SubmitTrackInformation("clicked", null);
			Assert.True(api.HasCachedData());
			var journal = api.TakeJournal();
			Assert.False(api.HasCachedData());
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
			Assert.True(int.Parse(got.Table[Xamarin.InsightsCore.Resources.TrackStrings.TrackTime.Key]) >= 50);
		}
	}
}
