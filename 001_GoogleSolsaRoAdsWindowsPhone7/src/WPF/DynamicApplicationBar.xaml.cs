using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Google.SolsaRo.Ads.WindowsPhone7.WPF
{
  /// <summary>
  /// A class resembling the application bar of WindowsPhone 7.
  /// </summary>
  public partial class DynamicApplicationBar : UserControl
  {
    /// <summary>
    /// Represents the common contents of an application bar entry.
    /// </summary>
    internal class ApplicationBarContents : Support.ObservableBase
    {
      /// <summary>
      /// Gets or sets a value indicating whether this <see cref="ApplicationBarContents"/> is enabled.
      /// </summary>
      /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
      public bool IsEnabled
      {
        get { return _IsEnabled; }
        set
        {
          _IsEnabled = value;
          AfterUpdate("IsEnabled");
        }
      }
      /// <summary>
      /// The enabled state backing field.
      /// </summary>
      private bool _IsEnabled;
    }

    /// <summary>
    /// An icon in the bar; changes raise PropertyChanged, which the bar uses to refresh its
    /// visuals.
    /// </summary>
    internal class Icon : ApplicationBarContents
    {
      /// <summary>
      /// Gets or sets the icon image.
      /// </summary>
      /// <value>The icon image.</value>
      public byte[] IconImage
      {
        // Both accessors copy, so editing an array in place never changes the stored image without
        // a notification.
        get { return (byte[])_IconImage.Clone(); }
        set
        {
          _IconImage = (byte[])value.Clone();
          AfterUpdate("IconImage");
        }
      }

      /// <summary>
      /// Gets or sets the icon tool tip.
      /// </summary>
      /// <value>The icon tool tip.</value>
      public string IconToolTip
      {
        get { return _IconToolTip; }
        set
        {
          _IconToolTip = value;
          AfterUpdate("IconToolTip");
        }
      }
      /// <summary>
      /// The local icon image backing field.
      /// </summary>
      private byte[] _IconImage;
      /// <summary>
      /// The tool tip of the icon.
      /// </summary>
      private string _IconToolTip;

      /// <summary>
      /// Gets or sets the clicked handler.
      /// </summary>
      /// <value>The clicked.</value>
      public RoutedEventHandler Clicked;
    }

    /// <summary>
    /// Represents a dynamic application bar icon.
    /// </summary>
    private class IconRepresentation
    {
      /// <summary>
      /// Gets or sets the image.
      /// </summary>
      /// <value>The image.</value>
      public Image Image { get; set; }
      /// <summary>
      /// Gets or sets the tooltip.
      /// </summary>
      /// <value>The tooltip.</value>
      public TextBlock Tooltip { get; set; }
    }

    /// <summary>
    /// A text entry in the expandable action list, shown greyed when disabled.
    /// </summary>
    internal class Action : ApplicationBarContents
    {
      /// <summary>
      /// Gets or sets the text of the action.
      /// </summary>
      /// <value>The text of the action.</value>
      public string ActionText
      {
        get { return _ActionText; }
        set
        {
          _ActionText = value;
          AfterUpdate("ActionText");
        }
      }
      private string _ActionText;
      /// <summary>
      /// Gets or sets the clicked handler.
      /// </summary>
      /// <value>The clicked.</value>
      public RoutedEventHandler Clicked;
    }

    /// <summary>
    /// Represents an action on the dynamic application bar
    /// </summary>
    private class ActionRepresentation
    {
      /// <summary>
      /// Gets or sets the text.
      /// </summary>
      /// <value>The text.</value>
      public TextBlock Text { get; set; }
    }

    /// <summary>
    /// Converts the data to an image accessible.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <returns>The WPF image.</returns>
    static ImageSource ConvertToImage(byte[] data)
    {
      var image = new BitmapImage();
      // The stream must hold data BitmapImage can decode, otherwise SetSource throws.
      image.SetSource(new MemoryStream(data));
      return image;
    }

    /// <summary>
    /// Converts a resource to an image.
    /// </summary>
    /// <param name="resourceName">Name of the resource.</param>
    /// <returns>The WPF image.</returns>
    static ImageSource ConvertToImage(String resourceName)
    {
      // The named resource must exist; its Value holds the raw image bytes.
      return ConvertToImage(Support.ResourceManager.GetResource(resourceName).Value);
    }

    /// <summary>
    /// The collection of icons.
    /// </summary>
    private Dictionary<Icon, IconRepresentation> _Icons = new Dictionary<Icon, IconRepresentation>();
    /// <summary>
    /// Gets a collection holding the icon data.
    /// </summary>
    internal ObservableCollection<Icon> Icons { get; private set; }

    /// <summary>
    /// Handles all changes to the <see cref="Icons" /> collection.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs" /> instance containing the event data.</param>
    private void Icons_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      // copy new icons
      List<Icon> newIcons = new List<Icon>(Icons);
      // Icons present both before and after keep their existing visuals; only truly new icons get
      // new ones built.
      List<Icon> removedIcons = new List<Icon>();
      // iterate over existing icons
      foreach (var OldIcon in _Icons)
      {
        // if they have not been removed
        if (newIcons.Contains(OldIcon.Key))
          // remove the icon in the "new icons" list
          newIcons.Remove(OldIcon.Key);
        else
          // Otherwise remember it for further processing
          removedIcons.Add(OldIcon.Key);
      }
      // Remove all remembered references
      foreach (var Icon in removedIcons)
      {
        // Unsubscribing keeps a removed icon from reaching the dictionary through IconChanged
        // after it is gone.
        Icon.PropertyChanged -= IconChanged;
        _Icons.Remove(Icon);
      }
      // Add all new icons in the representation
      foreach (var NewIcon in newIcons)
      {
        NewIcon.PropertyChanged += IconChanged;
        _Icons[NewIcon] = new IconRepresentation()
        {
          Image = new Image()
          {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Height = 42,
            Width = 42,
            Margin = new Thickness(18, 0, 18, 0),
            Source = ConvertToImage(NewIcon.IconImage),
            Opacity = NewIcon.IsEnabled ? 1 : 0.4
          },
          Tooltip = new TextBlock()
          {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Width = 78,
            Text = NewIcon.IconToolTip,
            FontSize = 13,
            FontFamily = new System.Windows.Media.FontFamily("PhoneFontSizeSmall"),
            Opacity = NewIcon.IsEnabled ? 1 : 0.4
          },
        };
        // The lambda captures NewIcon, so IsEnabled is read at tap time and disabled icons ignore
        // taps.
        _Icons[NewIcon].Image.MouseLeftButtonDown += (sender2, e2) =>
        {
          if (NewIcon.IsEnabled)
          {
            // Close the action container
            this.CloseActions();
            // And invoke the icon click handler
            if (NewIcon.Clicked != null)
              NewIcon.Clicked(sender2, new RoutedEventArgs());
          }
        };
      }
      // Clear the panel containing the thumbnails
      ThumbnailContainer.Children.Clear();
      ThumbnailTipContainer.Children.Clear();
      // and write them new
      foreach (var Icon in Icons)
      {
        ThumbnailContainer.Children.Add(_Icons[Icon].Image);
        ThumbnailTipContainer.Children.Add( _Icons[Icon].Tooltip);
      }
      // Each icon takes 78 pixels, 42 of image plus 18 of margin on each side, so three icons give
      // a 234 pixel blocker over the icon strip.
      DragBlocker.Width = 78 * Icons.Count;
    }

    /// <summary>
    /// Called when an icon has changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
    private void IconChanged(object sender, PropertyChangedEventArgs e)
    {
      // Every visual is refreshed no matter which property changed, so the property name is
      // ignored.
      Icon Icon = (Icon)sender;
      _Icons[Icon].Image.Source = ConvertToImage(Icon.IconImage);
      _Icons[Icon].Image.Opacity = Icon.IsEnabled ? 1 : 0.4;
      _Icons[Icon].Tooltip.Text = Icon.IconToolTip;
      _Icons[Icon].Tooltip.Opacity = Icon.IsEnabled ? 1 : 0.4;
    }

    /// <summary>
    /// Gets a collection holding the action data.
    /// </summary>
    internal ObservableCollection<Action> Actions { get; private set; }

    /// <summary>
    /// The collection of actions
    /// </summary>
    private Dictionary<Action, ActionRepresentation> _Actions = new Dictionary<Action, ActionRepresentation>();

    /// <summary>
    /// Handles all changes to the <see cref="Actions" /> collection.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs" /> instance containing the event data.</param>
    private void Actions_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      // copy new actions
      List<Action> newActions = new List<Action>(Actions);
      List<Action> removedActions = new List<Action>();
      // iterate over existing actions
      foreach (var OldAction in _Actions)
      {
        // if they have not been removed
        if (newActions.Contains(OldAction.Key))
          // remove the action in the "new actions" list
          newActions.Remove(OldAction.Key);
        else
          // Otherwise remember it for further processing
          removedActions.Add(OldAction.Key);
      }
      // Remove all remembered references
      foreach (var Action in removedActions)
      {
        Action.PropertyChanged -= ActionChanged;
        _Actions.Remove(Action);
      }
      // Add all new actions in the representation
      foreach (var NewAction in newActions)
      {
        NewAction.PropertyChanged += ActionChanged;
        _Actions[NewAction] = new ActionRepresentation()
        {
          Text = new TextBlock()
          {
            HorizontalAlignment = HorizontalAlignment.Left,
            Text = NewAction.ActionText,
            FontSize = 33,
            Margin = new Thickness(0, 0, 0, 25),
            Opacity = NewAction.IsEnabled ? 1 : 0.4
          },
        };
        _Actions[NewAction].Text.MouseLeftButtonDown += (sender2, e2) =>
        {
          if (NewAction.IsEnabled)
          {
            // Close the action container
            this.CloseActions();
            // And invoke the action click handler
            if (NewAction.Clicked != null)
              NewAction.Clicked(sender2, new RoutedEventArgs());
          }
        };
      }
      // Clear the panel containing the actions
      ActionContainer.Children.Clear();
      // and write them new
      foreach (var Action in Actions)
        ActionContainer.Children.Add(_Actions[Action].Text);
    }

    /// <summary>
    /// Called when the text of an action has changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
    private void ActionChanged(object sender, PropertyChangedEventArgs e)
    {
      Action Action = (Action)sender;
      _Actions[Action].Text.Text = Action.ActionText;
      _Actions[Action].Text.Opacity = Action.IsEnabled ? 1 : 0.4;
    }

    /// <summary>
    /// Initializes a new <see cref="DynamicApplicationBar"/> instance.
    /// </summary>
    public DynamicApplicationBar()
    {
      InitializeComponent();
      // Initialize the handle's image
      Handle.Source = ConvertToImage("browser.images.winmo7_menu_small.png");
      // The collections are created after InitializeComponent because their handlers touch the
      // named panels.
      Icons = new ObservableCollection<Icon>();
      Icons.CollectionChanged += Icons_CollectionChanged;
      Actions = new ObservableCollection<Action>();
      Actions.CollectionChanged += Actions_CollectionChanged;
    }

    /// <summary>
    /// Gets the size when opened.
    /// </summary>
    /// <value>The size when opened.</value>
    private double TargetSize
    {
      get
      {
        // Get the size when the container has been expanded
        ActionContainer.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        // Measuring with infinite size gives the natural height of the list and tips, which is the
        // fully opened height.
        ThumbnailTipContainer.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        return ActionContainer.DesiredSize.Height + ThumbnailTipContainer.DesiredSize.Height;
      }
    }
    /// <summary>
    /// Indicates whether the action area is currently opened.
    /// </summary>
    private bool _IsOpen = false;

    /// <summary>
    /// Opens the action part of the dynamic application bar.
    /// </summary>
    private void OpenActions()
    {
      // Making the area visible first is what lets the later measurement report a real height.
      if (ActionArea.Visibility == System.Windows.Visibility.Collapsed)
      {
        // Expand it and make the component visible
        ActionArea.Visibility = System.Windows.Visibility.Visible;
        // Get the measurements when not expanded and hold them constant
        ActionContainer.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        ThumbnailTipContainer.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
      }
      // Update the animation values
      AnimateActionHeight.From = ActionArea.Height;
      // The animation starts from the current height, so it also works when the bar is half
      // dragged.
      AnimateActionHeight.To = TargetSize;
      // and animate
      _IsOpen = true;
      // The transparent back panel covers the rest of the control so a tap outside closes the
      // actions.
      BackPanel.Visibility = System.Windows.Visibility.Visible;
      AnimateAction.Begin();
    }

    /// <summary>
    /// Closes the action part of the dynamic application bar.
    /// </summary>
    private void CloseActions()
    {
      // Update the animation values
      AnimateActionHeight.From = ActionArea.Height;
      // The area stays visible until the animation finishes; AnimateActionCompleted collapses it.
      AnimateActionHeight.To = 0;
      // and animate
      _IsOpen = false;
      BackPanel.Visibility = System.Windows.Visibility.Collapsed;
      AnimateAction.Begin();
    }

    /// <summary>
    /// Handles the Completed event of the AnimateAction control.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    private void AnimateActionCompleted(object sender, EventArgs e)
    {
      // If the bar was reopened during the closing animation, _IsOpen is true again and the area
      // stays visible.
      if (!_IsOpen)
        ActionArea.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Handles the MouseLeftButtonDown event of the BackPanel control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
    private void BackPanelTouched(object sender, MouseButtonEventArgs e)
    {
      CloseActions();
    }

    /// <summary>
    /// The manipulation start size.
    /// </summary>
    private double _DragStartSize;
    /// <summary>
    /// The total manipulation length.
    /// </summary>
    private double _TotalManipulation;

    /// <summary>
    /// Handles the ManipulationStarted event of the DragPanel control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="ManipulationStartedEventArgs" /> instance containing the event data.</param>
    private void DragPanel_ManipulationStarted(object sender, System.Windows.Input.ManipulationStartedEventArgs e)
    {
      // Only manipulations that start on the drag panel count; the icons and the blocker are
      // excluded.
      if (e.OriginalSource == DragPanel)
      {
        if (ActionArea.Visibility == System.Windows.Visibility.Collapsed)
        {
          ActionArea.Visibility = System.Windows.Visibility.Visible;
        }
        // The start height is the base for the absolute height computed in each delta.
        _DragStartSize = ActionArea.Height;
        _TotalManipulation = 0;
      }
    }

    /// <summary>
    /// Handles the ManipulationDelta event of the DragPanel control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="ManipulationDeltaEventArgs" /> instance containing the event data.</param>
    private void DragPanel_ManipulationDelta(object sender, System.Windows.Input.ManipulationDeltaEventArgs e)
    {
      if (e.OriginalSource == DragPanel)
      {
        // Absolute steps are summed, so moving back and forth still counts as movement for the tap
        // test.
        _TotalManipulation += Math.Abs(e.DeltaManipulation.Translation.Y);
        // Dragging up gives a negative translation and a taller area, clamped between 0 and the
        // open height; for example start 0 and translation -50 give 50.
        ActionArea.Height = Math.Min(Math.Max(_DragStartSize - e.CumulativeManipulation.Translation.Y, 0), TargetSize);
      }
    }

    /// <summary>
    /// Handles the ManipulationCompleted event of the DragPanel control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="ManipulationCompletedEventArgs" /> instance containing the event data.</param>
    private void DragPanel_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
    {
      if (e.OriginalSource == DragPanel)
      {
        // If we have had almost no movement at all, toggle the state
        if (_TotalManipulation < 10)
        {
          // A tap with under 10 pixels of total travel toggles the bar.
          if (_IsOpen)
            CloseActions();
          else
            OpenActions();

          return;
        }
        // Otherwise handle the velocity
        if (e.FinalVelocities.LinearVelocity.Y < -100)
        {
          // A fast upward fling, below -100, opens regardless of position.
          OpenActions();
          return;
        }
        // A fast downward fling, above 100, closes regardless of position.
        if (e.FinalVelocities.LinearVelocity.Y > 100)
        {
          CloseActions();
          return;
        }
        // Or guess from the position
        double Position = _DragStartSize - e.TotalManipulation.Translation.Y;
        // A slow release settles on the nearer state, with half of the opened height as the
        // threshold.
        if (Position < TargetSize / 2)
        {
          CloseActions();
          return;
        }
        OpenActions();
      }
    }
  }
}
