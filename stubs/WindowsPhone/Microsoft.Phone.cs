// Stand-in for the Windows Phone platform (Microsoft.Phone), used only by the here-tier build in
// tests/: just the members that the host-independent sources call. The phone projects build against
// the real platform and never compile this file.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
	public enum PageOrientation
	{
		None = 0,
		Portrait = 1,
		Landscape = 2,
		PortraitUp = 5,
		PortraitDown = 9,
		LandscapeLeft = 18,
		LandscapeRight = 34
	}

	public class PhoneApplicationPage : FrameworkElement
	{
		public NavigationService NavigationService { get; internal set; }
	}

	public class PhoneApplicationFrame : FrameworkElement
	{
		public PageOrientation Orientation { get; internal set; }
	}

	public class WebBrowser : Control { }
}

namespace Microsoft.Phone.Info
{
	public static class DeviceExtendedProperties
	{
		// What this machine tells of itself; a name the phone does not know throws, as on the phone.
		public static object GetValue(string propertyName)
		{
			switch (propertyName)
			{
				case "DeviceManufacturer":
					return Environment.OSVersion.Platform.ToString();
				case "DeviceName":
					return Environment.MachineName;
				case "DeviceUniqueId":
					using (var sha = SHA1.Create())
						return sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
			}
			throw new ArgumentOutOfRangeException("propertyName");
		}
	}

	public static class UserExtendedProperties
	{
		// No user is signed in here, so the anonymous ID is never there.
		public static object GetValue(string propertyName)
		{
			return null;
		}
	}
}
