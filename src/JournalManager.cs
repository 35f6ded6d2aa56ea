/*
 * Finds the journals on disk that belong to one API key and deletes journals by name. The oldest
 * journal is chosen from a directory listing by the numeric timestamp in its name and then parsed
 * through JournalFilenameMangler.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Class for managing journals on disk
	/// </summary>
	internal static class JournalManager
	{
		static readonly object deleteLock = new object();

		/// <summary>
		/// Search a given directory listing for the oldest file that will match the given filename regexp and the apiKey
		/// </summary>
		/// <param name="listing">List of filename strings to check</param>
		/// <param name="apiKey">API key to isolate journals by</param>
		/// <returns>The oldest journal filename for a given API key or null if one couldn't be found</returns>
		public static JournalFilenameMangler GetOldestJournalFilename(IEnumerable<string> listing, string apiKey)
		{
			var filenameMatcher = new Regex("XamarinInsightsJournalv2-(?<timestamp>\\d+)-(?<apikey>[A-Za-z0-9]+)-(?<uniquekey>[A-Za-z0-9]+).json(?:.gz)?");
			
			// Keeps names that match the pattern and whose key group equals apiKey exactly, sorts
			// them ascending by timestamp and takes the first. For key "k", the names
			// "…-200-k-a.json" and "…-100-k-b.json.gz" yield the second.
			var oldestJournal = listing.Where(filename => filenameMatcher.IsMatch(filename)).Where(filename => filenameMatcher.Match(filename).Groups["apikey"].Value == apiKey).OrderBy(filename => Convert.ToInt32(filenameMatcher.Match(filename).Groups["timestamp"].Value)).FirstOrDefault();

			// When nothing matches, null is returned rather than an exception thrown.
			if(string.IsNullOrEmpty(oldestJournal))
				return null;

			Device.PlatformServices.LogDebug("oldest journal: " + oldestJournal);
			return JournalFilenameMangler.MangleFilename(oldestJournal);
		}

		public static JournalFilenameMangler GetOldestJournalFilenameFromConfigDirectory(string apiKey)
		{
			return GetOldestJournalFilename(Device.PlatformServices.GetDirectoryListing(), apiKey);
		}

		/// <summary>
		/// Remove a named journal from disk
		/// </summary>
		/// <param name="journalFilename">Filename of Journal to delete</param>
		public static void DeleteJournal(string journalFilename)
		{
			lock(deleteLock)
			{
				Device.PlatformServices.LogDebug("Deleting Journal: " + journalFilename);
				IOWriter.DeleteFile(journalFilename);
			}
		}
	}
}
