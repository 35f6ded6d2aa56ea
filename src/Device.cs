/*
 * Holds the process-wide platform services, which are set once, and the Core, which is created
 * lazily on first access.
 */
using System;
using Xamarin.InsightsCore;

namespace Xamarin.InsightsCore
{
    internal static class Device
    {
        internal static IPlatformServices platformServices;
        internal static volatile Core core;
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// The getter throws until a value is assigned; the setter keeps the first non-null value
        /// and silently ignores later assignments.
        /// </summary>
        internal static IPlatformServices PlatformServices
        {
            get
            {
                if (platformServices == null)
                    throw new InvalidOperationException("You MUST call Xamarin.Insights.Initialize(); prior to using it.");

                return platformServices;
            }
            set
            {
                if (platformServices != null)
                    return;

                platformServices = value;   
            }
        }

        internal static bool PlatformServiceExists
        {
            get { return platformServices != null; }
        }

        /// <summary>
        /// Double-checked locking: the volatile field lets the fast path skip the lock, and the
        /// second check inside it stops two racing threads from building two Cores.
        /// Core.DisableInsights writes the field directly to swap instances.
        /// </summary>
        internal static Core Core
        {
            get
            {
                if (core != null)
                    return core;

                lock (SyncRoot)
                {
                    if (core == null)
                        core = new Core();
                }

                return core;
            }
        }

        public static string Id
        {
            get { return PlatformServices.GetDeviceId(); }
        }

        public static Insights.CollectionTypes DisabledCollectionTypes = Insights.CollectionTypes.None;
    }
}
