// Replacement of the face detection library that Headshot calls (outside code, served by no
// registry), written from its callers: the pixel helpers that OpenCVFaceDetect and MainPage use.
// Grey images are one byte a pixel, row by row; ARGB images one int a pixel.
using System;

namespace FaceDetectionWinPhone
{
	public static class Utils
	{
		/// <summary>
		/// Shrinks a grey image by factor in each direction, each pixel the mean of its block.
		/// </summary>
		public static void DownSample(byte[] image, int w, int h, ref byte[] result, int factor)
		{
			int tw = w / factor, th = h / factor, area = factor * factor;
			for (int ty = 0; ty < th; ty++)
			{
				for (int tx = 0; tx < tw; tx++)
				{
					int sum = 0;
					for (int y = ty * factor; y < (ty + 1) * factor; y++)
						for (int x = tx * factor; x < (tx + 1) * factor; x++)
							sum += image[y * w + x];
					result[ty * tw + tx] = (byte)(sum / area);
				}
			}
		}

		/// <summary>
		/// Shrinks an ARGB image by factor in each direction, each channel the mean of its block.
		/// </summary>
		public static void DownSample(int[] image, int w, int h, ref int[] result, int factor)
		{
			int tw = w / factor, th = h / factor, area = factor * factor;
			for (int ty = 0; ty < th; ty++)
			{
				for (int tx = 0; tx < tw; tx++)
				{
					long a = 0, r = 0, g = 0, b = 0;
					for (int y = ty * factor; y < (ty + 1) * factor; y++)
					{
						for (int x = tx * factor; x < (tx + 1) * factor; x++)
						{
							uint p = (uint)image[y * w + x];
							a += p >> 24;
							r += (p >> 16) & 0xFF;
							g += (p >> 8) & 0xFF;
							b += p & 0xFF;
						}
					}
					result[ty * tw + tx] = (int)((uint)(a / area) << 24 | (uint)(r / area) << 16 | (uint)(g / area) << 8 | (uint)(b / area));
				}
			}
		}

		public static void ARGBToGreyScale(int[] argb, ref byte[] grey)
		{
			for (int i = 0; i < argb.Length; i++)
			{
				int p = argb[i];
				grey[i] = (byte)((((p >> 16) & 0xFF) * 299 + ((p >> 8) & 0xFF) * 587 + (p & 0xFF) * 114) / 1000);
			}
		}

		public static void GrayToARGB(byte[] grey, ref int[] argb)
		{
			for (int i = 0; i < grey.Length; i++)
			{
				int v = grey[i];
				argb[i] = unchecked((int)0xFF000000) | v << 16 | v << 8 | v;
			}
		}

		/// <summary>
		/// Spreads the grey levels so that their cumulative histogram becomes a straight line.
		/// </summary>
		public static void HistogramEqualization(ref byte[] image)
		{
			var histogram = new int[256];
			foreach (byte v in image) histogram[v]++;
			var map = new byte[256];
			int cumulative = 0, first = 0;
			while (histogram[first] == 0 && first < 255) first++;
			int lowest = histogram[first];
			for (int v = 0; v < 256; v++)
			{
				cumulative += histogram[v];
				map[v] = image.Length == lowest ? (byte)v
					: (byte)Math.Round((cumulative - lowest) * 255.0 / (image.Length - lowest));
			}
			for (int i = 0; i < image.Length; i++) image[i] = map[image[i]];
		}

		/// <summary>
		/// Turns a w x h grey image a quarter clockwise into an h x w one, as the camera's landscape
		/// frame stands upright in portrait.
		/// </summary>
		public static byte[] HorizontalToVertical(byte[] image, int w, int h)
		{
			var result = new byte[w * h];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
					result[x * h + (h - 1 - y)] = image[y * w + x];
			return result;
		}

		/// <summary>
		/// Mirrors a w x h grey image about its horizontal axis: the first row becomes the last.
		/// </summary>
		public static byte[] FlipAlongHorizontal(byte[] image, int w, int h)
		{
			var result = new byte[w * h];
			for (int y = 0; y < h; y++)
				Array.Copy(image, y * w, result, (h - 1 - y) * w, w);
			return result;
		}
	}
}
