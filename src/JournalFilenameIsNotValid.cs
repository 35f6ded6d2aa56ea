/*
 * Exception thrown when a name does not match the journal pattern; it logs the offending name as
 * it is built and reports it through Message.
 */
using System;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Exception for when a Journal filename is not valid
	/// </summary>
	class JournalFilenameIsNotValid : Exception
	{
		//Filename provided to object
		private readonly string filename;
		/// <summary>
		/// Constructor for object. Write a log message denoting the invalid filename
		/// </summary>
		/// <param name="filename">The filename that was provided that triggered the message</param>
		public JournalFilenameIsNotValid (string filename)
		{
			this.filename = filename;
			Device.PlatformServices.LogDebug ("Journal filename is not valid: " + filename);
		}

		public override string Message {
			get
			{
				return "Could not match against filename: " + filename;
			}
		}
	}
}
