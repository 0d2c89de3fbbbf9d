/*
 * Shows the About page, whose buttons either open the Marketplace review task, run a Marketplace
 * search with a fixed term, or close the page by going back. Each task is created fresh per click
 * and shown at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

using Microsoft.Phone.Marketplace;
using Microsoft.Xna.Framework.Media;

namespace Headshot.Pages
{
	public partial class AboutPage : PhoneApplicationPage
	{
		public AboutPage()
		{
			InitializeComponent();
		}

		private void button1_Click(object sender, RoutedEventArgs e)
		{
			MarketplaceReviewTask task = new MarketplaceReviewTask();
			task.Show();
		}

		private void button2_Click(object sender, RoutedEventArgs e)
		{
			MarketplaceSearchTask marketplaceSearchTask = new MarketplaceSearchTask();
			marketplaceSearchTask.SearchTerms = "northwind app labs";
			marketplaceSearchTask.Show();
		}

		private void CloseClick(object sender, RoutedEventArgs e)
		{
			// GoBack needs an entry on the back stack, so this page must be reached by navigation.
			NavigationService.GoBack();
		}
	}
}
