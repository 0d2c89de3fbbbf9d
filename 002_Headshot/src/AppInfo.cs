/*
 * Serializable record of the open count, help-page showings and the update-notice flag.
 */
namespace Headshot
{
	public class AppInfo
	{
		public short TimesOpened { get; set; }
		public int HelpPageShown { get; set; }
		public bool V3UpdateShown { get; set; }

		public AppInfo()
		{
			TimesOpened = 0;
			HelpPageShown = 0;
		}
	}
}
