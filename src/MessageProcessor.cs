/*
 * Turns analytics, identity, exception and crash calls into submissions on one WebApi, which holds
 * the journal. Every submitting method first checks Config.silentDisable and
 * Config.disableCollection and returns without effect when either is set. Successful submissions
 * set the dirtied flag; HasNewMessages reports it, and TakeCachedJournal clears it as it hands
 * over the journal. The exception overloads funnel into one method, with the dictionary overload
 * first merging extra data into exception.Data.
 */
using System;
using System.Collections.Generic;
using Xamarin.InsightsCore.Json;
using System.Collections;

namespace Xamarin.InsightsCore
{
	internal class MessageProcessor
	{
		private WebApi Webapi;

		public string UserIdentity
		{
			get
			{
				return userIdentity;
			}
			set
			{
				userIdentity = value;
				// Setting the identity also pushes it to WebApi.LinkedIdentity.
				Webapi.LinkedIdentity = userIdentity;
			}
		}
		private volatile string userIdentity = "";
		/// <summary>
		/// Set by each submission, read by HasNewMessages and reset only by TakeCachedJournal.
		/// </summary>
		private volatile bool dirtied = false;

		public MessageProcessor(WebApi webapi)
		{
			this.Webapi = webapi;
		}

		/// <summary>
		/// Private constructor using the debug mode key
		/// </summary>
		private MessageProcessor () : this(new WebApi(Insights.DebugModeKey)) {}

		/// <summary>
		/// True means collection is off, and callers return early.
		/// </summary>
		private bool DoChecks()
		{
			return Config.silentDisable || Config.disableCollection;
		}

		/// <summary>
		/// Sets a property on the current user identifier
		/// <para>If the identifier hasn't been set yet, it will be set to the given string</para>
		/// </summary>
		/// <param name="uid">User Identifier</param>
		/// <param name="key">Property name</param>
		/// <param name="value">Property value</param>
		public void Identify(String uid, string key, String value)
		{
			if(DoChecks())
				return;

			Identify(uid, new Dictionary<String, String> { { key, value } });
		}

		/// <summary>
		/// Sets multiple properties on a given user identifier in a IDictionary object
		/// </summary>
		/// <param name="uid">User Identifier</param>
		/// <param name="data">IDictionary object containing all the items you would like to add</param>
		public void Identify(String uid, IDictionary<String, String> data)
		{
			if(DoChecks())
				return;
			
			// A null uid is allowed only once an identity exists. Identify(null, data) after
			// Identify("u1", …) adds data to "u1"; as the first call it only logs a warning.
			if(uid == null && string.IsNullOrWhiteSpace(UserIdentity))
			{
				Device.PlatformServices.LogWarning("Initial Identify cannot be called with null identifier");
				return;
			}
			
			// A non-null blank uid such as " " is rejected even when an identity already exists.
			if(uid != null && string.IsNullOrWhiteSpace(uid))
			{
				Device.PlatformServices.LogWarning ("Identify cannot be called with empty identifier");
				return;
			}

			UserIdentity = uid ?? UserIdentity;
		
			Webapi.SubmitIdentifyInformation (UserIdentity, data);
			dirtied = true;
		}
		
		/// <summary>
		/// Do the same thing as Track(), but can supply a single key:value pair
		/// </summary>
		/// <param name="uid">Event name for analytics data</param>
		/// <param name="key">Key used in the key:value pair</param>
		/// <param name="value">Value used in the key:value pair</param>
		public void Track(String uid, string key, String value)
		{
			if(DoChecks())
				return;
			
			Track (uid, new Dictionary<String, String> { { key, value } });
		}

