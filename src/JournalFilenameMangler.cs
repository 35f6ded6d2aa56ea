/*
 * Splits a journal file name into its timestamp, API key and unique key, and throws
 * JournalFilenameIsNotValid for null, empty or non-matching names.
 */
using System;
using System.Text.RegularExpressions;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Class for turning a journal filename into it's components in an object
	/// </summary>
	class JournalFilenameMangler
	{
		public String ApiKey;
		public String JournalName;
		public int Timestamp;
		public String UniqueKey;

		public static JournalFilenameMangler MangleFilename(String filename)
		{
			var filenameMatcher = new Regex("XamarinInsightsJournalv2-(?<timestamp>\\d+)-(?<apikey>[A-Za-z0-9]+)-(?<uniquekey>[A-Za-z0-9]+).json(?:.gz)?");
			
			if(string.IsNullOrEmpty(filename) || !filenameMatcher.IsMatch(filename))
				throw new JournalFilenameIsNotValid(filename);
			
			var matchedFilename = filenameMatcher.Match(filename);
			// "XamarinInsightsJournalv2-100-abc-f00d.json.gz" gives Timestamp 100, ApiKey "abc"
			// and UniqueKey "f00d", and JournalName keeps the whole input, suffix included. A
			// timestamp beyond int range makes Convert.ToInt32 throw OverflowException.
			return new JournalFilenameMangler() { 
					Timestamp = Convert.ToInt32(matchedFilename.Groups["timestamp"].Value),
					ApiKey = matchedFilename.Groups["apikey"].Value,
					UniqueKey = matchedFilename.Groups["uniquekey"].Value,
					JournalName = filename
				};
		}
	}
}
