/*
 * Holds the queue of pending ApiBlob events for one session and saves it to a single named file.
 * Enqueue, Dequeue and Clear change the queue under queueLock and set two flags. The first, dirty,
 * invalidates the cached size estimate; the second, changeSinceLastWrite, is checked by Close to
 * choose between writing the journal and deleting its file. WriteToDisk serializes the events in
 * time order through IOWriter, compressed when the platform allows it, and then raises
 * SavedJournal. The file name is built from a timestamp, an API key and a random key, in the
 * pattern that JournalFilenameMangler parses.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Collection of events that will be submitted at a later time
	/// </summary>
	internal sealed class Journal : Queue<ApiBlob>
	{
		public delegate void SavedEventHandler(object sender);

		/// <summary>
		/// Event for when the journal is saved to disk
		/// </summary>
		public event SavedEventHandler SavedJournal;
		/// <summary>
		/// Handlers are invoked directly, on the thread that saved the journal.
		/// </summary>
		private void OnSavedJournal()
		{
			if(SavedJournal != null)
				SavedJournal(this);
		}

		/// <summary>
		/// Name used for the current serialized queue
		/// </summary>
		public String JournalName;

		/// <summary>
		/// Unix time when this journal was started
		/// </summary>
		public int Timestamp;

		/// <summary>
		/// if the last operation was an update
		/// </summary>
		private bool changeSinceLastWrite = false;

		/// <summary>
		/// Unix time of last save event
		/// </summary>
		internal int lastJournalSaveTime = 0;

		/// <summary>
		/// Unix time of last update event
		/// </summary>
		internal int lastUpdateTime = 0;

		/// <summary>
		/// Constructor. Call this to generate a new Journal using the system clock
		/// </summary>
		public Journal() : this("notvalidapikey"){}

		/// <summary>
		/// Contructor. Call this to generate a new Journal with a given API key.
		/// </summary>
		/// <param name="apikey">Xamarin Insights API key</param>
		public Journal(string apikey) : this (apikey, "XamarinInsightsJournalv2-{0}-{1}-{2}.json", Utilities.GetUnixTimestamp(), GenerateRandomString())
		{
		}

		/// <summary>
		/// True if new data has been written to the journal
		/// </summary>
		private volatile bool dirty = true;
		/// <summary>
		/// Guards the base queue; Enqueue, Dequeue, Clear, Close, JsonRepresentation and
		/// ApproximateJournalSizeInBytes all take it.
		/// </summary>
		private readonly object queueLock = new object();
		
		/// <summary>
		/// Generic constructor for all Journal types
		/// </summary>
		/// <param name="apikey">Api Key for this session. This will be appended to the journal name</param>
		/// <param name="journalName">String format for the name of the journal. This is used to generate the final journal name with parameters {0} = timestamp, {1} = apikey, {2} = unique identifier for session</param>
		/// <param name="timestamp">Timestamp to use for this session</param>
		/// <param name="uniqueKey">A unique identifier for session. Used for naming the journal</param>
		public Journal(string apikey, string journalName, int timestamp, string uniqueKey)
		{
			// With the default format, timestamp 100, key "abc" and unique key "f00d" give
			// "XamarinInsightsJournalv2-100-abc-f00d.json".
			JournalName = String.Format(journalName, timestamp, apikey, uniqueKey);
			this.Timestamp = timestamp;
			lastJournalSaveTime = Utilities.GetUnixTimestamp();
			lastUpdateTime = Utilities.GetUnixTimestamp();
			changeSinceLastWrite = true;
		}

		/// <summary>
		/// Rebuilds the name with the fixed format and draws a new random key when none is given.
		/// It does not rename or move a file already written under the old name.
		/// </summary>
		internal void SetJournalName(int timestamp, string apiKey, string uniqueKey = null)
		{
			if(uniqueKey == null)
			{
				uniqueKey = GenerateRandomString();
			}
			JournalName = String.Format("XamarinInsightsJournalv2-{0}-{1}-{2}.json", timestamp, apiKey, uniqueKey);
		}

		/// <summary>
		/// Get the Json representation of the queued Api events as a JsonArray
		/// </summary>
		public String JsonRepresentation
		{
			get
			{
				ApiBlob[] arrayRepresentation;
				// The queue is copied under the lock and sorted outside it, so enqueuing is not
				// blocked while sorting.
				lock(queueLock)
				{
					arrayRepresentation = this.ToArray();
				}
				// Orders by Timestamp and breaks ties with InTimestampOrder, so blobs (5,0), (3,2)
				// and (3,1) serialize as (3,1), (3,2), (5,0).
				Array.Sort(arrayRepresentation, delegate(ApiBlob a, ApiBlob b)
				{
					if(a.Timestamp != b.Timestamp)
						return a.Timestamp < b.Timestamp ? -1 : 1;
					return a.InTimestampOrder < b.InTimestampOrder ? -1 : 1;
				});
				return TinyJson.Serialize(arrayRepresentation, 0, TinyJson.JsonOptions.None);
			}
		}

		internal int approximateJournalSizeCache = 0;
		public int ApproximateJournalSizeInBytes
		{
			get
			{
				// The cached sum stays valid until an enqueue, dequeue or clear sets dirty again;
				// dirty starts true, so the first read always computes.
				if(!dirty) return approximateJournalSizeCache;

				lock(queueLock)
				{
					int result = 0;
					foreach(var blob in this)
						result += blob.GetApproximateSizeInBytes();

					approximateJournalSizeCache = result;
					dirty = false;
				}

				return approximateJournalSizeCache;
			}
		}

		/// <summary>
		/// Generate a random string for extension of the current journal name
		/// </summary>
		/// <returns>Randomly generated string</returns>
		internal static String GenerateRandomString()
		{
			// A GUID without hyphens is 32 hex characters, which fits the [A-Za-z0-9]+ unique-key
			// group that the file-name parsers expect.
			return System.Guid.NewGuid().ToString().Replace("-", string.Empty);
		}

		/// <summary>
		/// Serialize and write data to disk
		/// </summary>
		internal void WriteToDisk()
		{
			// An empty journal writes nothing and does not raise SavedJournal.
			if(this.Count <= 0) return;
			
			// The compression choice matches DeleteFile's ".gz" suffix rule, so both act on the
			// same path.
			IOWriter.WriteDiskImage(JournalName, JsonRepresentation, Device.PlatformServices.IsCompressedStreamSupported() ? CompressionMode.Compress : CompressionMode.Uncompressed);
			lastJournalSaveTime = Utilities.GetUnixTimestamp();
			OnSavedJournal();
		}

		internal void DeleteFile()
		{
			var readFileName = JournalName;
			if(Device.PlatformServices.IsCompressedStreamSupported())
				readFileName += ".gz";

			IOWriter.DeleteFile(readFileName);
		}

		/// <summary>
		/// Take in an already created Api object from the InsightsApi factory
		/// </summary>
		/// <param name="blob">Analytics object to record</param>
		internal void Enqueue(ApiBlob blob)
		{
			// These methods hide Queue's with new, so the lock and flags apply only when they are
			// called through a Journal reference.
			lock(queueLock)
			{
				base.Enqueue(blob);
				dirty = true;
			}
			lastUpdateTime = Utilities.GetUnixTimestamp();
			changeSinceLastWrite = true;
		}

		internal ApiBlob Dequeue()
		{
			ApiBlob forReturn;
			lock(queueLock)
			{
				// On an empty queue the base Dequeue throws InvalidOperationException before any
				// flag changes.
				forReturn = base.Dequeue();
				dirty = true;
			}
			lastUpdateTime = Utilities.GetUnixTimestamp();
			changeSinceLastWrite = true;
			return forReturn;
		}

		public new void Clear()
		{
			lock(queueLock)
			{
				base.Clear();
				dirty = true;
			}
			lastUpdateTime = Utilities.GetUnixTimestamp();
			changeSinceLastWrite = true;
		}

		/// <summary>
		/// Very similar to serialize, but will delete zero length journals rather than creating them
		/// </summary>
		public void Close()
		{
			// Close holds queueLock while WriteToDisk re-enters it through JsonRepresentation;
			// this works because Monitor locks are re-entrant on one thread.
			lock(queueLock)
			{
				if(changeSinceLastWrite)
				{
					if(Count > 0)
					{
						Device.PlatformServices.LogDebug("journal not empty, writing to: " + JournalName);
						WriteToDisk();
						lastJournalSaveTime = Utilities.GetUnixTimestamp();
						Device.PlatformServices.LogDebug("journal writing finished");
					}
					else
					{
						// An emptied journal removes its file, so no file with old events remains
						// under this name.
						DeleteFile();
					}
				}
				else
				{
					Device.PlatformServices.LogDebug("No chance since last write, moving on.");
				}
			}
		}
	}
}
