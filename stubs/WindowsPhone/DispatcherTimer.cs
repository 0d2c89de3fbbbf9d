// Stand-in for the Windows Phone platform's System.Windows.Threading.DispatcherTimer, used only by the
// here-tier build in tests/. A real timer: while enabled, Tick is raised every Interval, on a pool
// thread, since there is no UI dispatcher here. A new Interval counts from the next Start or Tick:
// setting it does not push back a Tick that is due.
using System;
using System.Threading;

namespace System.Windows.Threading
{
	public class DispatcherTimer
	{
		private readonly Timer _timer;
		private readonly object _lock = new object();
		private TimeSpan _interval;
		private int _generation;

		public event EventHandler Tick;

		public DispatcherTimer()
		{
			_timer = new Timer(OnTimer);
		}

		public TimeSpan Interval
		{
			get { return _interval; }
			set { _interval = value; }
		}

		public bool IsEnabled { get; private set; }

		public void Start()
		{
			lock (_lock)
			{
				IsEnabled = true;
				Schedule();
			}
		}

		public void Stop()
		{
			lock (_lock)
			{
				IsEnabled = false;
				_generation++;
				_timer.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}

		private void Schedule()
		{
			_generation++;
			_timer.Change(_interval, Timeout.InfiniteTimeSpan);
		}

		private void OnTimer(object state)
		{
			int generation;
			lock (_lock)
			{
				if (!IsEnabled) return;
				generation = _generation;
			}
			var handler = Tick;
			if (handler != null) handler(this, EventArgs.Empty);
			lock (_lock)
			{
				// A Start or Stop during the handler has already scheduled anew.
				if (IsEnabled && generation == _generation) Schedule();
			}
		}
	}
}
