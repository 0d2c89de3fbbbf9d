/*
 * Opens the phone's Marketplace search for the terms "headshot paid" when the ad's text is
 * pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Tasks;

namespace Headshot.Controls
{
    public partial class DefaultAd : UserControl
    {
        public DefaultAd()
        {
            InitializeComponent();
        }

        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The search opens in the Marketplace app; Show does not return a result here.
            var marketplaceSearchTask = new MarketplaceSearchTask()
            {
                SearchTerms = "headshot paid"
            };
            marketplaceSearchTask.Show();
        }
    }
}
