namespace Google.SolsaRo.Ads.WindowsPhone7.WPF
{
    using Google.SolsaRo.Ads.WindowsPhone7.Support;
    using Microsoft.Devices;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Net.NetworkInformation;
    using Microsoft.Phone.Tasks;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Threading;

    public abstract partial class DisplayAdBase : UserControl
    {
        /// <summary>
        /// Source of the resource stored as "engine.initial.script"; Workflow.Start registers it
        /// with a one-day lifetime and evaluates it in the logic browser once it is available.
        /// </summary>
        private const string SOLSARO_JAVASCRIPT_URL = "https://static.example/afma/sdk-core-v40.js";
        /// <summary>
        /// Source of the resource stored as "engine.logic.script", which LoadDisplay evaluates
        /// before showing a XAML ad.
        /// </summary>
        private const string SOLSARO_JAVASCRIPT_LIB_URL = "https://static.example/afma/google-mobile-app-ads.js";
        /// <summary>
        /// Each of these five objects guards the handler list of one public event, both when
        /// handlers are added or removed and while the event is raised.
        /// </summary>
        private object AdLoadingLock;
        private object AdReceivedLock;
        private object AdFailedLock;
        private object AdPresentingScreenLock;
        private object AdLeavingApplicationLock;
        /// <summary>
        /// Per-control number taken from _NextInstance in the constructor; it tags every
        /// Diagnostics.Report line from this control.
        /// </summary>
        private int _Instance;
        /// <summary>
        /// While true, property changes only set _Changed and request no ad. It starts true in the
        /// constructor, is cleared by PostInitialization and EndUpdates, and is set again by
        /// BeginUpdates.
        /// </summary>
        private bool _Frozen;
        /// <summary>
        /// Set by every property change and read by EndUpdates. Only PostInitialization resets it,
        /// so once a change has happened EndUpdates always asks for an ad.
        /// </summary>
        private bool _Changed;
        /// <summary>
        /// Set by Destroy and Disable, cleared when the control is Loaded; while set, TriggerNewAd,
        /// RunScripts and ShowControl do nothing.
        /// </summary>
        private bool _Disabled;
        /// <summary>
        /// True from the moment TriggerNewAd queues its Dispatcher work until that work runs, so
        /// non-forced requests arriving in between are dropped rather than queued twice.
        /// </summary>
        private bool _NewAdPending;
        /// <summary>
        /// The only Workflow whose callbacks take effect. Every method taking a Workflow source
        /// compares it with this field, so results from a stopped or replaced Workflow are ignored.
        /// </summary>
        private Workflow _CurrentWorkflow;
        /// <summary>
        /// Time the last request started. It begins as the default DateTime, so the 30-second
        /// throttle never blocks the first request.
        /// </summary>
        private DateTime _LastAdLoaded;
        /// <summary>
        /// Guards _PendingLogic. The swap to null in ScriptCommandHandler and the null check in
        /// RunScripts run under it, so no script call is queued after the queue has been drained.
        /// </summary>
        private object _PendingLogicLock;
        /// <summary>
        /// Script calls made before the logic browser reports that it is initialized. After that
        /// message it is null for good and RunScripts sends calls straight to the browser.
        /// </summary>
        private Queue<PendingLogicCommands> _PendingLogic;
        /// <summary>
        /// Each tick forces a new ad. Its interval comes from the X-Afma-Refresh-Rate header
        /// through ResetTimer, and it only starts once that header has been seen.
        /// </summary>
        private DispatcherTimer _RefreshTimer;
        private StringBuilder _XamlScript;
        private static int _FakeAdIndex = new Random().Next(0, 1000000);
        private static readonly TimeSpan DEFAULT_CACHE_TIME = new TimeSpan(0, 1, 0);
        /// <summary>
        /// Throttle for non-forced requests. With a last load at 12:00:00, a property change at
        /// 12:00:20 is dropped because 12:00:30 is still in the future.
        /// </summary>
        private static readonly TimeSpan MINIMUM_TIME_BETWEEN_AD_REQUESTS = new TimeSpan(0, 0, 30);
        /// <summary>
        /// Read-only to callers (private setter). It has no change callback, so setting it never
        /// triggers a request.
        /// </summary>
        public static readonly DependencyProperty AdAvailableProperty = DependencyProperty.Register("AdAvailable", typeof(bool), typeof(DisplayAdBase), null);
        /// <summary>
        /// Each property below registers the same callback, which sends the change to the instance
        /// PropertyChanged and so may request a new ad. Only replacing the value fires it; changing
        /// the contents of a collection does not.
        /// </summary>
        public static readonly DependencyProperty TestDeviceIDsProperty = DependencyProperty.Register("TestDeviceIDs", typeof(ObservableCollection<string>), typeof(DisplayAdBase), new PropertyMetadata((a, c) => PropertyChanged(a, c)));
        public static readonly DependencyProperty AdUnitIDProperty = DependencyProperty.Register("AdUnitID", typeof(string), typeof(DisplayAdBase), new PropertyMetadata((a, c) => PropertyChanged(a, c)));
        public static readonly DependencyProperty AdditionalParametersProperty = DependencyProperty.Register("AdditionalParameters", typeof(ObservableDictionary<string, object>), typeof(DisplayAdBase), new PropertyMetadata((a, c) => PropertyChanged(a, c)));
        public static readonly DependencyProperty KeywordsProperty = DependencyProperty.Register("Keywords", typeof(ObservableCollection<string>), typeof(DisplayAdBase), new PropertyMetadata((a, c) => PropertyChanged(a, c)));
        public static readonly DependencyProperty GpsLocationProperty = DependencyProperty.Register("GpsLocation", typeof(GpsLocation?), typeof(DisplayAdBase), new PropertyMetadata((a, c) => PropertyChanged(a, c)));
        public static readonly DependencyProperty LocationDescriptionProperty = DependencyProperty.Register("LocationDescription", typeof(string), typeof(DisplayAdBase), new PropertyMetadata((a, c) => PropertyChanged(a, c)));
        public static readonly DependencyProperty GenderProperty = DependencyProperty.Register("Gender", typeof(Gender), typeof(DisplayAdBase), new PropertyMetadata((a, c) => PropertyChanged(a, c)));
        public static readonly DependencyProperty BirthdayProperty = DependencyProperty.Register("Birthday", typeof(DateTime?), typeof(DisplayAdBase), new PropertyMetadata((a, c) => PropertyChanged(a, c)));
        private static int _NextInstance = 1;

        /// <summary>
        /// Private backing delegate; the public AdLoading event only adds and removes handlers here
        /// under AdLoadingLock.
        /// </summary>
        private event RoutedEventHandler AdLoadingWorker;

