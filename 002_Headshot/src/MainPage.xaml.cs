/*
 * Camera page that looks for faces in each preview frame and steers the user with spoken cues
 * toward a movable sight. NewCameraFrame downsamples, greys and orients the frame, runs the
 * detector and posts the result to FaceRecognitionFeedback. That method draws red boxes, averages
 * the face centres and passes their offset from the sight centre to the shared
 * DirectionalFeedback. When a centred cue completes, a photo is taken two seconds later and the
 * captured stream is handed to the App before navigating to the picture view. Touch moves the
 * sight within clamped bounds, and orientation changes rotate it and recompute the goal point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using FaceDetectionWinPhone;
using Headshot.FaceDetection;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Input.Touch;
using WP7Controls;

namespace Headshot
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// The same instance on every visit, so its handlers and Muted setting carry over between
        /// visits.
        /// </summary>
        private readonly DirectionalFeedback _directionalFeedback = DirectionalFeedback.GetInstance();
        private readonly OpenCVFaceDetect _faceDetector = new OpenCVFaceDetect();

        /// <summary>
        /// Frames shrink by this factor on each axis before detection, so a 640×480 frame becomes
        /// 160×120; face boxes are scaled back up by it.
        /// </summary>
        private const int _downSampleFactor = 4; 

        public static WriteableBitmap DebugBitmap;

        private const String m_trial_photo = "对不起, 试用模式不能拍照片。请购买 (仅 $1)来拍照。点击\"确认\"购买，" +
                                             "\"取消\"继续";

        private PhotoCamera _camera;
        private Point _goalLocation;
        private PageOrientation _pageOrientation;
        private bool _detectErrorMessageShown;
        /// <summary>
        /// Reused buffers for the downsampled frame, reallocated only when the frame size changes.
        /// </summary>
        byte[] _pixelDataGray;
        /// <summary>
        /// Set when the sight loads; results arriving within 500 ms after it are ignored.
        /// </summary>
        private DateTime _timeNavigatedTo;
        /// <summary>
        /// Set once a photo is scheduled, so later frames give no more cues until the page is
        /// navigated to again.
        /// </summary>
        private bool _noMoreFeedback;
        private int[] _pixelDataDownsampled;
        /// <summary>
        /// Passed to the detector to choose between one face and several; toggled from the app bar.
        /// </summary>
        private bool _multipleFaces; 

        // Constructor
        public MainPage()
        {
            InitializeComponent();

            cameraViewer.CamInitialized += CameraOnInitialized;
            cameraViewer.NewCameraCaptureImage += camera_CaptureImageAvailable;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Shows the quickstart only on the first launch, when help has never been shown;
            // recording it first keeps it from repeating.
            if (AppInfoManagement.GetInstance().NumTimesOpened() == 1 &&
                AppInfoManagement.GetInstance().TimesHelpPageShown() == 0)
            {
                AppInfoManagement.GetInstance().HelpPageShown();
                Quickstart();
            }
            // The null check keeps repeated visits from adding the frame handler twice.
            if (cameraViewer.NewCameraFrame == null)
            {
                cameraViewer.NewCameraFrame += NewCameraFrame;
            }

            // The feedback is shared, so the handler from an earlier visit is taken off first.
            _directionalFeedback.DirectionalFeedbackComplete -= DirectionalFeedbackComplete;
            _directionalFeedback.DirectionalFeedbackComplete += DirectionalFeedbackComplete;
            cameraViewer.StartPumpingFrames();
            cameraViewer.PhotoOnPress = true;
            // Detection state is reset and _noMoreFeedback cleared, so cues resume after a
            // previous photo.
            _faceDetector.Reset();
            _noMoreFeedback = false;

            base.OnNavigatedTo(e);

        }

        private void DirectionalFeedbackComplete(object sender, FeedbackCompleteEventArgs eventArgs)
        {
            // Only a finished centred cue, with no photo already underway, triggers the capture.
            if (eventArgs.FeedbackType == Feedback.CENTER && !cameraViewer.TakingPhoto)
            {
                // Turns PhotoOnPress off, then mutes and blocks feedback so nothing else is spoken
                // or triggered during the wait.
                cameraViewer.PhotoOnPress = false;
                _directionalFeedback.Muted = true;
                _noMoreFeedback = true;
                var timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(2);
                // After 2 s the capture goes ahead only if no photo started meanwhile; either way
                // the timer stops after its first tick.
                timer.Tick += (s, args) =>
                {
                    if (!cameraViewer.TakingPhoto)
                    {
                        cameraViewer.StopPumpingFrames();
                        cameraViewer.TakePhoto();
                    }
                    timer.Stop();
                };
                timer.Start();
            }
        }

        private void About()
        {
            NavigationService.Navigate(new Uri("/Pages/AboutPage.xaml", UriKind.Relative));
        }

        private void Quickstart()
        {
            NavigationService.Navigate(new Uri("/Pages/QuickstartPage.xaml", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Static so it can be called from outside the page; it stops the shared feedback instance.
        /// </summary>
        public static void StopThreads()
        {
            DirectionalFeedback.GetInstance().Stop();
        }

        private void NewCameraFrame(object sender, CameraFrameEventArgs cameraFrameEventArgs)
        {
            if (_faceDetector == null)
            {
                if (!_detectErrorMessageShown)
                {
                    MessageBox.Show(
                        "很抱歉, 人脸识别模块似乎载入不正常。若您看到这样的提示请发邮件到support@app.example, 感谢您的反馈!");
                    _detectErrorMessageShown = true;
                }
                return;
            }
            // While a photo is being taken, frames are dropped and the cues muted.
            if (cameraViewer.TakingPhoto)
            {
                _directionalFeedback.Muted = true;
                return;
            }

            // Avoid doing face recognition while the person is manually moving the sight
            var touchPointCollection = TouchPanel.GetState();
            // Any finger that is down or moving skips the frame, so dragging the sight does not
            // produce cues.
            foreach (var touchLocation in touchPointCollection)
            {
                if (touchLocation.State == TouchLocationState.Moved || touchLocation.State == TouchLocationState.Pressed)
                {
                    return;
                }
            }

            var sw = new Stopwatch();
            sw.Start();

            var width = cameraViewer.CameraWidth;
            var height = cameraViewer.CameraHeight;
            var targetWidth = width / _downSampleFactor;
            var targetHeight = height / _downSampleFactor;

            // Buffer size is target width × height, e.g. 160 × 120 = 19200 entries.
            if (_pixelDataGray == null || _pixelDataGray.Length != targetWidth * targetHeight)
            {
                _pixelDataGray = new byte[targetWidth * targetHeight];
                _pixelDataDownsampled = new int[targetWidth * targetHeight];
            }

            // Downsampling comes first, then the greyscale conversion; both write into the reused
            // buffers.
            Utils.DownSample(cameraFrameEventArgs.ARGBData, width, height, ref _pixelDataDownsampled,
                _downSampleFactor);
            Utils.ARGBToGreyScale(_pixelDataDownsampled, ref _pixelDataGray);

            List<FaceDetectionWinPhone.Rectangle> faces;

            switch (_pageOrientation)
            {
                // Portrait frames pass through HorizontalToVertical, so width and height are given
                // to the detector swapped.
                case PageOrientation.Portrait:
                case PageOrientation.PortraitUp:
                case PageOrientation.PortraitDown:
                    faces = _faceDetector.FindFaces(Utils.HorizontalToVertical(_pixelDataGray,
                        targetWidth, targetHeight),
                        targetHeight, targetWidth, true, _multipleFaces);
                    break;
                // Landscape-right frames go through FlipAlongHorizontal with their dimensions
                // unchanged; other orientations are searched as captured.
                case PageOrientation.LandscapeRight:
                    faces = _faceDetector.FindFaces(Utils.FlipAlongHorizontal(_pixelDataGray,
                        targetWidth, targetHeight),
                        targetWidth, targetHeight, true, _multipleFaces);
                    break;
                default:
                    faces = _faceDetector.FindFaces(_pixelDataGray, targetWidth, targetHeight, true, _multipleFaces);
                    break;
            }

            sw.Stop();
            // The result is posted to the dispatcher because FaceRecognitionFeedback changes the
            // canvas.
            Dispatcher.BeginInvoke(
                () => { FaceRecognitionFeedback(faces, sw.ElapsedMilliseconds); });

        }

        private void FaceRecognitionFeedback(List<FaceDetectionWinPhone.Rectangle> faceRegions, long totalMs)
        {
            // Ignores results after a photo is scheduled, during capture, and within 500 ms of the
            // sight loading.
            if (_noMoreFeedback || cameraViewer.TakingPhoto || (DateTime.Now - _timeNavigatedTo).TotalMilliseconds < 500)
            {
                return;
            }
            faceRecognitionCanvas.Children.Clear();
            var cameraWidth = cameraViewer.CameraWidth;
            var cameraHeight = cameraViewer.CameraHeight;
            // In portrait the detector saw a rotated image, so the camera width and height swap to
            // keep the scaling consistent.
            if (_pageOrientation == PageOrientation.PortraitDown ||
                _pageOrientation == PageOrientation.PortraitUp ||
                _pageOrientation == PageOrientation.Portrait)
            {
                cameraWidth = cameraViewer.CameraHeight;
                cameraHeight = cameraViewer.CameraWidth;
            }

            var centerPosition = new Point();
            System.Windows.Shapes.Rectangle faceRectangle;

            // Downscaling camera preview by _downSampleFactor-fold, so need to increase sizes by that much. 
            // Scales to the actual canvas size
            foreach (var faceRegion in faceRegions)
            {
                faceRectangle = new System.Windows.Shapes.Rectangle();
                TranslateTransform renderingTransform = new TranslateTransform();
                // Box coordinates are in downsampled pixels. Multiplying by the factor gives
                // camera pixels, and dividing by the camera size then multiplying by the canvas
                // size maps them onto the canvas.
                renderingTransform.X = faceRegion.X * _downSampleFactor / cameraWidth *
                                       faceRecognitionCanvas.ActualWidth;
                renderingTransform.Y = faceRegion.Y * _downSampleFactor / cameraHeight *
                                       faceRecognitionCanvas.ActualHeight;

                faceRectangle.RenderTransform = renderingTransform;
                faceRectangle.Width = faceRegion.Width * _downSampleFactor / cameraWidth *
                                      faceRecognitionCanvas.ActualWidth;
                faceRectangle.Height = faceRegion.Height * _downSampleFactor / cameraHeight *
                                       faceRecognitionCanvas.ActualHeight;
                faceRectangle.Stroke = new SolidColorBrush(Colors.Red);

                faceRecognitionCanvas.Children.Add(faceRectangle);
                // Each centre is divided by the face count and summed, giving the mean centre:
                // centres at x = 100 and 300 give 50 + 150 = 200. With no faces the point stays at
                // 0,0.
                centerPosition.X += (renderingTransform.X + faceRectangle.Width / 2) / faceRegions.Count;
                centerPosition.Y += (renderingTransform.Y + faceRectangle.Height / 2) / faceRegions.Count;
            }
            double deltaX = centerPosition.X - _goalLocation.X;
            double deltaY = centerPosition.Y - _goalLocation.Y;
            // Straight-line distance from the sight: offsets 30 and 40 give 50, which is above
            // MIN_DISTANCE, so a direction cue follows.
            double distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

            if (faceRegions.Count > 0)
            {
                _directionalFeedback.FaceRecognitionFeedback(deltaX, deltaY, distance, _pageOrientation);
            }
            else
            {
                // A distance of -1 is the no-face signal that DirectionalFeedback turns into a
                // can't-see cue.
                _directionalFeedback.FaceRecognitionFeedback(-1, -1, -1, _pageOrientation);
            }
        }

        /// <summary>
        /// Clears the boxes and stops cues, then stores the captured stream on the App before
        /// opening the picture page.
        /// </summary>
        private void PictureMode(Stream imageStream)
        {
            faceRecognitionCanvas.Children.Clear();
            _directionalFeedback.Stop();
            ((App) Application.Current).CurrentImage = imageStream; 
            NavigationService.Navigate(new Uri("/Pages/ViewPicture.xaml", UriKind.Relative));
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Frames and cues stop when the page is left.
            StopThreads();
            cameraViewer.StopPumpingFrames();
			base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            // Stops frames and cues as soon as navigation begins, without checking whether it is
            // later cancelled.
            if (cameraViewer != null)
            {
                cameraViewer.StopPumpingFrames();
            }
            StopThreads();
        }

        private void btnHelp_Click(object sender, EventArgs e)
        {
            Quickstart();

        }

        private void camera_CaptureImageAvailable(object sender, ContentReadyEventArgs e)
        {
            // Navigation is posted to the dispatcher rather than done inside the capture handler.
            Dispatcher.BeginInvoke(() => PictureMode(e.ImageStream));
        }

        private void UpdateGoalLocation()
        {
            // Any failure to transform leaves the previous goal in place.
            try
            {
                // The goal is the centre of the sight in page coordinates: its top-left corner
                // mapped to the page, plus half its size.
                GeneralTransform gt = sight1.TransformToVisual(this);
                _goalLocation = gt.Transform(new Point(0, 0));
                _goalLocation.X += sight1.ActualWidth / 2;
                _goalLocation.Y += sight1.ActualHeight / 2;
            }
            catch (Exception)
            {
                // better to give the app a chance to survive where it can. 
            }
        }

        private void LayoutRoot_MouseMove(object sender, MouseEventArgs e)
        {
            MoveSight(e.GetPosition(LayoutRoot).X, e.GetPosition(LayoutRoot).Y);
        }

        private void PhoneApplicationPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            _pageOrientation = e.Orientation;
			cameraViewer.UpdateOrientation(_pageOrientation);
            UpdateOrientation();
        }

        private void UpdateOrientation()
        {
            // With no orientation event received yet, the page's current orientation is used.
            if (_pageOrientation == PageOrientation.None)
            {
                _pageOrientation = Orientation;
            }

            // Rotates the sight's offset by a quarter turn: an offset of (100, 50) becomes (-50,
            // 100) for PortraitUp and (50, -100) otherwise, then the goal is recomputed.
            Point currentPosition = sight1.RenderTransform.Transform(new Point(0, 0));
            TranslateTransform renderingTransform = new TranslateTransform();
            if (_pageOrientation == PageOrientation.PortraitUp)
            {
                renderingTransform.Y = currentPosition.X;
                renderingTransform.X = -currentPosition.Y;
            }
            else
            {
                renderingTransform.X = currentPosition.Y;
                renderingTransform.Y = -currentPosition.X;
            }

            sight1.RenderTransform = renderingTransform;
            UpdateGoalLocation();
        }

        private void LayoutRoot_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            MoveSight(e.GetPosition(LayoutRoot).X, e.GetPosition(LayoutRoot).Y);
        }

        private void MoveSight(double x, double y)
        {
            // Touch positions become offsets from the page centre, clamped to ±180 horizontally
            // and ±100 vertically, with the limits swapped in portrait. On an 800-wide landscape
            // page, a touch at x = 700 gives 300, which is clamped to 180.
            int halfWidth = (int) (ActualWidth / 2);
            int halfHeight = (int) (ActualHeight / 2);
            double touchX = x - halfWidth;
            double touchY = y - halfHeight;
            TranslateTransform renderingTransform = new TranslateTransform();
            int minX = -180;
            int maxX = 180;
            int minY = -100;
            int maxY = 100;
            if (_pageOrientation == PageOrientation.Portrait ||
                _pageOrientation == PageOrientation.PortraitDown ||
                _pageOrientation == PageOrientation.PortraitUp)
            {
                var temp = minY;
                var temp2 = maxY;
                minY = minX;
                maxY = maxX;
                minX = temp;
                maxX = temp2;
            }

            renderingTransform.X = Math.Min(Math.Max(minX, touchX), maxX);
            renderingTransform.Y = Math.Min(Math.Max(minY, touchY), maxY);
            sight1.RenderTransform = renderingTransform;
            UpdateGoalLocation();
        }

        private void m_btnAbout_Click(object sender, EventArgs e)
        {
            About();
        }

        private void btnFlash_Click(object sender, EventArgs e)
        {
            // Cycles Auto → Off → On → Auto and sets the icon and label to the new mode.
            btnFlash = sender as ApplicationBarIconButton;
            // Until the camera has initialised there is no flash to cycle.
            if (_camera == null) return;
            switch (_camera.FlashMode)
            {
                case FlashMode.Auto:
                    _camera.FlashMode = FlashMode.Off;
                    btnFlash.IconUri = new Uri("/Images/appbar.camera.flash.off.png", UriKind.Relative);
                    btnFlash.Text = "no flash";
                    break;
                case FlashMode.Off:
                    _camera.FlashMode = FlashMode.On;
                    btnFlash.IconUri = new Uri("/Images/appbar.camera.flash.png", UriKind.Relative);
                    btnFlash.Text = "flash";
                    break;
                case FlashMode.On:
                    _camera.FlashMode = FlashMode.Auto;
                    btnFlash.IconUri = new Uri("/Images/appbar.camera.flash.auto.png", UriKind.Relative);
                    btnFlash.Text = "auto flash";
                    break;
            }
        }

        private void CameraOnInitialized(object sender, CameraOperationCompletedEventArgs cameraOperationCompletedEventArgs)
        {
            // The camera is kept both here and on the App, and flash starts off each time the
            // camera initialises.
            _camera = cameraViewer.Camera;
            (Application.Current as App).Camera = cameraViewer.Camera;
            _camera.FlashMode = FlashMode.Off;
        }

        private void OnSightLoaded(object sender, RoutedEventArgs e)
        {
            // Resets and measures the goal, unmutes cues, and starts the 500 ms grace period that
            // FaceRecognitionFeedback checks.
            _goalLocation = new Point();
            UpdateGoalLocation();
            _directionalFeedback.Muted = false;
            _timeNavigatedTo = DateTime.Now;
        }

        private void SingleDoubleClicked(object sender, EventArgs e)
        {
            btnSingleDouble = sender as ApplicationBarIconButton;
            // The icon and text show the mode being switched to, then the flag flips; the detector
            // uses it from the next frame.
            if (!_multipleFaces)
            {
                btnSingleDouble.IconUri = new Uri("/Images/double.png", UriKind.Relative);
                btnSingleDouble.Text = "multi face";
            }
            else
            {
                btnSingleDouble.IconUri = new Uri("/Images/single.png", UriKind.Relative);
                btnSingleDouble.Text = "one face";
            }
            _multipleFaces = !_multipleFaces;
        }
    }
}
