/*
 * Time and task helpers; the clock is the platform's.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.InsightsCore
{
    internal static class Utilities
    {
        public static long GetMillisecondsSinceEpoch()
        {
            // The time comes from Device.PlatformServices, so on .NET it is DateTimeOffset.UtcNow
            // in milliseconds.
            return Device.PlatformServices.GetMilliSecondsSinceEpoch();
        }

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC.
        /// </summary>
        public static int GetUnixTimestamp()
        {
            // Integer division drops the milliseconds. For example, 1,700,000,000,999 ms gives
            // 1,700,000,000.
            return (int)(GetMillisecondsSinceEpoch() / 1000);
        }

        public static Task Delay(int milliseconds)
        {
            return Task.Delay(milliseconds);
        }

        public static Task Delay(int milliseconds, CancellationToken cancellationToken)
        {
            return Task.Delay(milliseconds, cancellationToken);
        }

        public static Task GetCompletedTask()
        {
            // This returns an already finished Task<bool> holding true, which the caller sees as a
            // plain Task.
            return GetCompletedTask(true);
        }

        public static Task<T> GetCompletedTask<T>(T result)
        {
            return Task.FromResult(result);
        }
    }
}
