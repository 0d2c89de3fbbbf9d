// Replacement of the face detection library that Headshot calls (outside code, served by no
// registry), written from its callers: a face found in a frame, in that frame's pixels.
namespace FaceDetectionWinPhone
{
	public class Rectangle
	{
		public double X { get; set; }
		public double Y { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
	}
}
