using System.ComponentModel;

namespace Google.SolsaRo.Ads.WindowsPhone7.Support
{
  /// <summary>
  /// A base class for all objects that are observable in one way or another
  /// to that they can serve as the source for a data binding.
  /// </summary>
  internal abstract class ObservableBase : INotifyPropertyChanged
  {
    /// <summary>
    /// The object that is reported as the sender of the notifications.
    /// </summary>
    private object _Owner;

    /// <summary>
    /// This event is being invoked whenever a property has been changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged
    {
      // Subscribing and unsubscribing go through the same lock that raising uses, so the handler
      // list never changes during a raise.
      add
      {
        // Make sure that no other thread tries to edit the list of subscribers
        // at the same time.
        lock (PropertyChangedLock)
        {
          PropertyChangedWorker += value;
        }
      }
      remove
      {
        // Make sure that no other thread tries to edit the list of subscribers
        // at the same time.
        lock (PropertyChangedLock)
        {
          PropertyChangedWorker -= value;
        }
      }
    }

    /// <summary>
    /// Initializes a new <see cref="ObservableBase"/> instance.
    /// </summary>
    internal ObservableBase()
    {
      // With no owner given, the object reports itself as the sender.
      _Owner = this;
    }

    /// <summary>
    /// Initializes a new <see cref="ObservableBase"/> instance.
    /// </summary>
    /// <param name="owner">The owner, which is passed incompletely constructed.</param>
    internal ObservableBase(object owner)
    {
      // The owner is only stored here; it is used as the sender when notifications are raised.
      _Owner = owner;
    }

    /// <summary>
    /// This is the internal event handler. It is used to synchronize operations where
    /// multiple threads are adding and removing handlers using add and remove.
    /// </summary>
    private event PropertyChangedEventHandler PropertyChangedWorker;

    /// <summary>
    /// One lock per instance, shared by add, remove and raise.
    /// </summary>
    object PropertyChangedLock = new object();

    /// <summary>
    /// This method is being called after the update has already happened.
    /// The default implementation will notify all listeners about the
    /// change.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    internal virtual void AfterUpdate(string propertyName)
    {
      // Notify subscribers
      OnPropertyChanged(propertyName);
    }
    /// <summary>
    /// Sends the <see cref="PropertyChanged"/> event.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    internal void OnPropertyChanged(string propertyName)
    {
      PropertyChangedEventHandler handler;
      // Enter the lock and query the handler
      lock (PropertyChangedLock)
      {
        // Handlers run while the lock is held; the lock is reentrant, so a handler on the same
        // thread may still subscribe or unsubscribe.
        handler = PropertyChangedWorker;
        // check for the handler's existance
        if (handler != null)
          // and send out the notifications
          handler(_Owner, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
