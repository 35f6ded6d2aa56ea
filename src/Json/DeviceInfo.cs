/*
 * The device info envelope and the plain state records that a platform fills.
 */
namespace Xamarin.InsightsCore.Json
{
	internal class DeviceInfo : Envelope
	{
		public DeviceInfoData Data;

		public DeviceInfo(string linkedIdentity, DeviceInfoData data)
			: base(1, linkedIdentity)
		{
			Data = data;
		}
	}

	internal class DeviceResolution
	{
		public int Width;
		public int Height;
	}

	internal class AppState
	{
		public bool Backgrounded;

		/// <summary>
		/// Milliseconds since the process started.
		/// </summary>
		public long Uptime;
	}
}
