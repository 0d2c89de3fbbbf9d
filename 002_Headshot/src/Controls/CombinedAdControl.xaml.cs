/*
 * Hosts up to two 480×80 ad controls in LayoutRoot, one from AdDuplex and one from Microsoft's
 * pubCenter. The three ID properties default to empty strings and share one change callback,
 * UpdateAds. UpdateAds rebuilds each ad control whose IDs are non-empty and removes the previous
 * instance first, so only one of each stays in LayoutRoot.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Headshot.Controls
{
    public partial class CombinedAdControl
    {
        /// <summary>
        /// UpdateAds treats the empty-string default as "not configured".
        /// </summary>
        public static readonly DependencyProperty PubcenterAdUnitIDProperty = DependencyProperty.Register("PubcenterAdUnitID", typeof(string), typeof(CombinedAdControl), new PropertyMetadata("", UpdateAds));
        public static readonly DependencyProperty PubcenterAppIDProperty = DependencyProperty.Register("PubcenterAppID", typeof(string), typeof(CombinedAdControl), new PropertyMetadata("", UpdateAds));
        public static readonly DependencyProperty AdDuplexAppIDProperty = DependencyProperty.Register("AdDuplexAppID", typeof(string), typeof(CombinedAdControl), new PropertyMetadata("", UpdateAds));

        public string PubcenterAdUnitID
        {
            get { return (string)GetValue(PubcenterAdUnitIDProperty); }
            set { SetValue(PubcenterAdUnitIDProperty, value); }
        }

        public string PubcenterAppID
        {
            get { return (string)GetValue(PubcenterAppIDProperty); }
            set { SetValue(PubcenterAppIDProperty, value); }
        }

        public string AdDuplexAppID
        {
            get { return (string)GetValue(AdDuplexAppIDProperty); }
            set { SetValue(AdDuplexAppIDProperty, value); }
        }

        private AdDuplex.AdControl _adDuplexControl;
        private Microsoft.Advertising.Mobile.UI.AdControl _pubcenterControl;

        /// <summary>
        /// Runs once for each changed property, so setting all three IDs can rebuild the AdDuplex
        /// control up to three times.
        /// </summary>
        private static void UpdateAds(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs) {
                var adControl = dependencyObject as CombinedAdControl;
                if (adControl == null) return;
            
            // Failures while creating or adding the AdDuplex control are swallowed, which leaves
            // the control without that ad.
            if (adControl.AdDuplexAppID != "") {
                try {  
                    if (adControl._adDuplexControl != null)
                        adControl.LayoutRoot.Children.Remove(adControl._adDuplexControl);
                    adControl._adDuplexControl = new AdDuplex.AdControl();
                    adControl._adDuplexControl.AppId = adControl.AdDuplexAppID;
                    adControl._adDuplexControl.Width = 480;
                    adControl._adDuplexControl.Height = 80;
                    adControl.LayoutRoot.Children.Add(adControl._adDuplexControl);
                } catch (Exception) {
                }
            }
            
            // Both pubCenter IDs are needed. After only PubcenterAppID has been set nothing is
            // built, and the later change to PubcenterAdUnitID creates the control. Unlike the
            // AdDuplex branch, exceptions here reach the property setter.
            if (adControl.PubcenterAdUnitID != "" && adControl.PubcenterAppID != "") {
                if (adControl._pubcenterControl != null)
                    adControl.LayoutRoot.Children.Remove(adControl._pubcenterControl);
                adControl._pubcenterControl = new Microsoft.Advertising.Mobile.UI.AdControl() {
                    AdUnitId = adControl.PubcenterAdUnitID,
                    ApplicationId = adControl.PubcenterAppID,
                    Visibility = Visibility.Visible,
                    Width = 480,
                    Height = 80
                };
                adControl.LayoutRoot.Children.Add(adControl._pubcenterControl);
            }
        }

        public CombinedAdControl()
        {
            InitializeComponent();
        }
    }
}
