/*
 * Provides a banner ad control that reports the format string "320x50_mb" and a 480 by 75 size. It
 * hands its two WebBrowsers and its panel, all declared in XAML, to the base class as the logic,
 * HTML display and XAML display surfaces. The design placeholder stays visible only in design
 * mode.
 */
namespace Google.SolsaRo.Ads.WindowsPhone7.WPF
{
    using System.Windows;

    using Microsoft.Phone.Controls;

    using Support;

    public sealed partial class BannerAd : DisplayAdBase
    {
        public BannerAd()
        {
            InitializeComponent();
            // Runs after InitializeComponent, which creates AdLogic, AdDisplay and XamlRoot, the
            // controls the overrides below return.
            PostInitialization();

            if (!Helper.IsInDesignMode)
            {
                DesignPlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        internal override string Format { get { return "320x50_mb"; } }

        internal override Size Size { get { return new Size(480, 75); } }

        internal override WebBrowser LogicControl { get { return AdLogic; } }

        internal override WebBrowser HtmlDisplayControl { get { return AdDisplay; } }

        internal override System.Windows.Controls.Panel XamlDisplayControl { get { return XamlRoot; } }
    }
}
