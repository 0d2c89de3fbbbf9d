using System;
using System.ComponentModel;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;

namespace Google.SolsaRo.Ads.WindowsPhone7.Support
{
  /// <summary>
  /// A class containing global helper methods.
  /// </summary>
  internal static class Helper
  {
    /// <summary>
    /// A flag holding a value indicating whether we are in 
    /// design mode or not. The null value indicates that we
    /// haven't determined it, yet.
    /// </summary>
    private static bool? _IsInDesignMode;

    /// <summary>
    /// Saves the focus of the phone application, so that we can restore it after
    /// we have finished using the WebBrowser control.
    /// </summary>
    /// <param name="browser">The web browser.</param>
    /// <returns></returns>
    internal static IDisposable SaveFocus(WebBrowser browser)
    {
      // The caller must dispose the result, typically in a using block, so focus goes back to the
      // element that held it before the browser took it.
      return new FocusRestorer(browser);
    }

    /// <summary>
    /// Walks up the tree until a navigation service has been found, or the
    /// root has been reached.
    /// </summary>
    /// <param name="control">The control from where to start the search.</param>
    /// <returns>A navigation service object or null.</returns>
    internal static NavigationService GetNavigationService(FrameworkElement control)
    {
      // Stops at the first PhoneApplicationPage ancestor; a control outside any page, or a null
      // control, yields null.
      while (control != null)
      {
        if (control is PhoneApplicationPage)
        {
          return ((PhoneApplicationPage)control).NavigationService;
        }
        control = control.Parent as FrameworkElement;
      }
      return null;
    }

    /// <summary>
    /// Gets a value indicating whether we are in design mode.
    /// </summary>
    internal static bool IsInDesignMode
    {
      get
      {
        // Check if we already know about being in design mode
        if (!_IsInDesignMode.HasValue)
          // If we don't, try to find out
          _IsInDesignMode = DesignerProperties.IsInDesignTool;
        // Read once and cached, so later calls never query the designer again.
        return _IsInDesignMode.Value;
      }
    }

    /// <summary>
    /// Gets the device manufacturer.
    /// </summary>
    /// <returns>The device manufacturer.</returns>
    internal static string GetDeviceManufacturer()
    {
      try
      {
        // GetValue can throw when the property is unavailable; every lookup here turns any failure
        // into null, so callers must handle null.
        return DeviceExtendedProperties.GetValue("DeviceManufacturer").ToString();
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Gets the device name.
    /// </summary>
    /// <returns>The device name.</returns>
    internal static string GetDeviceName()
    {
      try
      {
        return DeviceExtendedProperties.GetValue("DeviceName").ToString();
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Gets the device unique ID.
    /// </summary>
    /// <returns>The device unique ID.</returns>
    internal static string GetDeviceUniqueID()
    {
      try
      {
        // The ID comes back as raw bytes and is Base64-encoded so it can travel as a string.
        return Convert.ToBase64String((byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId"));
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Gets the anonymous windows live ID for the user.
    /// </summary>
    /// <returns>The anonymous windows live ID for the user.</returns>
    internal static string GetUserWindowsLiveAnonymousID()
    {
      try
      {
        // Any failure, including a missing ANID value, yields null.
        return UserExtendedProperties.GetValue("ANID").ToString();
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Gets the orientation of the phone. Returns either PageOrientation.Landscape or
    /// PageOrientation.Portrait. Null if the information is not available.
    /// </summary>
    /// <returns></returns>
    internal static PageOrientation? GetOrientation()
    {
      // The root visual is not a frame at design time or before the app sets it, so null is
      // returned then.
      if (Application.Current.RootVisual is PhoneApplicationFrame)
      {
        switch ((Application.Current.RootVisual as PhoneApplicationFrame).Orientation)
        {
          // The specific left and right variants collapse to plain Landscape, so callers only ever
          // compare against two values.
          case PageOrientation.Landscape:
          case PageOrientation.LandscapeLeft:
          case PageOrientation.LandscapeRight:
            return PageOrientation.Landscape;
          case PageOrientation.Portrait:
          case PageOrientation.PortraitUp:
          case PageOrientation.PortraitDown:
            return PageOrientation.Portrait;
        }
      }
      // Reached for a non-frame root or any orientation value not listed above, such as None.
      return null;
    }

    /// <summary>
    /// A helper class used to guarantee restoration of the focus when the
    /// using( .. ) block is left.
    /// </summary>
    private class FocusRestorer : IDisposable
    {
      /// <summary>
      /// The focus owner
      /// </summary>
      Control _FocusOwner;
      
      /// <summary>
      /// The browser control
      /// </summary>
      WebBrowser _Browser;

      /// <summary>
      /// Initializes a new <see cref="FocusRestorer"/> instance.
      /// </summary>
      /// <param name="browser">The browser.</param>
      public FocusRestorer(WebBrowser browser)
      {
        // Focus is captured at construction; if the focused element is not a Control, nothing is
        // restored later.
        _Browser = browser;
        // Get the focused control
        _FocusOwner = FocusManager.GetFocusedElement() as Control;
        // Arm the got focus handler so that we don't need to reset
        // the focus when the control will get it next time
        _Browser.GotFocus += RestoreFocus;
      }

      /// <summary>
      /// Restores the focus to the control that had it before.
      /// </summary>
      /// <param name="sender">The sender.</param>
      /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
      private void RestoreFocus(object sender, RoutedEventArgs e)
      {
        // Unhook the got focus handler
        _Browser.GotFocus -= RestoreFocus;
        // and restore the focus to the correct control
        if (_FocusOwner != null)
          _FocusOwner.Focus();
      }

      /// <summary>
      /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
      /// </summary>
      public void Dispose()
      {
        // Restore the focus immediately, because the control probably had no chance to get it
        if (_FocusOwner != null)
          _FocusOwner.Focus();
      }
    }
  }
}
