/*
 * Process-wide switches that the communication and collection code read from any thread.
 */


namespace Xamarin.InsightsCore
{
    static class Config
    {
        /// <summary>
        /// The volatile fields make a flag set on one thread visible to readers on other threads
        /// without a lock.
        /// </summary>
        public static volatile string apiKey;
        public static volatile bool disableCollection;
        public static volatile bool disableDataCommunication;

        public static volatile bool silentDisable;
        public static bool DisableExceptionCatching;

        public static volatile bool clientDebugMode;
        public static bool ClientDebugMode {
            get {
                return clientDebugMode;
            }
            set {
                // Turning debug mode on sets all four disable switches; turning it off clears only
                // clientDebugMode and leaves those switches set.
                if (value) {
                    // clientDebugMode does all the below.
                    silentDisable = true;
                    disableCollection = true;
                    disableDataCommunication = true;
                    DisableExceptionCatching = true;
                }
                clientDebugMode = value;
            }
        }
    }
}
