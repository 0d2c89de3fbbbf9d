/*
 * Hosts ad landing pages in an embedded web browser page with its own back, forward, reload and
 * context-menu controls. ShowInAppBrowser encodes the target URL and toolbar mode into the page's
 * query string, and the Loaded handler parses it, builds either a native application bar from an
 * XML resource or HTML toolbar and menu web views, then starts the first navigation. Every toolbar
 * click and script notification is routed as a gmsg URI into HandleMessage, which drives the
 * private history stacks, external tasks and menu animations. Browser navigation events keep the
 * history in step and call SetState to enable or disable controls by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Google.SolsaRo.Ads.WindowsPhone7.Support;

namespace Google.SolsaRo.Ads.WindowsPhone7.WPF
{
    public partial class InAppBrowser : PhoneApplicationPage
    {
        /// <summary>
        /// Native builds an application bar from the XML toolbar resource, HTML uses script-driven
        /// web views, and None shows no toolbar.
        /// </summary>
        internal enum ToolbarType { Native, HTML, None };
        /// <summary>
        /// _History holds pages behind _CurrentPage and _Future holds pages ahead of it, giving
        /// back/forward without relying on the browser control's own history.
        /// </summary>
        private Stack<string> _History = new Stack<string>();
        private Stack<string> _Future = new Stack<string>();
        /// <summary>
        /// Starts true so the first page load is not pushed onto _History; back, forward and reload
        /// also set it so their own loads do not alter the stacks.
        /// </summary>
        private bool _IgnoreNextNavigation = true;
        /// <summary>
        /// Stays None in HTML mode until the toolbar page sends /toolbarReady, so SetState does
        /// nothing before the toolbar script can answer.
        /// </summary>
        private ToolbarType _Toolbar = ToolbarType.None;
        /// <summary>
        /// Maps a state name from the toolbar XML to every application bar item tagged with it,
        /// letting SetState enable or disable them together.
        /// </summary>
        private Dictionary<string, List<DynamicApplicationBar.ApplicationBarContents>> _State = new Dictionary<string, List<DynamicApplicationBar.ApplicationBarContents>>();
        /// <summary>
        /// Static so it survives leaving the page: it is set before navigating here and cleared
        /// when the user breaks out to the external browser, which makes the page go back on
        /// return.
        /// </summary>
        private static bool AdShouldBeShown = false;
        private string _CurrentPage;
        private bool _ContextMenuOpen = false;
        private bool _PageBuilt = false;

        internal static void ShowInAppBrowser(NavigationService nav, string url, ToolbarType mode)
        {
            AdShouldBeShown = true;
            string Address = "/" + typeof(InAppBrowser).Assembly.GetName().Name + ";component/WPF/InAppBrowser.xaml?u=" + url;
            switch(mode)
            {
                case ToolbarType.None:
                    Address = "/" + typeof(InAppBrowser).Assembly.GetName().Name + ";component/WPF/InAppBrowser.xaml?m=none&u=" + url;
                    break;
                case ToolbarType.HTML:
                    Address = "/" + typeof(InAppBrowser).Assembly.GetName().Name + ";component/WPF/InAppBrowser.xaml?m=html&u=" + url;
                    break;
            }

            // Without a NavigationService the application's root frame performs the navigation.
            if(nav != null) nav.Navigate(new Uri(Address, UriKind.Relative));
            else ((PhoneApplicationFrame)Application.Current.RootVisual).Navigate(new Uri(Address, UriKind.Relative));
        }
		
		public InAppBrowser()
		{
            InitializeComponent();
            // Allows both portrait and landscape layouts.
            SupportedOrientations = SupportedPageOrientation.Portrait | SupportedPageOrientation.Landscape;
		}

		private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
		{
            // Reached when returning after an external-browser breakout, where AdShouldBeShown was
            // cleared; the page removes itself from the back stack.
            if(!AdShouldBeShown && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
            // Loaded fires again when the user comes back from a task that the page started; the
            // page is built and navigated only the first time.
            else if(!_PageBuilt)
            {
                _PageBuilt = true;
                // Each navigation away from this page overwrites the dismiss time.
                NavigationService.Navigating += new NavigatingCancelEventHandler((a, c) => StatisticsCache.LandingPageDismiss = DateTime.Now);
                // Takes the text after the first '?', splits it on '&' and drops empty pieces;
                // with no '?', IndexOf gives -1 so the whole string is used.
                var Query = NavigationService.CurrentSource.OriginalString.Substring(NavigationService.CurrentSource.OriginalString.IndexOf('?') + 1).Split('&').Where(a => a.Length > 0);
                var QueryUrl = Query.ToDictionary(a => Uri.UnescapeDataString((a.Contains('=')) ? a.Substring(0, a.IndexOf('=')) : a), a => (a.Contains('=')) ? Uri.UnescapeDataString(a.Substring(a.IndexOf('=') + 1)) : null);

                // A missing m gives null, which falls to the default native branch.
                switch(QueryUrl.ContainsKey("m") ? QueryUrl["m"] : null)
                {
                    case "html":
                        // Menu and toolbar web views report clicks through the same notify handler
                        // as the main browser.
                        Menu.ScriptNotify += new EventHandler<NotifyEventArgs>(Browser_ScriptNotify);
                        Menu.IsScriptEnabled = true;
                        Menu.NavigateToString(ResourceManager.GetResource("browser.html.contextmenu").ToString());
                        Toolbar.ScriptNotify += new EventHandler<NotifyEventArgs>(Browser_ScriptNotify);
                        Toolbar.IsScriptEnabled = true;
                        Toolbar.NavigateToString(ResourceManager.GetResource("browser.html.toolbar").ToString());
                        HtmlBar.Visibility = Visibility.Visible;
                        // Reserves room at the bottom so the toolbar does not cover page content.
                        ToolbarSpacer.Height = new GridLength(72);
                        break;
                    case "none":
                        break;
                    case "native":
                    default:
                        // Elements named primary become icons and secondary become menu actions;
                        // other elements are skipped.
                        XmlReader Reader = XmlReader.Create(new MemoryStream(ResourceManager.GetResource("browser.meta.toolbar").Value));
                        try
                        {
                            while(Reader.Read())
                            {
                                if(Reader.NodeType == XmlNodeType.Element)
                                {
                                    // Read per element, so each click closure below keeps its own
                                    // gmsg message.
                                    var Message = Reader.GetAttribute("gmsg");

                                    if(Reader.Name == "primary")
                                    {
                                        DynamicApplicationBar.Icon Symbol = new DynamicApplicationBar.Icon()
                                        {
                                            IconImage = ResourceManager.GetResource(Reader.GetAttribute("icon")).Value,
                                            IconToolTip = Reader.GetAttribute("text"),
                                            Clicked = new RoutedEventHandler((a, c) => HandleMessage(Message)),
                                            IsEnabled = Reader.GetAttribute("enabled") == "true"
                                        };

                                        AppBar.Icons.Add(Symbol);

                                        // Items sharing a state attribute are gathered under that
                                        // name for SetState.
                                        if(Reader.GetAttribute("state") != null)
                                        {
                                            if(!_State.ContainsKey(Reader.GetAttribute("state"))) _State[Reader.GetAttribute("state")] = new List<DynamicApplicationBar.ApplicationBarContents>();

                                            _State[Reader.GetAttribute("state")].Add(Symbol);
                                        }
                                    }
                                    else if(Reader.Name == "secondary")
                                    {
                                        DynamicApplicationBar.Action Symbol = new DynamicApplicationBar.Action()
                                        {
                                            ActionText = Reader.GetAttribute("text"),
                                            Clicked = new RoutedEventHandler((a, c) => HandleMessage(Message)),
                                            IsEnabled = Reader.GetAttribute("enabled") == "true"
                                        };

                                        AppBar.Actions.Add(Symbol);

                                        if(Reader.GetAttribute("state") != null)
                                        {
                                            if(!_State.ContainsKey(Reader.GetAttribute("state"))) _State[Reader.GetAttribute("state")] = new List<DynamicApplicationBar.ApplicationBarContents>();

                                            _State[Reader.GetAttribute("state")].Add(Symbol);
                                        }
                                    }
                                }
                            }
                            Reader.Close();
                        }
                        finally
                        {
                            // Runs whether or not parsing throws, releasing the reader.
                            if(Reader != null) ((IDisposable)Reader).Dispose();
                        }

                        AppBar.Visibility = Visibility.Visible;
                        ToolbarSpacer.Height = new GridLength(72);
                        _Toolbar = ToolbarType.Native;
                        break;
                }

                // Falls back to a fixed start page when no u parameter was supplied.
                _CurrentPage = QueryUrl.ContainsKey("u") ? QueryUrl["u"] : "http://www.google.com";
                Browser.ScriptNotify += new EventHandler<NotifyEventArgs>(Browser_ScriptNotify);
                Browser.Navigated += new EventHandler<NavigationEventArgs>(Browser_Navigated);
                Browser.Navigating += new EventHandler<NavigatingEventArgs>(Browser_Navigating);
                Browser.IsScriptEnabled = true;
                Browser.Visibility = Visibility.Visible;

                // The constructor requires an absolute URI, so a relative u throws here.
                var PageUri = new Uri(_CurrentPage);
                // The local scheme loads a built-in help page with the device ID substituted for
                // "{0}".
                if(PageUri.Scheme == "local")
                    Browser.NavigateToString(ResourceManager.GetResource("engine.initial.test-help").ToString().Replace("{0}", Helper.GetDeviceUniqueID()));
                else
                    Browser.Navigate(PageUri);

                // Only the first redirect time is kept.
                if(!StatisticsCache.LandingPageRedirect.HasValue) StatisticsCache.LandingPageRedirect = DateTime.Now;
            }
        }

        /// <summary>
        /// Native mode toggles the grouped items, HTML mode calls the toolbar page's enable or
        /// disable script function with the name, and None ignores the call.
        /// </summary>
        private void SetState(string name, bool enabled)
        {
            switch(_Toolbar)
            {
                case ToolbarType.Native:
                    if(_State.ContainsKey(name))
                    {
                        foreach(var i in _State[name]) i.IsEnabled = enabled;
                    }
                    break;
                case ToolbarType.HTML:
                    Toolbar.InvokeScript(enabled ? "enable" : "disable", name);
                    break;
            }
        }

        private void Browser_Navigating(object sender, NavigatingEventArgs e)
        {
            // While a page loads, stop is available and reload is not; Browser_Navigated reverses
            // this.
            SetState("stop", true);
            SetState("reload", false);
        }

        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            // Records only the first completed load.
            if(!StatisticsCache.LandingPageLoaded.HasValue) StatisticsCache.LandingPageLoaded = DateTime.Now;
            // A navigation not started from HandleMessage is a followed link: it drops forward
            // pages and pushes the old page. At A, following a link to B leaves _History [A],
            // current B and _Future empty.
            if(!_IgnoreNextNavigation)
            {
                _Future.Clear();
                _History.Push(_CurrentPage);
                _CurrentPage = e.Uri.ToString();
            }
            _IgnoreNextNavigation = false;
            SetState("stop", false);
            SetState("reload", true);
            // Back and forward are enabled exactly when their stacks are non-empty.
            SetState("forward", _Future.Count > 0);
            SetState("back", _History.Count > 0);
        }

		private void Browser_ScriptNotify(object sender, NotifyEventArgs e)
		{
            HandleMessage(e.Value);
		}

        /// <summary>
        /// Accepts only absolute gmsg URIs on the expected host; other schemes or hosts are
        /// ignored, while a string that is not an absolute URI throws.
        /// </summary>
        private void HandleMessage(string uri)
        {
            var Uri = new Uri(uri);
            // Uri.Query includes its leading '?', which is removed before the same
            // split-and-unescape rules used in Loaded.
            var Query = (Uri.Query.Length > 1 ? Uri.Query.Substring(1) : "").Split('&').Where(a => a.Length > 0);
            var Pairs = Query.ToDictionary(a => Uri.UnescapeDataString((a.Contains('=')) ? a.Substring(0, a.IndexOf('=')) : a), a => (a.Contains('=')) ? Uri.UnescapeDataString(a.Substring(a.IndexOf('=') + 1)) : null);

            if(Uri.Scheme == "gmsg" && Uri.Host == "mobileads.google.com")
            {
                switch(Uri.AbsolutePath)
                {
                    case "/toolbarReady":
                        _Toolbar = ToolbarType.HTML;
                        break;
                    case "/hit":
                        // Requires a u parameter; without it the dictionary lookup throws.
                        DownloadHelper.DownloadUrl(Pairs["u"], false);
                        break;
                    case "/open":
                        // Requires an a parameter naming the action.
                        switch(Pairs["a"])
                        {
                            case "app":
                                new MarketplaceDetailTask() { ContentIdentifier = Pairs["id"], ContentType = MarketplaceContentType.Applications }.Show();
                                break;
                            case "call":
                                new PhoneCallTask() { PhoneNumber = "(800) 555-1212", DisplayName = "Nobody" }.Show();
                                break;
                            case "browser":
                                // With no u, the current page is reopened in a fresh browser page,
                                // which gets the native toolbar since no m is sent.
                                if(!Pairs.ContainsKey("u")) Pairs["u"] = _CurrentPage;
                                ((PhoneApplicationFrame)Application.Current.RootVisual).Navigate(new Uri("/Google.SolsaRo.Ads.WindowsPhone7;component/WPF/InAppBrowser.xaml?u=" + Uri.EscapeDataString(Pairs["u"]), UriKind.Relative));
                                break;
                            case "externalbrowser":
                                if(!Pairs.ContainsKey("u")) Pairs["u"] = _CurrentPage;
                                string AbsoluteUrl = Pairs["u"];
                                if(AbsoluteUrl.StartsWith("/")) AbsoluteUrl = new Uri(_CurrentPage).GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) + AbsoluteUrl;

                                // Clearing the flag makes Loaded go back when the user returns
                                // from the external browser.
                                AdShouldBeShown = false;
                                StatisticsCache.LandingPageBreakout = DateTime.Now;
                                Browser.Visibility = Visibility.Collapsed;
                                new WebBrowserTask() { URL = HttpUtility.UrlEncode(AbsoluteUrl) }.Show();
                                break;
                        }
                        break;
                    case "/navigation":
                        switch(Pairs["a"])
                        {
                            case "back":
                                if(_History.Count > 0)
                                {
                                    // From current B with _History [A], back leaves _Future [B],
                                    // current A and an empty _History; the resulting Navigated is
                                    // ignored so the stacks stay as set.
                                    _Future.Push(_CurrentPage);
                                    _CurrentPage = _History.Pop();
                                    _IgnoreNextNavigation = true;
                                    Browser.Navigate(new Uri(_CurrentPage));
                                }
                                break;
                            case "forward":
                                if(_Future.Count > 0)
                                {
                                    _History.Push(_CurrentPage);
                                    _CurrentPage = _Future.Pop();
                                    _IgnoreNextNavigation = true;
                                    Browser.Navigate(new Uri(_CurrentPage));
                                }
                                break;
                            case "reload":
                                // Reloading the current page must not push it onto _History.
                                _IgnoreNextNavigation = true;
                                Browser.Navigate(new Uri(_CurrentPage));
                                break;
                            case "stop":
                                break;
                            case "menu":
                                // Toggles the context menu; the flag flips after the animation
                                // starts, so the next message runs the other animation.
                                if(!_ContextMenuOpen)
                                {
                                    if(Pairs.ContainsKey("s"))
                                    {
                                        // The optional s gives the menu height, and the expand
                                        // animation then targets menu plus toolbar height so both
                                        // stay visible.
                                        Menu.Height = double.Parse(Pairs["s"]);
                                        ExpandContextMenuAnimation.To = Menu.Height + Toolbar.Height;
                                    }
                                    ExpandContextMenu.Begin();
                                }
                                else
                                {
                                    CollapseContextMenu.Begin();
                                }
                                _ContextMenuOpen = !_ContextMenuOpen;
                                break;
                        }
                        break;
                }
            }
        }
	}
}
