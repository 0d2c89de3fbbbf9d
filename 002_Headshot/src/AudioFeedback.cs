/*
 * Base class for repeating sound cues. A DispatcherTimer, set to 1000 ms by default, calls the
 * virtual audioFeedback on each tick unless the cue is muted. Subclasses supply the sound, and
 * callers start the timer through AudioFeedbackTimer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.IO.IsolatedStorage;
using System.Windows.Resources;
using System.Windows.Threading;
namespace Headshot
{
	public class AudioFeedback
	{
		protected bool m_muted = false;
		public bool Muted
		{
			get { return m_muted; }
			// Changing Muted in either direction stops the timer, and unmuting does not restart
			// it.
			set {m_muted = value; _audioFeedbackTimer.Stop(); }
		}

		protected DispatcherTimer _audioFeedbackTimer = new DispatcherTimer();
		public DispatcherTimer AudioFeedbackTimer
		{
			get {return _audioFeedbackTimer;}
		}

		public AudioFeedback()
		{
			_audioFeedbackTimer.Tick += new EventHandler(PlayFeedback);
			_audioFeedbackTimer.Interval = TimeSpan.FromMilliseconds(1000);
		}

		private void PlayFeedback(object o, EventArgs e)
		{
			if (!m_muted)
			{
				audioFeedback();
			}
		}

		protected virtual void audioFeedback()
		{ }

		public void Stop()
		{
			_audioFeedbackTimer.Stop();
		}
	}

}
