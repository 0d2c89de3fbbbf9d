/*
 * Application object: it builds the transition root frame, and on every launch and every
 * reactivation it reads the trial license, may show a review prompt, a one-time update notice and,
 * in the free build, an ad-removal prompt, then records one more open in the stored counters. Each
 * prompt is keyed to AppInfoManagement's open count as it stood before the current open is added.
 * On deactivation it updates the XNA framework dispatcher and calls MainPage.StopThreads. Other
 * code reaches the root frame and the shared CurrentImage and Camera slots through this object.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.IO;

using Microsoft.Devices;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Marketplace;
using Microsoft.Xna.Framework;

namespace Headshot
{
	public partial class App : Application
	{
		private static readonly LicenseInformation m_licenseInfo = new LicenseInformation();
		/// <summary>
		/// Static, so every App reference sees one trial flag; it reads true until CheckLicense
		/// runs in DoAppInitialization.
		/// </summary>
		private static bool m_isTrial = true;

		private const string m_welcome_full    = "感谢您使用headshot，并认为它很有用。                                                         \n\n若您喜欢 Headshot,请去商城评价。点击\"确认\"评价，\"取消\"继续。                                                                             ";
		private const string m_welcome_trial   = "感谢试用 headshot，试用版只能拍照无法保存。                                                              \n\n请购买 (仅 $1)完整版。点击\"确认\"购买，\"取消\"继续                                                                      ";
		private const string m_ridOfAds        = "免费版的 headshot 有广告。 如不想看到广告请购买完整版以支持作者。                                                                                         \n\n点击\"确认\"购买完整版，\"取消\"继续。                                     ";

		/// <summary>
		/// Compile-time switch: while it is false, DoAppInitialization never calls
		/// GetRidOfAdsPopup.
		/// </summary>
		public const bool IS_FREE = false;

		public PhoneApplicationFrame RootFrame { get; private set; }
		public Stream CurrentImage { get; set; }
		public PhotoCamera Camera { get; set; }

		public bool IsTrial
		{
			get { return m_isTrial; }
			set { m_isTrial = value; }
		}

		public App()
		{
			UnhandledException += Application_UnhandledException;

			InitializeComponent();
			InitializePhoneApplication();

			// With a debugger attached, idle detection is turned off so the phone does not lock
			// during a debug session.
			if (Debugger.IsAttached)
			{
				PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
			}
		}

		private void ReviewPopup() // every 10th app open instance ask user for a review
		{
			int i = AppInfoManagement.GetInstance().NumTimesOpened();
			// The count is read before AppOpened increments it, so a stored count of 10, 20 and so
			// on means the 11th, 21st open. Because && short-circuits, the message box is shown
			// only when the count test passes.
			if (i % 10 == 0 && i != 0 && MessageBox.Show(m_welcome_full, "请评价                   ", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
			{
				MarketplaceReviewTask mrt = new MarketplaceReviewTask();
				mrt.Show();
			}
		}

		private void GetRidOfAdsPopup()
		{
			int i = AppInfoManagement.GetInstance().NumTimesOpened();
			// Fires at counts 2, 4, 8, 12, 16, 24, 28 and so on; multiples of 10 such as 20 and 40
			// are skipped, so it never lands on a count where ReviewPopup asks.
			if (i == 2 || (i % 4 == 0 && i % 10 != 0))
			{
				if (MessageBox.Show(m_ridOfAds, "想要屏蔽广告吗?               ", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
				{
					MarketplaceDetailTask mdt = new MarketplaceDetailTask();
					mdt.Show();
				}
			}
		}


		private void Application_Launching(object sender, LaunchingEventArgs e)
		{
			DoAppInitialization();
		}

		/// <summary>
		/// Reactivation runs the same initialization as launch, so returning to the app also counts
		/// as an open and can show prompts.
		/// </summary>
		private void Application_Activated(object sender, ActivatedEventArgs e)
		{
			DoAppInitialization();
		}


		private void DoAppInitialization()
		{
			// Order matters: the license comes first, then the review check (and, in the free build,
			// the get-rid-of-ads prompt) on the old count, then the one-time notice, and the
			// increment comes last.
			CheckLicense();
			ReviewPopup();
			if (IS_FREE) GetRidOfAdsPopup();
			if (!AppInfoManagement.GetInstance().AppInfo.V3UpdateShown)
			{
				MessageBox.Show("感谢下载最新的 headshot! 这是个重大更新:                                         \n\n1.增加多脸孔模式以便拍摄多人照片。                                                       \n\n2.更多反馈能使我们的程序更好用，目前 headshot 支持自动拍照，不再需要您手动点击拍照按钮。                                                                                     \n\n3.修复了一些可能造成崩溃的BUG。                                                       \n\n若您喜欢此版更新请去商城给我们评价以示支持!                                        ", 
				  "V3 更新: 增加多脸孔识别、     更有效的反馈模式及其他!                    ", MessageBoxButton.OK);
				// The flag is stored as soon as the box closes, which keeps the notice to a single
				// showing.
				AppInfoManagement.GetInstance().V3Shown();
			}
			AppInfoManagement.GetInstance().AppOpened();
		}

		private void Application_Deactivated(object sender, DeactivatedEventArgs e)
		{
			// Pumps the XNA framework dispatcher once, which XNA sound playback in a Silverlight
			// app depends on, before MainPage.StopThreads runs.
			FrameworkDispatcher.Update();
			MainPage.StopThreads();
		}		

		private void Application_Closing(object sender, ClosingEventArgs e)
		{}

		private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
		{
			if (Debugger.IsAttached)
			{
				Debugger.Break();
			}
		}

		private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
		{
			if (Debugger.IsAttached)
			{
				Debugger.Break();
			}
		}

		private void CheckLicense()
		{
			m_isTrial = m_licenseInfo.IsTrial();
		}


		#region Phone application initialization

		private bool phoneApplicationInitialized = false;

		// Avoid double-initialization
		private void InitializePhoneApplication()
		{
			if (phoneApplicationInitialized)
				return;

			RootFrame = new TransitionFrame();
			RootFrame.Navigated += CompleteInitializePhoneApplication;
			RootFrame.NavigationFailed += RootFrame_NavigationFailed;
			phoneApplicationInitialized = true;
		}

		// Do not add any additional code to this method
		private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
		{
			// Set the root visual to allow the application to render
			if (RootVisual != RootFrame)
				RootVisual = RootFrame;

			// Unhooking the handler makes this run on the first navigation only, so RootVisual is
			// set once, after the first page has loaded.
			RootFrame.Navigated -= CompleteInitializePhoneApplication;
		}
		#endregion
	}
}
