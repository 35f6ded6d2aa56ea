/*
 * Decides whether uploads may happen, using static state shared by all instances: a manual
 * override, the result of the last ping, a force flag and the fuzzy network state.
 * TestCommunication pings the API host through the single IWebPoster and records the result under
 * lockObj. It then fires MessageBus events for device-info requests, an active network and an
 * invalid key. IsActive and IsActiveReason check the same conditions in the same order.
 */
using System;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	internal class NetworkAvailability : INetworkAvailability
	{
		private static volatile object clientPosterLock = new object();
		private static IWebPoster clientPoster;
		/// <summary>
		/// Assigned once per process: the setter ignores every value after the first and checks
		/// again under the lock, so two racing constructors cannot both set it.
		/// </summary>
		private static IWebPoster ClientPoster
		{
			get { return clientPoster; }
			set 
			{ 
				if(clientPoster != null) return;	//prevent unneeded spin locks
				lock(clientPosterLock)
				{
					if(clientPoster == null)
						clientPoster = value;				
				}
			}
		}
		
		/// <summary>
		/// Static, so a state set through one instance applies to all instances.
		/// </summary>
		private static volatile FuzzyNetworkState networkState = FuzzyNetworkState.Unlimited;
		private static volatile bool forceCommunication = false;

		private static volatile bool testCommunicationResult = false;
		private static volatile int lastCommunicationTime = 0;
		
		private static bool isActiveOverride = false;
		
		public static String ApiKey;

		/// <summary>
		/// Construct a NetworkAvailability object used to determine if webapi is available to the application.
		/// </summary>
		/// <param name="clientPoster">
		/// Implementation of IWebPoster.
		/// If another NetworkAvailability object have already been constructed in this instance, then the passed ClientPoster will be ignored.
		/// </param>
		public NetworkAvailability(IWebPoster clientPoster)
		{
			lock(lockObj)
			{
				ClientPoster = clientPoster;
				if(this.LastCommunicationTime < 0)
					this.LastCommunicationTime = 0;
			}
		}
		
		public FuzzyNetworkState NetworkState
		{
			get { return networkState; }
			set { networkState = value; }
		}
		public bool ForceCommunication
		{
			get { return forceCommunication; }
			set { forceCommunication = value; }
		}
		public int LastCommunicationTime
		{
			get { return lastCommunicationTime; }
			set 
			{ 
				lock(lockObj)
				{
					lastCommunicationTime = value;
				}
			}
		}
		
		private static object lockObj = new object(); 
		public bool IsActive
		{
			get
			{
				lock(lockObj)
				{
					// never communicate with webapi if "IsActive" has been set to false
					if(isActiveOverride)
						return false;
					
					// testCommunicationResult starts false, so IsActive stays false until a
					// TestCommunication ping succeeds.
					if(!testCommunicationResult)
						return false;
									
					// always communicate if forceCommunication is enabled
					if(ForceCommunication)
						return true;
						
					// otherwise depend on the state of the network
					switch(NetworkState)
					{
					// Unlimited and Limited both allow traffic; any other state blocks it.
					case FuzzyNetworkState.Unlimited:
						return true;
					case FuzzyNetworkState.Limited:
						return true;
					default:
						return false;
					}
				}
			}
			set
			{
				// Setting false blocks all traffic. Setting true only lifts the override and
				// leaves the other checks in place.
				isActiveOverride = !value;
			}
		}
		
		/// <summary>
		/// Provides human understandable text to explain the state of the Network Availability
		/// </summary>
		public String IsActiveReason
		{
			get
			{
				// never communicate with webapi if "IsActive" has been set to false
				if(isActiveOverride)
					return "Network state is disabled manually";
				
				if(!testCommunicationResult)
					return "Network state is disabled. Can not ping webapi";
								
				// always communicate if forceCommunication is enabled
				if(ForceCommunication)
					return "Network state is force enabled";
					
				// otherwise depend on the state of the network
				switch(NetworkState)
				{
				case FuzzyNetworkState.Unlimited:
					return "Network state is enabled.";
				case FuzzyNetworkState.Limited:
					return "Network state is enabled: on cellular networking.";
				default:
					return "Network state is disabled: " + NetworkState;
				}
			}
		}
		
		/// <summary>
		/// Test network connectivity by pinging the Api host.
		/// </summary>
		/// <param name="apiHost">
		/// The api host to ping.
		/// </param>
		/// <param name="apikey">
		/// The apikey from the insights dashboard.
		/// </param>
		/// <returns>
		/// Boolean value indicating wether or not we can talk to the api host.
		/// </returns>
		public bool TestCommunication(String apiHost, String apikey)
		{
			// Only one ping runs at a time. A caller that finds lockObj taken waits for it and
			// returns the state that the running ping leaves.
			if(System.Threading.Monitor.TryEnter(lockObj))
			{
				Exception ex = null;
				bool invalidKey = false;
				System.Collections.Generic.IDictionary<String, String> response = null;
				try
				{
					response = ClientPoster.TestPing(apiHost, apikey);
					invalidKey = response.ContainsKey("X-Key-Not-Found");
					// A response with X-Pong and no X-Key-Not-Found sets the result true. With
					// both headers the result is false, and HintInvalidKey fires below.
					testCommunicationResult = !invalidKey && response.ContainsKey("X-Pong");
				}
				catch(Exception newEx)
				{
					// A failed ping leaves the previous result unchanged; the exception is
					// rethrown only after the events below have fired.
					ex = newEx;
				}
				finally
				{
					// lockObj is released before any events fire, so listeners run without holding
					// it.
					System.Threading.Monitor.Exit(lockObj);
				}
				
				if(response != null && response.ContainsKey("X-Request-DeviceInfo"))
					MessageBus.FireEvent(MessageBusEvent.SendDeviceInfo);
				
				if(this.IsActive)
					MessageBus.FireEvent(MessageBusEvent.NetworkActive);
				
				if(invalidKey)
					MessageBus.FireEvent(MessageBusEvent.HintInvalidKey);
									
				if(ex != null)
					throw ex;
				
				return this.IsActive;
			}
			else
			{
				lock(lockObj)
				{
					return this.IsActive;
				}
			}
		}
	}
}