		/// <summary>
		/// Take completed action event data, submit it to the application
		/// <para>Tracking a timebased event is a four step process.</para>
		/// <para>First: Prepare a Dictionary&lt;String, String&gt; that you pass to this method that has all the information known at that point in time</para>
		/// <para>Second: Perform whatever action you were planning to track</para>
		/// <para>Third: Copy this table and pass it to another call to this method as the "table" not that you would need to notate the start and end points in the Dictionary provided</para>
		/// <para>Fourth: Write some code to calculate the time it took to perform the action however you see fit</para>
		/// </summary>
		/// <example>Track(ActionName, new Dictionary&lt;String, String&gt; { { "Action", "Start" } });</example>
		/// <example>DoSomething();</example>
		/// <example>Track(ActionName, new Dictionary&lt;String, String&gt; { { "Action", "End" }, { "Time", ComputedTime.ToString() } });</example>
		/// <param name="uid">Event name used to track significant event.</param>
		/// <param name="table">An IDictionary containing key-value pairs that will be submitted to the analytics server as event metadata</param>
		public void Track(String uid, IDictionary<String, String> table = null)
		{
			if(DoChecks())
				return;

			if(string.IsNullOrWhiteSpace(uid))
			{
				Device.PlatformServices.LogWarning("Track called with null identifier");
				return;
			}
			// The copy keeps later changes the caller makes to its dictionary from altering the
			// submitted event.
			Dictionary<String, String> shallowcopy = (table != null) ? new Dictionary<String,String>(table) : null;
		
			Webapi.SubmitTrackInformation (uid, shallowcopy);
			dirtied = true;
		}

		public ITrackHandle TrackTime(String uid, IDictionary<String, String> table = null)
		{
			if(DoChecks())
				return new TrackHandle(uid, table, null);
			
			if(string.IsNullOrWhiteSpace(uid))
			{
				// A blank uid only logs a warning here; the returned handle still works, but its
				// callback drops the event.
				Device.PlatformServices.LogWarning("Track called with null identifier");
			}
			Dictionary<String, String> shallowcopy = (table != null) ? new Dictionary<String,String>(table) : null;
			return new TrackHandle(uid, shallowcopy, (object source, TrackHandleReadyEventArgs args) => {
				if(string.IsNullOrWhiteSpace(uid))
					return;
		
				// Submits the uid and table the handle supplies when it completes, not the copy
				// taken above.
				Webapi.SubmitTrackInformation (args.Uid, args.Table);
				dirtied = true;
			});
		}		

		/// <summary>
		/// Close and save the contents of the current journal. To be used before application exit
		/// </summary>
		public void Save()
		{
			if(DoChecks())
				return;
			Webapi.Save();
		}

		internal enum ExceptionSource
		{
			User,
			Internal,
			Unhandled
		}
		
		private String GetExceptionSourceString(MessageProcessor.ExceptionSource source)
		{
			// User and Internal both map to "X-Handled-Exception"; only Unhandled is marked
			// differently.
			switch(source)
			{
				case ExceptionSource.Internal:
					return "X-Handled-Exception";
				case ExceptionSource.Unhandled:
					return "X-Unhandled-Exception";
				default:
					return "X-Handled-Exception";
			}
		}
		
		/// <summary>
		/// Submit an exception object to the server
		/// </summary>
		/// <param name="exception">Exception object</param>
		public void SubmitException(Exception exception = null, MessageProcessor.ExceptionSource source = ExceptionSource.User, Insights.Severity Severity = Insights.Severity.Warning)
		{
			if(DoChecks())
				return;
			
			if(exception == null)
				return;
			
			try
			{
				// Failures inside WebApi are reported as internal exceptions instead of reaching
				// the caller.
				Webapi.SubmitException(exception, GetExceptionSourceString(source), Severity);
				dirtied = true;
			}
			catch(Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex, false);
			}
		}
		
