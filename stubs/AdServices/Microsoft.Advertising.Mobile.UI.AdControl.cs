// Stand-in for the Microsoft Advertising (pubCenter) ad control (an ad service, not rebuilt here),
// compiled by the phone project only: it takes the app's and ad unit's IDs and shows no ad.
using System.Windows.Controls;

namespace Microsoft.Advertising.Mobile.UI
{
	public class AdControl : UserControl
	{
		public string AdUnitId { get; set; }
		public string ApplicationId { get; set; }
	}
}
