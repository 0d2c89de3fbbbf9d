// Stand-in for the AdDuplex ad control (an ad service, not rebuilt here), compiled by the phone
// project only: it takes the app's ID and shows no ad.
using System.Windows.Controls;

namespace AdDuplex
{
	public class AdControl : UserControl
	{
		public string AppId { get; set; }
	}
}