		/// <summary>
		/// Submit an exception object to the server with extra context data
		/// </summary>
		/// <param name="exception">Exception object</param>
		/// <param name="extraData">Dictionary of metadata to be attached to exception</param>
		public void SubmitException(Exception exception, IDictionary extraData, MessageProcessor.ExceptionSource source = ExceptionSource.User, Insights.Severity Severity = Insights.Severity.Warning)
		{
			if(DoChecks())
				return;
			
			if(exception == null)
				return;
			
			if(extraData != null)
			{
				// Entries are added to the caller's exception object itself. A key already present
				// in exception.Data keeps its old value, and a warning is logged.
				foreach (DictionaryEntry entry in extraData)
				{
					if( exception.Data.Contains(entry.Key))
						Device.PlatformServices.LogWarning(string.Format("An element with Key = \"{0}\" already exists in the submitted Exceptions .Data dictionary", entry.Key));
					else
						exception.Data.Add(entry.Key, entry.Value);
				}
			}
			
			try
			{
				SubmitException(exception, source, Severity);
			}
			catch(Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex, false);
			}
		}
		
		/// <summary>
		/// Submit an exception object to the server with one extra context data field
		/// </summary>
		/// <param name="exception">Exception object</param>
		/// <param name="key">Key to add to exception's extra data</param>
		/// <param name="value">Value of key to add to exception</param>
		public void SubmitException(Exception exception, string key, string value, MessageProcessor.ExceptionSource source = ExceptionSource.User, Insights.Severity Severity = Insights.Severity.Warning)
		{
			if(DoChecks())
				return;
			
			// The single key/value pair is wrapped in a one-entry dictionary and goes through the
			// merging overload.
			SubmitException(exception, new Dictionary<string, string> { {key, value}}, source, Severity);
		}
		
		/// <summary>
		/// Submit an unhandled exception to the server
		/// </summary>
		/// <param name="exception">Unhandled exception object</param>
		public void SubmitUnhandledException(Exception exception, IDictionary extraData = null)
		{
			if(DoChecks())
				return;
			
			// Unhandled exceptions are always submitted with Error severity.
			SubmitException(exception, extraData, ExceptionSource.Unhandled, Insights.Severity.Error);
		}

		/// <summary>
		/// Upload crash logs to Insights
		/// </summary>
		/// <param name="blob">Data of crash log</param>
		/// <param name="type">Type of blob: iOS crash, Mono crash, Mono unhandled exception, Android crash</param>
		public void SubmitCrashBlob(byte[] blob, String type)
		{
			if(DoChecks())
				return;
			try
			{
				Webapi.SubmitCrashBlob(blob, type);
				dirtied = true;
			}
			catch(Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex, false);
			}
		}

		public void SubmitDeviceInfo(bool evenWhenUnchanged = false)
		{
			if(DoChecks())
				return;
			Webapi.SubmitDeviceInfo(new DeviceInfo(this.UserIdentity, Device.PlatformServices.GetDeviceInfoData()), evenWhenUnchanged);
			dirtied = true;
		}

		public void SubmitInternalException(Exception exception)
		{
			if(DoChecks())
				return;
			// Unlike SubmitException, this has no try/catch, so WebApi failures propagate to the
			// caller.
			Webapi.SubmitException(exception, GetExceptionSourceString(MessageProcessor.ExceptionSource.Internal), Insights.Severity.Warning);
			dirtied = true;
		}

		public void AddBlobsToCurrentCache(IEnumerable<ApiBlob> blobs)
		{
			// There is no Config check here, so blobs are cached even when collection is disabled.
			Webapi.AddBlobsToCache(blobs);
			dirtied = true;
		}

		public void SyncSave()
		{
			// Unlike Save, this skips the Config check and calls ForceSave.
			Webapi.ForceSave();
		}

		public bool HasNewMessages()
		{
			return dirtied;
		}

		public bool HasCachedData()
		{
			return Webapi.HasCachedData();
		}

		public Journal TakeCachedJournal()
		{
			// The flag is cleared before the journal is taken, so a submission arriving between
			// these lines sets dirtied again.
			dirtied = false;
			return Webapi.TakeJournal();
		}

		public String CurrentJournalName()
		{
			return Webapi.JournalName;
		}

	}
}
