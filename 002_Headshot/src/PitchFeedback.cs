/*
 * Singleton AudioFeedback that plays one bundled beep on each timer tick. FaceRecognitionFeedback
 * maps a distance against its maximum to both the beep's pitch and its repeat interval.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Resources;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Headshot
{
	public class PitchFeedback : AudioFeedback
	{
		private static PitchFeedback m_instance = null;
		private SoundEffect m_beep;
		private string m_beepFile = "sounds/beep2.wav"; 

		private float m_pitch = 0;

		public static PitchFeedback GetInstance()
		{
			if (m_instance == null)
			{
				m_instance = new PitchFeedback();
			}
			return m_instance;
		}

		public PitchFeedback()
		{
			// The wav is read once from the app package and reused for every beep.
			using (Stream str = TitleContainer.OpenStream(m_beepFile))
				m_beep = SoundEffect.FromStream(str);
		}

		protected override void audioFeedback()
		{
			FrameworkDispatcher.Update();
			m_beep.Play(1.0f, m_pitch, 0.0f);
		}

		public void FaceRecognitionFeedback(double distance, double maxDistance)
		{
			FrameworkDispatcher.Update();

			if (distance < 75)		// hack! : if difference of the faces is less than 75 we don't want sound to come back
			{
				distance = 0;
			}

			// Play takes pitch only within -1 to 1, so this stays valid only while distance does
			// not exceed maxDistance.
			float pitch = (float)(distance / maxDistance);
			
			m_pitch = -1 * pitch;
			// The ratio is bucketed in quarters. A distance of 150 out of 300 gives 0.5, so
			// (50/25)*250+10 = 510 ms. Ratios below 0.25, zeroed distances included, give 10 ms,
			// and a ratio of 1 gives 1010 ms.
			AudioFeedbackTimer.Interval = TimeSpan.FromMilliseconds(((int)(pitch * 100) / 25) * 250 + 10);
		}	
	}

}
