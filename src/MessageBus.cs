/*
 * Static publish/subscribe hub keyed by MessageBusEvent. Listeners are stored in per-event sets
 * under syncRoot, so adding the same delegate twice registers it once. FireEvent copies the event
 * map and its sets under the lock and then calls the listeners outside it, on the caller's thread.
 */
using System;

using System.Collections.Generic;
using System.Linq;

namespace Xamarin.InsightsCore
{
	internal static class MessageBus
	{
		public delegate void Listener(MessageBusEvent eventName, Object extraData);

		private static Dictionary<MessageBusEvent, HashSet<Listener>> eventStorage;
		private static readonly object syncRoot = new object();

		public static void AddListener(MessageBusEvent eventName, Listener listener)
		{
			lock(syncRoot)
			{
				// Storage is created lazily, so before any listener is added FireEvent does
				// nothing.
				if(eventStorage == null)
					eventStorage = new Dictionary<MessageBusEvent, HashSet<Listener>>();
				if(!eventStorage.ContainsKey(eventName))
					eventStorage[eventName] = new HashSet<Listener>();

				eventStorage[eventName].Add(listener);
			}
		}

		/// <summary>
		/// Remove all objects currently subscribed to the Message Bus
		/// </summary>
		public static void RemoveListeners()
		{
			lock(syncRoot)
			{
				// Replaces the map rather than clearing it, so a FireEvent already running keeps
				// its own copy.
				eventStorage = new Dictionary<MessageBusEvent, HashSet<Listener>>();
			}
		}

		public static void FireEvent(MessageBusEvent eventName, Object extraData)
		{
			Dictionary<MessageBusEvent, HashSet<Listener>> eventStorageCopy;
			lock(syncRoot)
			{
				eventStorageCopy = eventStorage == null ? null : eventStorage.ToDictionary(entry => entry.Key, entry => new HashSet<Listener>(entry.Value));
			}

			if(eventStorageCopy == null) return;
			if(!eventStorageCopy.ContainsKey(eventName)) return;

			foreach(var listener in eventStorageCopy[eventName])
				listener(eventName, extraData);
		}

		public static void FireEvent(MessageBusEvent eventName)
		{
			FireEvent(eventName, null);
		}
	}
}