        /// <summary>
        /// Raises AdLoading on the UI thread. A call from another thread re-posts itself through
        /// BeginInvoke and returns at once, so handlers always run on the Dispatcher thread,
        /// possibly after the caller has moved on.
        /// </summary>
        private void InvokeAdLoading()
        {
            if (!base.Dispatcher.CheckAccess())
            {
                base.Dispatcher.BeginInvoke(delegate {
                    this.InvokeAdLoading();
                });
            }
            else
            {
                lock (this.AdLoadingLock)
                {
                    if (this.AdLoadingWorker != null)
                    {
                        this.AdLoadingWorker(this, new RoutedEventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Custom accessors take the same lock that InvokeAdLoading holds, so a handler cannot be
        /// added or removed while handlers are running.
        /// </summary>
        public event RoutedEventHandler AdLoading
        {
            add
            {
                lock (this.AdLoadingLock)
                {
                    this.AdLoadingWorker += value;
                }
            }
            remove
            {
                lock (this.AdLoadingLock)
                {
                    this.AdLoadingWorker -= value;
                }
            }
        }

        private event RoutedEventHandler AdReceivedWorker;

        /// <summary>
        /// Same pattern as InvokeAdLoading: marshal to the Dispatcher if needed, then invoke the
        /// handlers under AdReceivedLock.
        /// </summary>
        private void InvokeAdReceived()
        {
            if (!base.Dispatcher.CheckAccess())
            {
                base.Dispatcher.BeginInvoke(delegate {
                    this.InvokeAdReceived();
                });
            }
            else
            {
                lock (this.AdReceivedLock)
                {
                    if (this.AdReceivedWorker != null)
                    {
                        this.AdReceivedWorker(this, new RoutedEventArgs());
                    }
                }
            }
        }

        public event RoutedEventHandler AdReceived
        {
            add
            {
                lock (this.AdReceivedLock)
                {
                    this.AdReceivedWorker += value;
                }
            }
            remove
            {
                lock (this.AdReceivedLock)
                {
                    this.AdReceivedWorker -= value;
                }
            }
        }

        private event ErrorEventHandler AdFailedWorker;

        /// <summary>
        /// Captures the exception in the closure, so the same AdException instance reaches the
        /// handlers when the call has to be re-posted to the UI thread.
        /// </summary>
        private void InvokeAdFailed(AdException exception)
        {
            if (!base.Dispatcher.CheckAccess())
            {
                base.Dispatcher.BeginInvoke(delegate {
                    this.InvokeAdFailed(exception);
                });
            }
            else
            {
                lock (this.AdFailedLock)
                {
                    if (this.AdFailedWorker != null)
                    {
                        this.AdFailedWorker(this, exception);
                    }
                }
            }
        }

        public event ErrorEventHandler AdFailed
        {
            add
            {
                lock (this.AdFailedLock)
                {
                    this.AdFailedWorker += value;
                }
            }
            remove
            {
                lock (this.AdFailedLock)
                {
                    this.AdFailedWorker -= value;
                }
            }
        }

        private event RoutedEventHandler AdPresentingScreenWorker;

        /// <summary>
        /// Raised before an in-app browser is shown, from the /open command's "browser" branch.
        /// </summary>
        private void InvokeAdPresentingScreen()
        {
            if (!base.Dispatcher.CheckAccess())
            {
                base.Dispatcher.BeginInvoke(delegate {
                    this.InvokeAdPresentingScreen();
                });
            }
            else
            {
                lock (this.AdPresentingScreenLock)
                {
                    if (this.AdPresentingScreenWorker != null)
                    {
                        this.AdPresentingScreenWorker(this, new RoutedEventArgs());
                    }
                }
            }
        }

        public event RoutedEventHandler AdPresentingScreen
        {
            add
            {
                lock (this.AdPresentingScreenLock)
                {
                    this.AdPresentingScreenWorker += value;
                }
            }
            remove
            {
                lock (this.AdPresentingScreenLock)
                {
                    this.AdPresentingScreenWorker -= value;
                }
            }
        }

        private event RoutedEventHandler AdLeavingApplicationWorker;

        /// <summary>
        /// Raised before a Marketplace, phone call or external browser task takes the user out of
        /// the app.
        /// </summary>
        private void InvokeAdLeavingApplication()
        {
            if (!base.Dispatcher.CheckAccess())
            {
                base.Dispatcher.BeginInvoke(delegate {
                    this.InvokeAdLeavingApplication();
                });
            }
            else
            {
                lock (this.AdLeavingApplicationLock)
                {
                    if (this.AdLeavingApplicationWorker != null)
                    {
                        this.AdLeavingApplicationWorker(this, new RoutedEventArgs());
                    }
                }
            }
        }

        public event RoutedEventHandler AdLeavingApplication
        {
            add
            {
                lock (this.AdLeavingApplicationLock)
                {
                    this.AdLeavingApplicationWorker += value;
                }
            }
            remove
            {
                lock (this.AdLeavingApplicationLock)
                {
                    this.AdLeavingApplicationWorker -= value;
                }
            }
        }

        /// <summary>
        /// Internal, so only types in this assembly can derive from it. The control starts frozen,
        /// with empty Keywords, TestDeviceIDs and AdditionalParameters collections, so the getters
        /// never return null until someone replaces them.
        /// </summary>
        internal DisplayAdBase()
        {
            this.AdLoadingLock = new object();
            this.AdReceivedLock = new object();
            this.AdFailedLock = new object();
            this.AdPresentingScreenLock = new object();
            this.AdLeavingApplicationLock = new object();
            this._PendingLogicLock = new object();
            // _NextInstance is static and incremented without a lock, so numbers are unique only
            // when controls are built on one thread.
            this._Instance = _NextInstance++;
            this._Frozen = true;
            this._LastAdLoaded = new DateTime();
            this._PendingLogic = new Queue<PendingLogicCommands>();
            this._XamlScript = new StringBuilder();
            base.SetValue(KeywordsProperty, new ObservableCollection<string>());
            base.SetValue(TestDeviceIDsProperty, new ObservableCollection<string>());
            base.SetValue(AdditionalParametersProperty, new ObservableDictionary<string, object>());
            // In the designer none of the runtime wiring (Loaded, Unloaded, the timer, the
            // Keywords subscription) is attached, and _RefreshTimer stays null.
            if (!Helper.IsInDesignMode)
            {
                base.Unloaded += new RoutedEventHandler(this.Destroy);
                // Each Loaded re-enables the control and reloads the bundled scriptbed page into
                // the logic browser; Unloaded then disables it again through Destroy.
                base.Loaded += (a, c) => {
                    this._Disabled = false;
                    string resource = ResourceManager.GetResource("engine.initial.scriptbed").ToString();
                    this.LogicControl.NavigateToString(resource);
                };
                // Only the Keywords instance created above is watched. If KeywordsProperty is
                // later set to a new collection, edits to that collection no longer trigger
                // requests.
                this.Keywords.CollectionChanged += new NotifyCollectionChangedEventHandler(this.PropertyChanged);
                this._RefreshTimer = new DispatcherTimer();
                // Ticks use forced=true, which skips the pending and 30-second checks in
                // TriggerNewAd.
                this._RefreshTimer.Tick += (a, c) => this.TriggerNewAd(true);
            }
            this.AdAvailable = false;
            // Attaching a no-op handler to each event means the Invoke methods always find a
            // non-null delegate.
            this.AdFailed += (a, c) => { };
            this.AdLeavingApplication += (a, c) => { };
            this.AdPresentingScreen += (a, c) => { };
            this.AdReceived += (a, c) => { };
            this.AdLoading += (a, c) => { };
            base.BindingValidationError += (a, c) => { };
            base.GotFocus += (a, c) => { };
            base.IsEnabledChanged += (a, c) => { };
            base.KeyDown += (a, c) => { };
            base.KeyUp += (a, c) => { };
            base.Loaded += (a, c) => { };
            base.LostFocus += (a, c) => { };
            base.LostMouseCapture += (a, c) => { };
            base.ManipulationCompleted += (a, c) => { };
            base.ManipulationDelta += (a, c) => { };
            base.ManipulationStarted += (a, c) => { };
            base.SizeChanged += (a, c) => { };
            base.Unloaded += (a, c) => { };
        }

        public bool AdAvailable
        {
            get => 
                ((bool) base.GetValue(AdAvailableProperty));
            private set => 
                base.SetValue(AdAvailableProperty, value);
        }

        /// <summary>
        /// Chooses how a request is served. A null AdUnitID (an empty string is stored as null)
        /// gives TestLocal, which shows the bundled banner without a network request. A device
        /// listed in TestDeviceIDs, the emulator or an attached debugger gives TestRoundTrip.
        /// Otherwise the result is Live.
        /// </summary>
        private TestMode GetTestMode()
        {
            if (this.AdUnitID == null)
            {
                return TestMode.TestLocal;
            }
            if ((this.TestDeviceIDs != null) && this.TestDeviceIDs.Contains(Helper.GetDeviceUniqueID()))
            {
                return TestMode.TestRoundTrip;
            }
            return ((Microsoft.Devices.Environment.DeviceType == DeviceType.Emulator) ? TestMode.TestRoundTrip : (Debugger.IsAttached ? TestMode.TestRoundTrip : TestMode.Live));
        }

        public ObservableCollection<string> TestDeviceIDs =>
            ((ObservableCollection<string>) base.GetValue(TestDeviceIDsProperty));

        public string AdUnitID
        {
            get => 
                ((string) base.GetValue(AdUnitIDProperty));
            set
            {
                // Normalises the empty string to null, so GetTestMode treats an empty ID like a
                // missing one.
                if (value == "")
                {
                    value = null;
                }
                base.SetValue(AdUnitIDProperty, value);
            }
        }

        public ObservableDictionary<string, object> AdditionalParameters =>
            ((ObservableDictionary<string, object>) base.GetValue(AdditionalParametersProperty));

        public ObservableCollection<string> Keywords =>
            ((ObservableCollection<string>) base.GetValue(KeywordsProperty));

        /// <summary>
        /// Replaces the keyword contents in one batch. If the control was not frozen, it freezes it
        /// for the duration so that the Clear and every Add only set _Changed, then EndUpdates
        /// issues at most one request. A null value just empties the list.
        /// </summary>
        public IEnumerable<string> KeywordList
        {
            get => 
                this.Keywords;
            set
            {
                bool wasFrozen = this._Frozen;
                // If the caller had already frozen updates, they stay frozen and the caller's own
                // EndUpdates decides when to request.
                if (!wasFrozen)
                {
                    this.BeginUpdates();
                }
                this.Keywords.Clear();
                if (value != null)
                {
                    foreach (string str in value)
                    {
                        this.Keywords.Add(str);
                    }
                }
                if (!wasFrozen)
                {
                    this.EndUpdates();
                }
            }
        }

        public GpsLocation? GpsLocation
        {
            get => 
                ((GpsLocation?) base.GetValue(GpsLocationProperty));
            set => 
                base.SetValue(GpsLocationProperty, value);
        }

        public string LocationDescription
        {
            get => 
                ((string) base.GetValue(LocationDescriptionProperty));
            set => 
                base.SetValue(LocationDescriptionProperty, value);
        }

        public Gender Gender
        {
            get => 
                ((Gender) base.GetValue(GenderProperty));
            set => 
                base.SetValue(GenderProperty, value);
        }

        public DateTime? Birthday
        {
            get => 
                ((DateTime?) base.GetValue(BirthdayProperty));
            set => 
                base.SetValue(BirthdayProperty, value);
        }

        /// <summary>
        /// Writes straight into the dictionary, which the Workflow constructor copies; no change
        /// handler is attached here, so the value is only used from the next request on.
        /// </summary>
        public void SetProperty(string name, object value)
        {
            this.AdditionalParameters[name] = value;
        }

        public void ClearProperty(string name)
        {
            // Stores null rather than removing the key; ConvertObjectToJson drops null values, so
            // the key is left out of the request JSON.
            this.AdditionalParameters[name] = null;
        }

        /// <summary>
        /// Pair with EndUpdates to batch several property changes into a single ad request.
        /// </summary>
        public void BeginUpdates()
        {
            this._Frozen = true;
        }

        /// <summary>
        /// Unfreezes, then asks for a non-forced ad if anything changed, so the 30-second throttle
        /// still applies.
        /// </summary>
        public void EndUpdates()
        {
            this._Frozen = false;
            if (this._Changed && !this._Disabled && !this._Frozen)
            {
                this.TriggerNewAd(false);
            }
        }

        /// <summary>
        /// Goes through the normal change path, so it does nothing while frozen or disabled and is
        /// subject to the pending and 30-second checks.
        /// </summary>
        public void ShowNewAd()
        {
            this.PropertyChanged();
        }

        /// <summary>
        /// Static callback shared by all registered dependency properties; d is always a
        /// DisplayAdBase because the properties are registered on that type.
        /// </summary>
        private static void PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as DisplayAdBase).PropertyChanged();
        }

        private void PropertyChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.PropertyChanged();
        }

        /// <summary>
        /// _CurrentWorkflow is cleared before HideControl(null) is called, so HideControl's source
        /// check (null equals null) passes and the ad is hidden.
        /// </summary>
        private void Destroy(object sender, RoutedEventArgs e)
        {
            this._CurrentWorkflow = null;
            this._Disabled = true;
            this.HideControl(null);
        }

        internal abstract WebBrowser LogicControl { get; }

        internal abstract WebBrowser HtmlDisplayControl { get; }

        /// <summary>
        /// Panel that hosts a XAML ad. ShowControl shows it whenever it has any children.
        /// </summary>
        internal abstract Panel XamlDisplayControl { get; }

        /// <summary>
        /// Fixed size used by MeasureOverride and ArrangeOverride, whatever space the layout
        /// offers.
        /// </summary>
        internal abstract Size Size { get; }

        /// <summary>
        /// Sent as the "format" field of the request JSON.
        /// </summary>
        internal abstract string Format { get; }

        /// <summary>
        /// Must run once the abstract controls exist, since it dereferences them. It hooks script
        /// notifications, enables scripting, re-requests on IsEnabled changes and finally unfreezes
        /// the control.
        /// </summary>
        internal void PostInitialization()
        {
            this.HideControl(this._CurrentWorkflow);
            this._LastAdLoaded = new DateTime();
            this.LogicControl.ScriptNotify += new EventHandler<NotifyEventArgs>(this.ScriptCommandHandler);
            this.LogicControl.Loaded += new RoutedEventHandler(this.LogicReady);
            this.LogicControl.IsScriptEnabled = true;
            // When one browser serves as both logic and display, it is subscribed only once, so
            // each notification is handled once.
            if (this.LogicControl != this.HtmlDisplayControl)
            {
                this.HtmlDisplayControl.ScriptNotify += new EventHandler<NotifyEventArgs>(this.ScriptCommandHandler);
                this.HtmlDisplayControl.IsScriptEnabled = true;
            }
            // Non-forced, so toggling IsEnabled back on within 30 seconds of the last request does
            // not start a new one.
            base.IsEnabledChanged += (a, c) => this.TriggerNewAd(false);
            this._Frozen = false;
            this._Changed = false;
        }

        private void LogicReady(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The "initialized" message drains the queue of calls made before the engine was ready and
        /// then forces a first ad. Any other message is handed, with the current Workflow, to a
        /// background thread.
        /// </summary>
        private void ScriptCommandHandler(object sender, NotifyEventArgs e)
        {
            if (e.Value == "gmsg://mobileads.google.com/initialized")
            {
                lock (this._PendingLogicLock)
                {
                    // The queue is detached before it is replayed, so the RunScripts calls below
                    // find _PendingLogic null and post straight to the browser instead of queueing
                    // again.
                    Queue<PendingLogicCommands> pending = this._PendingLogic;
                    this._PendingLogic = null;
                    if (pending != null)
                    {
                        while (pending.Count > 0)
                        {
                            PendingLogicCommands commands = pending.Dequeue();
                            this.RunScripts(commands.Workflow, commands.Eval, commands.Command, commands.Arguments);
                        }
                    }
                    // Forced, so the first request after initialization ignores any throttle state
                    // left from earlier changes.
                    this.TriggerNewAd(true);
                }
            }
            else
            {
                // The Workflow captured here is the one that is current now; if it has been
                // replaced by the time the thread runs, its callbacks are filtered out by the
                // source checks.
                CommandHandler.HandleCommand(this._CurrentWorkflow, e.Value);
            }
        }

        /// <summary>
        /// DispatcherTimer must be touched on the UI thread. Stopping before the interval is set
        /// restarts the countdown from zero with the new interval.
        /// </summary>
        private void ResetTimer(TimeSpan interval)
        {
            base.Dispatcher.BeginInvoke(delegate {
                this._RefreshTimer.Stop();
                this._RefreshTimer.Interval = interval;
                this._RefreshTimer.Start();
            });
        }

        /// <summary>
        /// When eval is true, script is JavaScript source passed to the browser's eval and args are
        /// ignored; otherwise script is the name of a global function called with args. Calls from
        /// stale Workflows or while disabled are dropped.
        /// </summary>
        private void RunScripts(Workflow source, bool eval, string script, params string[] args)
        {
            if (!this._Disabled && (source == this._CurrentWorkflow))
            {
                lock (this._PendingLogicLock)
                {
                    if (this._PendingLogic == null)
                    {
                        base.Dispatcher.BeginInvoke(delegate {
                            // Checked again because the control may have been disabled between
                            // posting and running.
                            if (!this._Disabled)
                            {
                                if (eval)
                                {
                                    this.LogicControl.InvokeScript("eval", new string[] { script });
                                }
                                else
                                {
                                    this.LogicControl.InvokeScript(script, args);
                                }
                            }
                        });
                    }
                    else
                    {
                        // Queued with its source Workflow, so on replay RunScripts can drop it if
                        // that Workflow has since been replaced.
                        this._PendingLogic.Enqueue(new PendingLogicCommands { Workflow = source, Eval = eval, Command = script, Arguments = args });
                    }
                }
            }
        }

        /// <summary>
        /// Content starting with the XAML marker is parsed into a FrameworkElement and put in the
        /// panel. Anything else is loaded as HTML into the display browser, and that ad becomes
        /// visible later, when the engine sends /adLoaded.
        /// </summary>
        private void LoadDisplay(Workflow source, string html)
        {
            if (source == this._CurrentWorkflow)
            {
                try
                {
                    if (html.StartsWith("<!-- XAML -->"))
                    {
                        base.Dispatcher.BeginInvoke(delegate {
                            try
                            {
                                // Rewrites the namespace name before parsing so that the markup's
                                // types resolve to this assembly.
                                FrameworkElement element = (FrameworkElement) XamlReader.Load(html.Substring("<!-- XAML -->".Length).Replace("Google.SolsaRo.WindowsPhone7", "Google.SolsaRo.Ads.WindowsPhone7"));
                                this.RunScripts(source, true, ResourceManager.GetResource("engine.logic.script").ToString(), new string[0]);
                                this.RunScripts(source, true, "AFMA_NotifyCallback(notify);", new string[0]);
                                this.BindXamlEvents(element);
                                // ShowControl posts another Dispatcher call, which runs after this
                                // one finishes; by then the element has been added below, so
                                // ShowControl sees a non-empty panel and shows the XAML display.
                                this.ShowControl(source);
                                this.XamlDisplayControl.Children.Clear();
                                this.XamlDisplayControl.Children.Add(element);
                            }
                            catch (Exception)
                            {
                                // Any parse or binding failure disables the control instead of
                                // reaching the caller.
                                this.Disable(source);
                            }
                        });
                    }
                    else
                    {
                        base.Dispatcher.BeginInvoke(delegate {
                            // The navigation is wrapped in the Helper.SaveFocus scope that is
                            // disposed right after it.
                            using (Helper.SaveFocus(this.HtmlDisplayControl))
                            {
                                this.HtmlDisplayControl.NavigateToString(html);
                            }
                        });
                    }
                }
                catch (Exception)
                {
                    // Also covers a null html, which throws at StartsWith.
                    this.Disable(source);
                }
            }
        }

        /// <summary>
        /// Ignores the available size and always reports Size, so the control keeps a fixed
        /// footprint in any layout.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            base.MeasureOverride(this.Size);
            return this.Size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            base.ArrangeOverride(this.Size);
            return this.Size;
        }

        /// <summary>
        /// Walks up the logical Parent chain from child. It returns true when parent is child
        /// itself or one of its ancestors, and false for a null child or when the chain ends first.
        /// </summary>
        private static bool IsChild(FrameworkElement parent, FrameworkElement child)
        {
            while (child != null)
            {
                if (parent == child)
                {
                    return true;
                }
                child = child.Parent as FrameworkElement;
            }
            return false;
        }

        /// <summary>
        /// Unlike RunScripts, it neither queues before initialization nor checks _Disabled; it only
        /// drops stale Workflows.
        /// </summary>
        private void InvokeLogic(Workflow source, string script, params string[] args)
        {
            if (source == this._CurrentWorkflow)
            {
                base.Dispatcher.BeginInvoke(delegate {
                    this.LogicControl.InvokeScript(script, args);
                });
            }
        }

        private void InvokeDisplay(Workflow source, string script, params string[] args)
        {
            if (source == this._CurrentWorkflow)
            {
                base.Dispatcher.BeginInvoke(delegate {
                    this.HtmlDisplayControl.InvokeScript(script, args);
                });
            }
        }

        /// <summary>
        /// _Disabled is set at once, on the calling thread, so later requests stop immediately even
        /// though the hide happens later on the UI thread. Only the next Loaded clears it.
        /// </summary>
        private void Disable(Workflow source)
        {
            if (source == this._CurrentWorkflow)
            {
                this._Disabled = true;
                base.Dispatcher.BeginInvoke(delegate {
                    this.HideControl(source);
                });
            }
        }

        /// <summary>
        /// Shows the XAML panel if it holds an element and otherwise the HTML browser, then sets
        /// AdAvailable and raises AdReceived.
        /// </summary>
        private void ShowControl(Workflow source)
        {
            if (source == this._CurrentWorkflow)
            {
                if (!this._Disabled)
                {
                    base.Dispatcher.BeginInvoke(delegate {
                        this.HtmlDisplayControl.Visibility = Visibility.Collapsed;
                        this.XamlDisplayControl.Visibility = Visibility.Collapsed;
                        if (this.XamlDisplayControl.Children.Count > 0)
                        {
                            this.XamlDisplayControl.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.HtmlDisplayControl.Visibility = Visibility.Visible;
                        }
                        this.AdAvailable = true;
                        this.InvokeAdReceived();
                    });
                }
            }
        }

        /// <summary>
        /// Passing null hides the ad only when no Workflow is current, which is how Destroy uses
        /// it.
        /// </summary>
        private void HideControl(Workflow source)
        {
            if (source == this._CurrentWorkflow)
            {
                base.Dispatcher.BeginInvoke(delegate {
                    this.AdAvailable = false;
                    this.HtmlDisplayControl.Visibility = Visibility.Collapsed;
                    this.XamlDisplayControl.Visibility = Visibility.Collapsed;
                });
            }
        }

        /// <summary>
        /// Synchronized locks on the instance, so concurrent calls from the timer, property changes
        /// and ScriptCommandHandler check and set _NewAdPending one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void TriggerNewAd(bool forced)
        {
            if (this._Disabled || !base.IsEnabled)
            {
                return;
            }
            // Non-forced calls are dropped while one is queued, or when a Workflow exists and the
            // last request started less than 30 seconds ago. Forced calls skip both checks.
            if (!forced && (this._NewAdPending || ((this._CurrentWorkflow != null) && (this._LastAdLoaded.Add(MINIMUM_TIME_BETWEEN_AD_REQUESTS) > DateTime.Now))))
            {
                return;
            }
            this.AdAvailable = false;
            this._NewAdPending = true;
            base.Dispatcher.BeginInvoke(delegate {
                this._NewAdPending = false;
                // Non-forced requests check the disabled, enabled and time conditions again,
                // because the state may have changed while the call waited in the Dispatcher
                // queue.
                if (!forced)
                {
                    if (this._Disabled || !base.IsEnabled)
                    {
                        return;
                    }
                    if (this._LastAdLoaded.Add(MINIMUM_TIME_BETWEEN_AD_REQUESTS) > DateTime.Now)
                    {
                        return;
                    }
                }
                this.InvokeAdLoading();
                if (this._CurrentWorkflow != null)
                {
                    // Marks the old Workflow dead, so its pending Start callback and later
                    // commands stop, before a new one replaces it.
                    this._CurrentWorkflow.Stop();
                }
                // Stamped before the Workflow starts, so the 30-second window runs from the
                // request, not from when the ad arrives.
                this._LastAdLoaded = DateTime.Now;
                // TestLocal shows the bundled banner with the device ID in place of its {0}
                // placeholder. It passes the existing _CurrentWorkflow, possibly null or just
                // stopped, so the source checks in LoadDisplay and ShowControl pass.
                if (this.GetTestMode() == TestMode.TestLocal)
                {
                    string html = ResourceManager.GetResource("engine.initial.test-banner").ToString();
                    this.LoadDisplay(this._CurrentWorkflow, html.Replace("{0}", Helper.GetDeviceUniqueID()));
                    this.ShowControl(this._CurrentWorkflow);
                    Diagnostics.Report(this._Instance, "Ad Control Loaded in Test Mode, Device ID: {0}", new object[] { Helper.GetDeviceUniqueID() });
                }
                else
                {
                    // Start returns the same instance, so the new Workflow is current before any
                    // of its resource callbacks can run.
                    this._CurrentWorkflow = new Workflow(this).Start();
                }
            });
        }

        /// <summary>
        /// Shared path for every property change: always remember the change, and request a
        /// non-forced ad unless frozen or disabled.
        /// </summary>
        private void PropertyChanged()
        {
            this._Changed = true;
            if (!this._Disabled && !this._Frozen)
            {
                this.TriggerNewAd(false);
            }
        }

        /// <summary>
        /// Errors from stale Workflows are dropped. Current ones are logged with message and code,
        /// then raised as AdFailed on the UI thread.
        /// </summary>
        private void ReportError(Workflow source, AdException exception)
        {
            if (source == this._CurrentWorkflow)
            {
                Diagnostics.Report(this._Instance, "Error - {0} ({1})", new object[] { exception.Message, exception.ErrorCode });
                this.InvokeAdFailed(exception);
            }
        }

        /// <summary>
        /// Runs a single engine command on a new thread, so parsing and dispatch happen away from
        /// the UI thread. Nothing here orders two commands that arrive close together.
        /// </summary>
        private class CommandHandler
        {
            private string _Command;
            private DisplayAdBase.Workflow _Workflow;

            private CommandHandler(DisplayAdBase.Workflow workflow, string command)
            {
                this._Workflow = workflow;
                this._Command = command;
            }

            private void Run()
            {
                this._Workflow.HandleCommand(this._Command);
            }

            public static void HandleCommand(DisplayAdBase.Workflow workflow, string command)
            {
                new Thread(new CommandHandler(workflow, command).Run).Start();
            }
        }

        /// <summary>
        /// Arguments of a deferred RunScripts call, kept until the logic browser is initialized.
        /// </summary>
        private struct PendingLogicCommands
        {
            public DisplayAdBase.Workflow Workflow;
            public bool Eval;
            public string Command;
            public string[] Arguments;
        }

        private enum TestMode
        {
            Live,
            TestRoundTrip,
            TestLocal
        }

        /// <summary>
        /// One ad request. The constructor copies the targeting values, so later property changes
        /// do not affect a request in progress. Start loads the engine scripts, and HandleCommand
        /// reacts to the engine's messages until Stop marks it dead.
        /// </summary>
        private class Workflow
        {
            /// <summary>
            /// Set by /loadAdURL; the externalbrowser action uses its scheme, host and port to turn
            /// a relative "/..." link into an absolute one.
            /// </summary>
            private string _BaseUrl;
            private DisplayAdBase _AdBase;
            private bool _Dead;
            private Dictionary<string, object> _AdditionalParameters;
            /// <summary>
            /// Request start time, copied into StatisticsCache.BannerAdRequest when the ad loads.
            /// </summary>
            private readonly DateTime _WorkStarted = DateTime.Now;
            /// <summary>
            /// AES block size in bytes, and the length of the random IV.
            /// </summary>
            private const int AES_128_BLOCK_SIZE = 0x10;
            private static byte[] AES_ENCRYPTION_KEY = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            public string[] Keywords { get; private set; }

            public string AdUnitID { get; private set; }

            public GpsLocation? GpsLocation { get; private set; }

            public string LocationDescription { get; private set; }

            public Gender Gender { get; private set; }

            public DateTime? Birthday { get; private set; }

            /// <summary>
            /// When null, as it stays unless something sets it,
            /// EncryptPotentiallyIdentifiableInformation makes a fresh random IV on every call.
            /// </summary>
            public byte[] EncryptionInitialVector { get; private set; }

            public TestMode TestMode { get; private set; }

            public PageOrientation? Orientation { get; private set; }

            public double Width { get; private set; }

            public double Height { get; private set; }

            /// <summary>
            /// Width and Height come from the application's root visual, not from this control.
            /// Keywords and AdditionalParameters are copied into a new array and dictionary so the
            /// snapshot is independent of later edits.
            /// </summary>
            public Workflow(DisplayAdBase ad)
            {
                this._AdBase = ad;
                this.Height = Application.Current.RootVisual.RenderSize.Height;
                this.Width = Application.Current.RootVisual.RenderSize.Width;
                this.Orientation = Helper.GetOrientation();
                this.TestMode = ad.GetTestMode();
                this.AdUnitID = ad.AdUnitID;
                this.GpsLocation = ad.GpsLocation;
                this.LocationDescription = ad.LocationDescription;
                this.Gender = ad.Gender;
                this.Birthday = ad.Birthday;
                this.Keywords = (ad.Keywords != null) ? ad.Keywords.ToArray<string>() : new string[0];
                this._AdditionalParameters = new Dictionary<string, object>(ad.AdditionalParameters);
            }

            /// <summary>
            /// Only sets a flag. Pending callbacks and HandleCommand check it and return instead of
            /// being cancelled.
            /// </summary>
            public void Stop()
            {
                this._Dead = true;
            }

            /// <summary>
            /// Registers both script resources with a one-day lifetime. Only the initial script has
            /// a completion callback: on failure (null resource) it disables the control; on
            /// success it evaluates the script and calls buildAdURL with the environment JSON. Both
            /// calls go through RunScripts, so they wait if the logic browser is not ready yet.
            /// </summary>
            public Workflow Start()
            {
                ResourceManager.SetResource("engine.logic.script", new Uri(SOLSARO_JAVASCRIPT_LIB_URL), TimeSpan.FromDays(1.0), false, null);
                ResourceManager.SetResource("engine.initial.script", new Uri(SOLSARO_JAVASCRIPT_URL), TimeSpan.FromDays(1.0), false, delegate (ResourceManager.Resource resource) {
                    if (resource != null)
                    {
                        this._AdBase.Dispatcher.BeginInvoke(delegate {
                            // Re-checked on the UI thread, because the Workflow may have been
                            // stopped while the resource was loading.
                            if (!this._Dead)
                            {
                                this._AdBase.RunScripts(this, true, ResourceManager.GetResource("engine.initial.script").ToString(), new string[0]);
                                this._AdBase.RunScripts(this, false, "buildAdURL", new string[] { this.GetEnvironmentData() });
                            }
                        });
                    }
                    else
                    {
                        this._AdBase.Disable(this);
                    }
                });
                return this;
            }

            /// <summary>
            /// Collects device, app, targeting and timing data into one JSON object for the
            /// engine's buildAdURL. Fields whose value is null, such as test, isu, orientation or
            /// u_gps when not applicable, are left out of the output.
            /// </summary>
            private string GetEnvironmentData()
            {
                try
                {
                    // Any exception from this reflective read is swallowed, and the value read is
                    // not kept.
                    Application.Current.Host.GetType().GetProperty("Source").GetValue(Application.Current.Host, new object[0]).ToString();
                }
                catch
                {
                }
                string format = this._AdBase.Format;
                string[] keywords = this.Keywords.ToArray<string>();
                string mediationType = "broad";
                string adUnitID = this.AdUnitID;
                // Nullable, so the field appears as 1 only outside Live mode and is otherwise left
                // out of the JSON.
                int? testMode = (this.TestMode != TestMode.Live) ? new int?(1) : null;
                int? isEmulator = (Microsoft.Devices.Environment.DeviceType == DeviceType.Emulator) ? new int?(1) : null;
                // The ad rectangle is sent as a fixed 480 by 75 whatever the control's Size.
                var adrect = new { x = 0, y = 0, width = 480, height = 75 };
                // Takes the assembly's full name, picks the text after "Version=" in its second
                // comma-separated part and keeps only the first two dotted numbers (major and
                // minor), appended to the prefix.
                string ad_sdk_version = "afma-sdk-w-v" + string.Join(".", Assembly.GetExecutingAssembly().FullName.Split(new char[] { ',' })[1].Split(new char[] { '=' })[1].Split(new char[] { '.' }).Take<string>(2).ToArray<string>());
                string app_name = Application.Current.ToString();
                string deviceUniqueID = Helper.GetDeviceUniqueID();
                // Wi-Fi becomes "wi"; every other interface type, both mobile broadband kinds
                // included, becomes "ed".
                string net_type = (NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) ? "wi" : ((NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.MobileBroadbandGsm) ? "ed" : ((NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.MobileBroadbandCdma) ? "ed" : "ed"));
                string device = Helper.GetDeviceName();
                // Only the exact Portrait and Landscape values map to "p" and "l"; any other
                // orientation gives null and the field is omitted.
                string orientation = (this.Orientation == PageOrientation.Portrait) ? "p" : ((this.Orientation == PageOrientation.Landscape) ? "l" : null);
                string json = ConvertObjectToJson(new { 
                    format = format, kw = keywords, session_mediation_type = mediationType, slotname = adUnitID, test = testMode, isu = isEmulator, ad_rect = adrect, js = ad_sdk_version, app_name = app_name, isu_sha1 = deviceUniqueID, net_type = net_type, device = device, orientation = orientation, extensions = 1, w = this.Width, h = this.Height, utc_offset = TimeZoneInfo.Local.BaseUtcOffset.TotalHours,
                    hl = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, u_gps = this.GpsLocation.HasValue ? new { u_lat = this.GpsLocation.Value.Latitude, u_lon = this.GpsLocation.Value.Longitude, u_gttff = this.GpsLocation.Value.Accuracy } : null, u_loc = this.LocationDescription, 
                    uule = this.EncryptPotentiallyIdentifiableInformation(), u_gender = (int) this.Gender, u_birthday = this.Birthday.HasValue ? string.Format("{0:yyyyMMdd}", this.Birthday) : null, 
                    timing_request_latency = StatisticsCache.PriorRequestLatency, timing_click_latency = StatisticsCache.PriorClickLatency, timing_click_string = StatisticsCache.PriorClickString, timing_preclick_latency = StatisticsCache.PriorPreClickLatency, timing_click_redirect_latency = StatisticsCache.PriorClickRedirectLatency, 
                    timing_landing_page_load = StatisticsCache.PriorLandingPageLoad, timing_landing_page_duration = StatisticsCache.PriorLandingPageDuration, timing_click_breakout = StatisticsCache.PriorClickBreakOut.HasValue ? 1 : 0
                 }, this._AdditionalParameters);
                return json;
            }

            /// <summary>
            /// Builds a text record from the GPS position, or, when there is no position or either
            /// coordinate is within 1E-06 of zero, from LocationDescription. It encrypts the record
            /// with AES under the static key and returns the IV followed by the ciphertext as
            /// Base64 with '+' and '/' swapped for '-' and '_'.
            /// </summary>
            private string EncryptPotentiallyIdentifiableInformation()
            {
                string plainText;
                if (this.GpsLocation.HasValue && ((Math.Abs(this.GpsLocation.Value.Latitude) > 1E-06) && (Math.Abs(this.GpsLocation.Value.Longitude) > 1E-06)))
                {
                    // Degrees times ten million, so 47.5 becomes 475000000. The int cast fits
                    // because plus or minus 180 degrees scales to at most 1.8 billion.
                    long latitudeE7 = (int) (this.GpsLocation.Value.Latitude * 10000000.0);
                    long longitudeE7 = (int) (this.GpsLocation.Value.Longitude * 10000000.0);
                    // Accuracy is multiplied by 1000 to give the radius; a missing accuracy gives
                    // 0.
                    long radius = (int) (this.GpsLocation.Value.Accuracy.GetValueOrDefault() * 1000.0);
                    plainText = string.Format("role: 6 producer: 24 historical_role: 1 historical_producer: 12 timestamp: {0} latlng <latitude_e7: {1} longitude_e7: {2}> radius: {3}", new object[] { DateTime.Now.Ticks, latitudeE7, longitudeE7, radius });
                }
                else
                {
                    plainText = string.Format("role: 4 producer: 24 historical_role: 1 historical_producer: 12 timestamp: {0} loc: '{1}'", DateTime.Now.Ticks, this.LocationDescription);
                }
                byte[] buffer = Encoding.UTF8.GetBytes(plainText);
                byte[] iv = this.EncryptionInitialVector;
                if (iv == null)
                {
                    iv = new byte[AES_128_BLOCK_SIZE];
                    // Fresh random bytes from the cryptographic generator for each call, so the
                    // same location text encrypts differently each time.
                    new RNGCryptoServiceProvider().GetBytes(iv);
                }
                using (AesManaged aes = new AesManaged())
                {
                    aes.Key = AES_ENCRYPTION_KEY;
                    aes.IV = iv;
                    using (MemoryStream stream = new MemoryStream())
                    {
                        // The IV is written in clear ahead of the ciphertext so a reader can
                        // recover it from the first 16 bytes.
                        stream.Write(iv, 0, iv.Length);
                        // Disposing the CryptoStream writes the final padded block; the array is
                        // read only after this using ends, so that block is included.
                        using (CryptoStream cryptoStream = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(buffer, 0, buffer.Length);
                            cryptoStream.Flush();
                        }
                        // MemoryStream.ToArray still works after the CryptoStream has closed it.
                        // The '=' padding of the Base64 text is kept.
                        return Convert.ToBase64String(stream.ToArray()).Replace('+', '-').Replace('/', '_');
                    }
                }
            }

            /// <summary>
            /// Serialises the public properties of obj, then the extra parameters, as a
            /// brace-wrapped list of name:value pairs with unquoted names, skipping null values.
            /// For example new { a = "x", b = 2.5 } gives {a:"x",b:2.5}.
            /// </summary>
            private static string ConvertObjectToJson(object obj, Dictionary<string, object> additionalParameters = null)
            {
                Func<string, string> quote = v => "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                // Union compares whole name and value pairs, so it removes only exact duplicates;
                // an extra parameter with the same name as a property but a different value is
                // written as well.
                return ("{" + string.Join(",", obj.GetType().GetProperties().Select(f => new { Name = f.Name, Value = f.GetValue(obj, new object[0]) }).Union((additionalParameters ?? new Dictionary<string, object>()).Select(f => new { Name = f.Key, Value = f.Value })).Where(f => f.Value != null).Select(f => {
                    // A string array becomes a bracketed list of quoted strings, with backslashes
                    // and double quotes escaped.
                    if (f.Value is string[])
                    {
                        string[] values = (string[])f.Value;
                        return string.Format("{0}:[{1}]", f.Name, string.Join(",", values.Select<string, string>(quote).ToArray<string>()));
                    }
                    if (f.Value is string)
                    {
                        return string.Format("{0}:{1}", f.Name, quote((string) f.Value));
                    }
                    if (!(f.Value is TimeSpan || f.Value is TimeSpan?))
                    {
                        // Compiler-generated types (anonymous objects such as ad_rect or u_gps)
                        // are serialised recursively. Other values use invariant-culture
                        // formatting, so a double always uses a dot.
                        return ((f.Value.GetType().GetCustomAttributes(typeof(CompilerGeneratedAttribute), true).Length > 0) ? string.Format("{0}:{1}", f.Name, ConvertObjectToJson(f.Value, null)) : string.Format(CultureInfo.InvariantCulture, "{0}:{1}", f.Name, f.Value));
                    }
                    // TimeSpan values are written as whole milliseconds; a boxed TimeSpan? arrives
                    // as a TimeSpan, so both checks match the same values.
                    return string.Format("{0}:{1}", f.Name, (int) ((TimeSpan) f.Value).TotalMilliseconds);
                }).ToArray<string>()) + "}");
            }

            public void HandleCommand(string uri)
            {
                Dictionary<string, string> parameters;
                // A stopped Workflow ignores every command, even ones queued before Stop.
                if (this._Dead)
                {
                    return;
                }
                try
                {
                    Uri commandUri = new Uri(uri);
                    if (commandUri.Query.Length > 1)
                    {
                        // Splits the query on '&' and skips empty pieces. The key is the text
                        // before the first '=', and a piece without '=' maps to null. Both parts
                        // are unescaped and '+' becomes a space, so "?u=a%20b&x" gives u = "a b"
                        // and x = null. A repeated key makes ToDictionary throw.
                        parameters = (from f in commandUri.Query.Substring(1).Split(new char[] { '&' })
                            where f.Length > 0
                            select f).ToDictionary(delegate (string a) {
                            return Uri.UnescapeDataString(a.Contains<char>('=') ? a.Substring(0, a.IndexOf('=')) : a).Replace('+', ' ');
                        }, delegate (string a) {
                            return a.Contains<char>('=') ? Uri.UnescapeDataString(a.Substring(a.IndexOf('=') + 1)).Replace('+', ' ') : null;
                        });
                    }
                    else
                    {
                        parameters = new Dictionary<string, string>();
                    }
                    // Commands with any other scheme or host are parsed but ignored.
                    if ((commandUri.Scheme == "gmsg") && (commandUri.Host == "mobileads.google.com"))
                    {
                        switch (commandUri.AbsolutePath)
                        {
                            case "/invalidRequest":
                            case "/unableToServe":
                                // The message is taken from "errors", then "message", then
                                // "description", and "Unexpected Error" if none is present; the
                                // control is then disabled.
                                this._AdBase.ReportError(this, new AdException(ErrorCode.InvalidRequest, parameters.ContainsKey("errors") ? parameters["errors"] : (parameters.ContainsKey("message") ? parameters["message"] : (parameters.ContainsKey("description") ? parameters["description"] : "Unexpected Error"))));
                                this._AdBase.Disable(this);
                                break;

                            case "/script":
                                // The m parameter is called as a function name, not passed to
                                // eval.
                                this._AdBase.RunScripts(this, false, parameters["m"], new string[0]);
                                break;

                            case "/click":
                            case "/httpTrack":
                                // Requests the URL in u through DownloadHelper, passing no
                                // callback.
                                DownloadHelper.DownloadUrl(parameters["u"], false);
                                break;

                            case "/cache":
                                // t is parsed as a TimeSpan, for example "00:10:00", and used as
                                // the cache lifetime of resource n.
                                ResourceManager.SetResource(parameters["n"], new Uri(parameters["u"]), TimeSpan.Parse(parameters["t"]), false, null);
                                break;

                            case "/adLoaded":
                                // Makes the HTML ad visible, clears the old statistics and records
                                // request and load times for the next request's timing fields.
                                this._AdBase.ShowControl(this);
                                StatisticsCache.ClearStatistics();
                                StatisticsCache.BannerAdRequest = this._WorkStarted;
                                StatisticsCache.BannerAdLoaded = DateTime.Now;
                                break;

                            case "/loadAdURL":
                                this._BaseUrl = parameters["url"];
                                if (parameters.ContainsKey("ai"))
                                {
                                    StatisticsCache.PriorClickString = parameters["ai"];
                                }
                                // Downloads the ad body. A 200 response is loaded into the
                                // display; any other response, or none, is reported as a network
                                // error and disables the control.
                                DownloadHelper.DownloadUrl(this._BaseUrl, false, delegate (System.Net.HttpWebResponse Response, Dictionary<string, string> Headers) {
                                    if (Response != null && Response.StatusCode == HttpStatusCode.OK)
                                    {
                                        // The response is copied into memory in 4096-byte chunks
                                        // before it is decoded as text.
                                        byte[] buffer = new byte[0x1000];
                                        Stream content = new MemoryStream();
                                        using (Stream responseStream = Response.GetResponseStream())
                                        {
                                            int count;
                                            while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                                            {
                                                content.Write(buffer, 0, count);
                                            }
                                        }
                                        content.Seek(0L, SeekOrigin.Begin);
                                        using (StreamReader reader = new StreamReader(content))
                                        {
                                            string html = reader.ReadToEnd();
                                            // A body of only whitespace counts as no fill: the
                                            // error is reported but the control stays enabled, so
                                            // the next refresh can try again.
                                            if (html.Trim().Length == 0)
                                            {
                                                this._AdBase.ReportError(this, new AdException(ErrorCode.NoFill, "Ad Not Available"));
                                            }
                                            else
                                            {
                                                this._AdBase.LoadDisplay(this, html);
                                            }
                                        }
                                        // The header value is read as seconds; for example "60"
                                        // restarts the refresh timer with a one-minute interval.
                                        if (Headers.ContainsKey("X-Afma-Refresh-Rate"))
                                        {
                                            this._AdBase.ResetTimer(TimeSpan.FromSeconds(double.Parse(Headers["X-Afma-Refresh-Rate"])));
                                        }
                                    }
                                    else
                                    {
                                        this._AdBase.ReportError(this, new AdException(ErrorCode.NetworkError, "Ad Network Not Available"));
                                        this._AdBase.Disable(this);
                                    }
                                });
                                break;

                            case "/open":
                                StatisticsCache.BannerAdClick = DateTime.Now;
                                // Launcher tasks and navigation need the UI thread, so the action
                                // in a runs there; an unknown action does nothing.
                                this._AdBase.Dispatcher.BeginInvoke(delegate {
                                    switch (parameters["a"])
                                    {
                                        // With q the Marketplace is searched; without it u is
                                        // taken as the content identifier of the detail page. The
                                        // "music" branch does the same with music content.
                                        case "app":
                                            this._AdBase.InvokeAdLeavingApplication();
                                            if (parameters.ContainsKey("q"))
                                            {
                                                new MarketplaceSearchTask { SearchTerms = parameters["q"], ContentType = MarketplaceContentType.Applications }.Show();
                                                return;
                                            }
                                            new MarketplaceDetailTask { ContentIdentifier = parameters["u"], ContentType = MarketplaceContentType.Applications }.Show();
                                            return;

                                        case "music":
                                            this._AdBase.InvokeAdLeavingApplication();
                                            if (parameters.ContainsKey("q"))
                                            {
                                                new MarketplaceSearchTask { SearchTerms = parameters["q"], ContentType = MarketplaceContentType.Music }.Show();
                                                return;
                                            }
                                            new MarketplaceDetailTask { ContentIdentifier = parameters["u"], ContentType = MarketplaceContentType.Music }.Show();
                                            return;

                                        case "review":
                                            this._AdBase.InvokeAdLeavingApplication();
                                            new MarketplaceReviewTask().Show();
                                            return;

                                        case "call":
                                            this._AdBase.InvokeAdLeavingApplication();
                                            // Needs both num and name parameters.
                                            new PhoneCallTask { PhoneNumber = parameters["num"], DisplayName = parameters["name"] }.Show();
                                            return;

                                        case "browser":
                                            this._AdBase.InvokeAdPresentingScreen();
                                            if (parameters["u"].StartsWith("gmsg://"))
                                            {
                                                this.HandleCommand(parameters["u"]);
                                                return;
                                            }
                                            if (parameters["u"].StartsWith("http") || parameters["u"].StartsWith("local://"))
                                            {
                                                // The toolbar is native unless m is "none" or
                                                // "html".
                                                InAppBrowser.ToolbarType type = InAppBrowser.ToolbarType.Native;
                                                if (parameters.ContainsKey("m"))
                                                {
                                                    if (parameters["m"] == "none")
                                                    {
                                                        type = InAppBrowser.ToolbarType.None;
                                                    }
                                                    if (parameters["m"] == "html")
                                                    {
                                                        type = InAppBrowser.ToolbarType.HTML;
                                                    }
                                                }
                                                InAppBrowser.ShowInAppBrowser(Helper.GetNavigationService(this._AdBase), parameters["u"], type);
                                                return;
                                            }
                                            goto case "externalbrowser";

                                        case "externalbrowser":
                                            {
                                                this._AdBase.InvokeAdLeavingApplication();
                                                string url = parameters["u"];
                                                // A link starting with "/" gets the scheme, host and
                                                // port of the last ad URL put in front of it; a
                                                // default port is left out by GetComponents.
                                                if (url.StartsWith("/"))
                                                {
                                                    url = new Uri(this._BaseUrl).GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port, UriFormat.Unescaped) + url;
                                                }
                                                // The whole URL is passed through
                                                // HttpUtility.UrlEncode before the browser task gets
                                                // it.
                                                new WebBrowserTask { URL = HttpUtility.UrlEncode(url) }.Show();
                                                return;
                                            }
                                    }
                                });
                                break;

                            // Hides the ad without disabling the control, so refreshes continue.
                            case "/close":
                                this._AdBase.HideControl(this);
                                break;

                            case "/report":
                                Diagnostics.Report(this._AdBase._Instance, parameters["message"]);
                                break;
                        }
                    }
                }
                catch (SystemException)
                {
                    // Only SystemException is caught; work posted to the Dispatcher or run in
                    // download callbacks is outside this try.
                    this._AdBase.Disable(this);
                }
            }
        }
    }
}
