/*
 * Wraps a Haar-cascade Detector, loaded once at construction, and turns grayscale frames into face
 * rectangles. Both Find methods convert the frame into the int pixel buffer the detector takes and
 * reuse their buffers while the frame size stays the same. They also share a short hold-over: when
 * a frame yields no faces, the last non-empty result is returned for up to three consecutive empty
 * frames. Reset ends any hold-over.
 */
using System.Collections.Generic;
using System.Linq;
using FaceDetectionWinPhone;
using System.Xml.Linq;

namespace Headshot.FaceDetection
{
	public class OpenCVFaceDetect
	{
		private const string MODEL_FILE = "models/haarcascade_frontalface_alt.xml";
		private const int _maxNumFramesSkipped = 3;
		private const int _downSampleFactor = 1;

		private readonly Detector m_detector;

		private List<FaceDetectionWinPhone.Rectangle> _prevRecognizedFaces;
		private int _numFramesSkipped;

		private byte[] _pixelDataDownsampled;
		private int[] _pixelDataDownsampledInt;
		private int[] _pixelDataInt;

		public OpenCVFaceDetect()
		{
			m_detector = new Detector(XDocument.Load(MODEL_FILE));
		}

		public void Reset()
		{
			// Setting the counter to the maximum means the next empty frame raises it to 4 and
			// returns no faces instead of the last ones.
			_numFramesSkipped = _maxNumFramesSkipped;
		}

		public List<FaceDetectionWinPhone.Rectangle> FindFacesDownSample(byte[] image, int w, int h, bool equalize, bool multipleFaces)
		{
			// With a factor of 1 this is w*h, and all the scaling below leaves the values
			// unchanged.
			int numPixDown = (w * h) / (_downSampleFactor);
			if( _pixelDataDownsampled == null || _pixelDataDownsampled.Length != numPixDown )
			{
				_pixelDataDownsampled = new byte[numPixDown];
				_pixelDataDownsampledInt = new int[numPixDown];
			}
			Utils.DownSample(image, w, h, ref _pixelDataDownsampled, _downSampleFactor);

			if(equalize)
			{
				Utils.HistogramEqualization(ref _pixelDataDownsampled);
			}
			Utils.GrayToARGB(_pixelDataDownsampled, ref _pixelDataDownsampledInt);

			// multipleFaces is passed on, as FindFaces does.
			List<FaceDetectionWinPhone.Rectangle> faces = m_detector.getFaces(_pixelDataDownsampledInt, w / _downSampleFactor, h / _downSampleFactor, 2.0f, 1.25f, 0.1f, 1, false, multipleFaces);
			if (faces.Count > 0)
			{
				_prevRecognizedFaces = faces;
				_numFramesSkipped = 0;
			}
			else
			{
				_numFramesSkipped++;
				// Example: faces are found at frame 0 and none at frames 1 to 3, so those frames
				// return frame 0's list as the counter goes 1, 2, 3. Frame 4 raises it to 4 and
				// returns the empty list.
				if (_prevRecognizedFaces != null && _numFramesSkipped <= _maxNumFramesSkipped)
				{
					faces = _prevRecognizedFaces;
				}
			}

			return faces.Select(r => new FaceDetectionWinPhone.Rectangle() 
			{
				X = r.X * _downSampleFactor,
				Y = r.Y * _downSampleFactor,
				Width = r.Width * _downSampleFactor,
				Height = r.Height * _downSampleFactor
			}).ToList();
		}

		public List<FaceDetectionWinPhone.Rectangle> FindFaces(byte[] image, int w, int h, bool equalize, bool multipleFaces)
		{
			if (_pixelDataInt == null || _pixelDataInt.Length != (w * h))
			{
				_pixelDataInt = new int[w * h];
			}

			if (equalize)
			{
				// The caller's own array is passed by ref here, not a copy.
				Utils.HistogramEqualization(ref image);
			}

			Utils.GrayToARGB(image, ref _pixelDataInt);

			List<FaceDetectionWinPhone.Rectangle> faces = m_detector.getFaces(_pixelDataInt, w, h, 2.0f, 1.25f, 0.1f, 1, false, multipleFaces);
			if (faces.Count > 0)
			{
				_prevRecognizedFaces = faces;
				_numFramesSkipped = 0;
			}
			else
			{
				_numFramesSkipped++;
				if (_prevRecognizedFaces != null && _numFramesSkipped <= _maxNumFramesSkipped)
				{
					faces = _prevRecognizedFaces;
				}
			}

			return faces;
		}
	}
}
