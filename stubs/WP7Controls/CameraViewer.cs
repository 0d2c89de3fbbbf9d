// Replacement of the WP7Controls camera viewer that Headshot's MainPage uses (outside code, served
// by no registry), written from its callers and compiled by the phone project only. It does the real
// work on the phone's PhotoCamera: the preview is shown, frames are pumped as ARGB on a thread while
// pumping, and photos are taken on TakePhoto and, when PhotoOnPress, on the shutter key.
using System;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Devices;
using Microsoft.Phone.Controls;

namespace WP7Controls
{
	public class CameraFrameEventArgs : EventArgs
	{
		public int[] ARGBData { get; set; }
	}

	public class CameraViewer : UserControl
	{
		private readonly VideoBrush _videoBrush = new VideoBrush
		{
			Stretch = Stretch.UniformToFill,
			RelativeTransform = new CompositeTransform { CenterX = 0.5, CenterY = 0.5 }
		};
		private volatile bool _initialized;
		private int _pumpGeneration;

		public event EventHandler<CameraOperationCompletedEventArgs> CamInitialized;
		public event EventHandler<ContentReadyEventArgs> NewCameraCaptureImage;

		/// <summary>
		/// Called with each preview frame while frames are pumped, on the pumping thread; the
		/// buffer is reused for the next frame.
		/// </summary>
		public EventHandler<CameraFrameEventArgs> NewCameraFrame;

		public PhotoCamera Camera { get; private set; }
		public bool PhotoOnPress { get; set; }
		public bool TakingPhoto { get; private set; }
		public int CameraWidth { get; private set; }
		public int CameraHeight { get; private set; }

		public CameraViewer()
		{
			Content = new Rectangle { Fill = _videoBrush };
			Loaded += (s, e) => Open();
			Unloaded += (s, e) => StopPumpingFrames();
		}

		// The camera stays open for the app's life: the picture page reads its resolution.
		private void Open()
		{
			if (Camera != null) return;
			Camera = new PhotoCamera(CameraType.Primary);
			Camera.Initialized += (s, e) =>
			{
				if (e.Succeeded)
				{
					CameraWidth = (int)Camera.PreviewResolution.Width;
					CameraHeight = (int)Camera.PreviewResolution.Height;
					_initialized = true;
				}
				if (CamInitialized != null) CamInitialized(this, e);
			};
			Camera.CaptureImageAvailable += (s, e) =>
			{
				if (NewCameraCaptureImage != null) NewCameraCaptureImage(this, e);
			};
			Camera.CaptureCompleted += (s, e) => TakingPhoto = false;
			CameraButtons.ShutterKeyPressed += (s, e) =>
			{
				if (PhotoOnPress) TakePhoto();
			};
			_videoBrush.SetSource(Camera);
		}

		public void StartPumpingFrames()
		{
			int generation = Interlocked.Increment(ref _pumpGeneration);
			new Thread(() => PumpFrames(generation)) { IsBackground = true }.Start();
		}

		public void StopPumpingFrames()
		{
			Interlocked.Increment(ref _pumpGeneration);
		}

		private void PumpFrames(int generation)
		{
			int[] buffer = null;
			while (generation == _pumpGeneration)
			{
				EventHandler<CameraFrameEventArgs> handler = NewCameraFrame;
				if (!_initialized || handler == null)
				{
					Thread.Sleep(50);
					continue;
				}
				if (buffer == null || buffer.Length != CameraWidth * CameraHeight)
					buffer = new int[CameraWidth * CameraHeight];
				Camera.GetPreviewBufferArgb32(buffer);
				handler(this, new CameraFrameEventArgs { ARGBData = buffer });
			}
		}

		public void TakePhoto()
		{
			if (!_initialized || TakingPhoto) return;
			TakingPhoto = true;
			Camera.CaptureImage();
		}

		/// <summary>
		/// Turns the preview with the page: the sensor is landscape, so portrait turns it a quarter
		/// and LandscapeRight a half.
		/// </summary>
		public void UpdateOrientation(PageOrientation orientation)
		{
			double rotation = 0;
			if ((orientation & PageOrientation.Portrait) == PageOrientation.Portrait) rotation = 90;
			else if (orientation == PageOrientation.LandscapeRight) rotation = 180;
			((CompositeTransform)_videoBrush.RelativeTransform).Rotation = rotation;
		}
	}
}
