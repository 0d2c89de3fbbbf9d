/*
 * Shows the quickstart page; clicking its got-it button returns to whichever page navigated here,
 * by popping the back stack.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace Headshot.Pages
{
	public partial class QuickstartPage : PhoneApplicationPage
	{
		public QuickstartPage()
		{
			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
		}

		private void GotItClicked(object sender, RoutedEventArgs e)
		{
			NavigationService.GoBack();
		}
	}
}
