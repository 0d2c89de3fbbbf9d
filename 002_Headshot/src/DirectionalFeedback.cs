/*
 * Turns face-tracking results into spoken cues. FaceRecognitionFeedback sorts each offset into a
 * direction, centred, lost or found-again state and arms the inherited timer with a delay.
 * audioFeedback later plays the matching preloaded clip, stops the timer and raises
 * DirectionalFeedbackComplete. The two methods share the current state plus timestamps and flags.
 * These let a "there you are" clip wait for a can't-see clip to finish, and let a centred clip
 * wait after the last direction cue. One shared instance is handed out by GetInstance.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using System.Threading;

namespace Headshot
{
    /// <summary>
    /// Carries which cue just finished to DirectionalFeedbackComplete handlers.
    /// </summary>
    public class FeedbackCompleteEventArgs : RoutedEventArgs
    {
        public Feedback FeedbackType { get; set; }
    }

    public class DirectionalFeedback : AudioFeedback
    {
        const int DEFAULT_INTERVAL = 2000;
        /// <summary>
        /// Largest distance, in the units passed to FaceRecognitionFeedback, that still counts as
        /// centred.
        /// </summary>
        public const int MIN_DISTANCE = 40;
        private static DirectionalFeedback m_instance;
        /// <summary>
        /// Raised with a null sender at the end of every audioFeedback run, even when a "there you
        /// are" cue was not played.
        /// </summary>
        public EventHandler<FeedbackCompleteEventArgs> DirectionalFeedbackComplete;

        /// <summary>
        /// These clips are indexed by (int)Feedback, so their order must follow the enum values for
        /// LEFT, RIGHT, UP, DOWN and CENTER.
        /// </summary>
        readonly string[] directionFiles = { 
            "sounds/left2.wav", 
            "sounds/right2.wav", 
            "sounds/up2.wav", 
            "sounds/down2.wav", 
            "sounds/perfect2.wav" };
        /// <summary>
        /// One of these is picked at random each time the face is lost.
        /// </summary>
        readonly string[] cantSeeFiles = {
            "sounds/cantsee.wav", 
            "sounds/areyouthere.wav",
            "sounds/whereareyou.wav" };
        string thereYouAreFile = "sounds/thereyouare.wav";
        private readonly SoundEffect[] _directionSounds;
        private readonly SoundEffect[] _cantSeeSounds;
        private readonly SoundEffect _thereYouAreSound;
        private Feedback _currentFeedback = Feedback.NOTHING;
        public bool JustNavigatedTo { get; set; }
        /// <summary>
        /// _lastCantSeeTime and _cantSeeDuration record when the last can't-see clip started and
        /// how long it runs, so the "there you are" clip can wait for it to end.
        /// </summary>
        private DateTime _lastCantSeeTime;
        private TimeSpan _cantSeeDuration;
        /// <summary>
        /// Time of the last non-centred cue; the centred clip is delayed relative to it.
        /// </summary>
        private DateTime _lastNotPerfectTime;
        /// <summary>
        /// Set only after a can't-see clip plays and cleared once "there you are" is said, so it is
        /// said at most once per loss.
        /// </summary>
        private bool _canSayThereYouAre;
        /// <summary>
        /// While false, the next direction cue is armed with a shorter 1000 ms delay instead of
        /// DEFAULT_INTERVAL.
        /// </summary>
        private bool _firstDirectionSpoken;

        public DirectionalFeedback()
        {
            _audioFeedbackTimer.Interval = TimeSpan.FromMilliseconds(DEFAULT_INTERVAL);
            // convert the filenames into the appropriate sound effects
            _directionSounds = new SoundEffect[directionFiles.Length];
            for (int i = 0; i < directionFiles.Length; i++)
            {
                // Each clip is read from the app package and its stream closed before the next is
                // opened.
                using (Stream stream = TitleContainer.OpenStream(directionFiles[i]))
                    DirectionSounds[i] = SoundEffect.FromStream(stream);
            }
            _cantSeeSounds = new SoundEffect[cantSeeFiles.Length];
            for (var i = 0; i < cantSeeFiles.Length; i++)
            {
                using (var stream = TitleContainer.OpenStream(cantSeeFiles[i]))
                    _cantSeeSounds[i] = SoundEffect.FromStream(stream);
            }
            using (Stream stream = TitleContainer.OpenStream(thereYouAreFile))
            {
                _thereYouAreSound = SoundEffect.FromStream(stream);
            }
            _canSayThereYouAre = false;
        }

        public SoundEffect[] DirectionSounds
        {
            get { return _directionSounds; }
        }

        /// <summary>
        /// Lazily created on first call, so every caller shares one set of loaded clips and one
        /// timer.
        /// </summary>
        public static DirectionalFeedback GetInstance()
        {
            return m_instance ?? (m_instance = new DirectionalFeedback());
        }

        protected override void audioFeedback()
        {
            // XNA sound playback outside a game loop needs FrameworkDispatcher.Update called
            // before playing.
            Microsoft.Xna.Framework.FrameworkDispatcher.Update();
            if (_currentFeedback == Feedback.THEREYOUARE)
            {
                // Found-again is announced only when a can't-see clip actually played since the
                // face was lost.
                if (_canSayThereYouAre)
                {
                    var timeSinceStartedConfirming = (DateTime.Now - _lastCantSeeTime).TotalMilliseconds;
                    // Sleeps for what remains of the can't-see clip: a 1500 ms clip started 400 ms
                    // ago gives 1100 ms, and a finished clip gives 0.
                    var sleepTime = Math.Max(_cantSeeDuration.TotalMilliseconds - timeSinceStartedConfirming, 0);
                    Thread.Sleep((int)sleepTime);

                    // Every clip plays at full volume, pitch raised by 0.2 of an octave, pan
                    // centred.
                    _thereYouAreSound.Play(1f, 0.2f, 0f);

                    _lastNotPerfectTime = DateTime.Now;
                    _canSayThereYouAre = false;
                    // Clearing _firstDirectionSpoken makes the next direction cue come after the
                    // shorter delay.
                    _firstDirectionSpoken = false;
                }
            } else if (_currentFeedback == Feedback.CENTER)
            {
                var timeSinceStoppedDirection = (DateTime.Now - _lastNotPerfectTime).TotalMilliseconds;
                var directionDuration = DirectionSounds[(int) Feedback.CENTER].Duration;
                // Waits until the centred clip's duration has passed since the last non-centred
                // cue: an 800 ms clip and a cue 300 ms ago give a 500 ms sleep.
                var sleepTime = Math.Max(directionDuration.TotalMilliseconds - timeSinceStoppedDirection, 0);
                Thread.Sleep((int)sleepTime);

                DirectionSounds[(int)Feedback.CENTER].Play(1f, 0.2f, 0f);

                // Restores the normal period after the 50 ms fast trigger that armed this cue.
                _audioFeedbackTimer.Interval = TimeSpan.FromMilliseconds(DEFAULT_INTERVAL);
            }
            else if (_currentFeedback != Feedback.CANTSEE)
            {
                // Direction states index DirectionSounds directly by their enum value.
                DirectionSounds[(int) _currentFeedback].Play(1f, 0.2f, 0f);
                _lastNotPerfectTime = DateTime.Now;
                _firstDirectionSpoken = true;
            }
            else
            {
                var rand = new Random();
                var index = rand.Next(_cantSeeSounds.Length);
                _cantSeeSounds[index].Play(1f, 0.2f, 0f);

                _cantSeeDuration = _cantSeeSounds[index].Duration;
                _lastCantSeeTime = DateTime.Now;
                _lastNotPerfectTime = DateTime.Now;

                // Arms the found-again announcement for when a face next appears.
                _canSayThereYouAre = true;
            }
            // Stopping here means each arming of the timer yields one cue; FaceRecognitionFeedback
            // starts it again.
            _audioFeedbackTimer.Stop();
            if (DirectionalFeedbackComplete != null)
            {
                DirectionalFeedbackComplete(null, new FeedbackCompleteEventArgs { FeedbackType = _currentFeedback });
            }
            

        }

        /// <summary>
        /// A negative distance means no face was found; otherwise dx and dy are the face centre
        /// minus the goal point.
        /// </summary>
        public void FaceRecognitionFeedback(double dx, double dy, double distance, PageOrientation orientation)
        {
            // A face seen while in the can't-see state switches to found-again and fires after 50
            // ms, before any direction is judged.
            if (distance >= 0 && _currentFeedback == Feedback.CANTSEE)
            {
                _currentFeedback = Feedback.THEREYOUARE;
                _audioFeedbackTimer.Interval = TimeSpan.FromMilliseconds(50);
                _audioFeedbackTimer.Stop();
                _audioFeedbackTimer.Start();
                return;
            }
            // In landscape-right the sign of the horizontal offset is reversed, which swaps the
            // left and right cues.
            if (orientation == PageOrientation.LandscapeRight)
            {
                dx = -dx;
            }
            if (distance < 0)
            {
                if (JustNavigatedTo)
                {
                    // The first can't-see cue after arriving on the page waits 3000 ms instead of
                    // 2000 ms.
                    _audioFeedbackTimer.Interval = TimeSpan.FromMilliseconds(3000);
                    JustNavigatedTo = false;
                }
                else {
                    _audioFeedbackTimer.Interval = TimeSpan.FromMilliseconds(DEFAULT_INTERVAL);
                    
                }

                _currentFeedback = Feedback.CANTSEE;
            }
            else if (distance <= MIN_DISTANCE)
            {
                // A CENTER cue still pending is kept, not restarted or overwritten.
                if (_currentFeedback == Feedback.CENTER && _audioFeedbackTimer.IsEnabled) return;
                // Stop then Start restarts the countdown so the centred cue fires after 50 ms.
                _currentFeedback = Feedback.CENTER;
                _audioFeedbackTimer.Interval = TimeSpan.FromMilliseconds(50);
                _audioFeedbackTimer.Stop();
                _audioFeedbackTimer.Start();
                return;
            }
            else
            {
                // The axis with the larger offset wins, with ties going horizontal: dx = -60, dy =
                // 30 picks RIGHT, and dx = 10, dy = 50 picks DOWN.
                if (Math.Abs(dx) >= Math.Abs(dy))
                {
                    _currentFeedback = dx < 0 ? Feedback.RIGHT : Feedback.LEFT;
                }
                else
                {
                    _currentFeedback = dy < 0 ? Feedback.UP : Feedback.DOWN;
                }
                if (!_firstDirectionSpoken)
                {
                    _audioFeedbackTimer.Interval = TimeSpan.FromMilliseconds(1000);
                }
                else
                {
                    _audioFeedbackTimer.Interval = TimeSpan.FromMilliseconds(DEFAULT_INTERVAL);
                }
            }
            // Only a stopped timer is started here; the cue played is whichever state holds when
            // it fires.
            if (!_audioFeedbackTimer.IsEnabled)
            {
                _audioFeedbackTimer.Start();
            }
        }
    }
}
