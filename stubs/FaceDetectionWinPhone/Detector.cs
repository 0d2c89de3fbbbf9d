// Replacement of the face detection library that Headshot calls (outside code, served by no
// registry), written from its callers: a Viola-Jones pass of an OpenCV Haar cascade (the XML that
// OpenCV's traincascade writes) over an ARGB frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace FaceDetectionWinPhone
{
	public class Detector
	{
		private struct WeightedRect
		{
			public int X, Y, Width, Height;
			public double Weight;
		}

		private class Node
		{
			public int Left, Right, Feature;
			public double Threshold;
		}

		private class Stage
		{
			public double Threshold;
			public List<Node[]> Trees = new List<Node[]>();
			public List<double[]> Leaves = new List<double[]>();
		}

		private readonly int _windowWidth;
		private readonly int _windowHeight;
		private readonly List<Stage> _stages = new List<Stage>();
		private readonly List<WeightedRect[]> _features = new List<WeightedRect[]>();

		public Detector(XDocument cascade)
		{
			XElement root = cascade.Root.Elements().First();
			_windowWidth = (int)root.Element("width");
			_windowHeight = (int)root.Element("height");
			foreach (XElement stage in root.Element("stages").Elements())
			{
				var s = new Stage { Threshold = (double)stage.Element("stageThreshold") };
				foreach (XElement weak in stage.Element("weakClassifiers").Elements())
				{
					double[] nodes = Numbers(weak.Element("internalNodes"));
					var tree = new Node[nodes.Length / 4];
					for (int i = 0; i < tree.Length; i++)
						tree[i] = new Node { Left = (int)nodes[4 * i], Right = (int)nodes[4 * i + 1], Feature = (int)nodes[4 * i + 2], Threshold = nodes[4 * i + 3] };
					s.Trees.Add(tree);
					s.Leaves.Add(Numbers(weak.Element("leafValues")));
				}
				_stages.Add(s);
			}
			foreach (XElement feature in root.Element("features").Elements())
			{
				_features.Add(feature.Element("rects").Elements().Select(r =>
				{
					double[] v = Numbers(r);
					return new WeightedRect { X = (int)v[0], Y = (int)v[1], Width = (int)v[2], Height = (int)v[3], Weight = v[4] };
				}).ToArray());
			}
		}

		private static double[] Numbers(XElement element)
		{
			return element.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
				.Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
		}

		/// <summary>
		/// Looks for faces in a w x h ARGB frame. Windows start at baseScale times the cascade's
		/// window and grow by scaleIncrement; they move by stepIncrement of their size. Overlapping
		/// hits are merged into one face, which needs minNeighbours hits. Without findMultiple only
		/// the largest face is returned. Canny pruning is not done here.
		/// </summary>
		public List<Rectangle> getFaces(int[] argb, int width, int height, float baseScale, float scaleIncrement, float stepIncrement, int minNeighbours, bool doCannyPruning, bool findMultiple)
		{
			var grey = new byte[argb.Length];
			Utils.ARGBToGreyScale(argb, ref grey);
			var hits = new List<Rectangle>();
			for (double scale = baseScale; _windowWidth * scale <= width && _windowHeight * scale <= height; scale *= scaleIncrement)
			{
				// The frame is shrunk to the cascade's scale, so each window is the cascade's own size.
				int sw = (int)(width / scale), sh = (int)(height / scale);
				var sum = new double[(sw + 1) * (sh + 1)];
				var squares = new double[(sw + 1) * (sh + 1)];
				Integrate(Resize(grey, width, height, sw, sh), sw, sh, sum, squares);
				int step = Math.Max(1, (int)Math.Round(Math.Min(_windowWidth, _windowHeight) * stepIncrement));
				for (int y = 0; y + _windowHeight <= sh; y += step)
				{
					for (int x = 0; x + _windowWidth <= sw; x += step)
					{
						if (Passes(sum, squares, sw + 1, x, y))
							hits.Add(new Rectangle { X = x * scale, Y = y * scale, Width = _windowWidth * scale, Height = _windowHeight * scale });
					}
				}
			}
			List<Rectangle> faces = Group(hits, minNeighbours);
			if (!findMultiple && faces.Count > 1)
				faces = new List<Rectangle> { faces.OrderByDescending(f => f.Width * f.Height).First() };
			return faces;
		}

		private static byte[] Resize(byte[] image, int w, int h, int tw, int th)
		{
			var result = new byte[tw * th];
			double fx = (double)w / tw, fy = (double)h / th;
			for (int y = 0; y < th; y++)
			{
				double sy = Math.Max(0, Math.Min(h - 1, (y + 0.5) * fy - 0.5));
				int y0 = (int)sy, y1 = Math.Min(y0 + 1, h - 1);
				double ay = sy - y0;
				for (int x = 0; x < tw; x++)
				{
					double sx = Math.Max(0, Math.Min(w - 1, (x + 0.5) * fx - 0.5));
					int x0 = (int)sx, x1 = Math.Min(x0 + 1, w - 1);
					double ax = sx - x0;
					double top = image[y0 * w + x0] * (1 - ax) + image[y0 * w + x1] * ax;
					double bottom = image[y1 * w + x0] * (1 - ax) + image[y1 * w + x1] * ax;
					result[y * tw + x] = (byte)Math.Round(top * (1 - ay) + bottom * ay);
				}
			}
			return result;
		}

		private static void Integrate(byte[] image, int w, int h, double[] sum, double[] squares)
		{
			int stride = w + 1;
			for (int y = 0; y < h; y++)
			{
				double row = 0, rowSquares = 0;
				for (int x = 0; x < w; x++)
				{
					double v = image[y * w + x];
					row += v;
					rowSquares += v * v;
					sum[(y + 1) * stride + x + 1] = sum[y * stride + x + 1] + row;
					squares[(y + 1) * stride + x + 1] = squares[y * stride + x + 1] + rowSquares;
				}
			}
		}

		private static double Area(double[] table, int stride, int x, int y, int w, int h)
		{
			return table[(y + h) * stride + x + w] - table[y * stride + x + w] - table[(y + h) * stride + x] + table[y * stride + x];
		}

		private bool Passes(double[] sum, double[] squares, int stride, int x, int y)
		{
			// Features are divided by the window's standard deviation (times its area), taken inside a
			// one-pixel border, so lighting and contrast do not change the answer.
			int nw = _windowWidth - 2, nh = _windowHeight - 2;
			double s = Area(sum, stride, x + 1, y + 1, nw, nh);
			double norm = nw * nh * Area(squares, stride, x + 1, y + 1, nw, nh) - s * s;
			norm = norm > 0 ? Math.Sqrt(norm) : 1;
			foreach (Stage stage in _stages)
			{
				double stageSum = 0;
				for (int t = 0; t < stage.Trees.Count; t++)
				{
					Node[] tree = stage.Trees[t];
					int index = 0;
					while (true)
					{
						Node node = tree[index];
						double value = 0;
						foreach (WeightedRect r in _features[node.Feature])
							value += r.Weight * Area(sum, stride, x + r.X, y + r.Y, r.Width, r.Height);
						int next = value / norm < node.Threshold ? node.Left : node.Right;
						// Leaves are numbered as zero or below, inner nodes above zero.
						if (next <= 0)
						{
							stageSum += stage.Leaves[t][-next];
							break;
						}
						index = next;
					}
				}
				if (stageSum < stage.Threshold) return false;
			}
			return true;
		}

		/// <summary>
		/// Puts hits whose sides lie within a fifth of their size of each other into one group, and
		/// returns the mean rectangle of each group that has at least minNeighbours hits.
		/// </summary>
		private static List<Rectangle> Group(List<Rectangle> hits, int minNeighbours)
		{
			var label = Enumerable.Range(0, hits.Count).ToArray();
			Func<int, int> find = null;
			find = i => label[i] == i ? i : (label[i] = find(label[i]));
			for (int i = 0; i < hits.Count; i++)
			{
				for (int j = i + 1; j < hits.Count; j++)
				{
					Rectangle a = hits[i], b = hits[j];
					double delta = 0.2 * (Math.Min(a.Width, b.Width) + Math.Min(a.Height, b.Height)) / 2;
					if (Math.Abs(a.X - b.X) <= delta && Math.Abs(a.Y - b.Y) <= delta
						&& Math.Abs(a.X + a.Width - b.X - b.Width) <= delta && Math.Abs(a.Y + a.Height - b.Y - b.Height) <= delta)
						label[find(i)] = find(j);
				}
			}
			return hits.Select((r, i) => new { r, group = find(i) })
				.GroupBy(h => h.group)
				.Where(g => g.Count() >= minNeighbours)
				.Select(g => new Rectangle
				{
					X = g.Average(h => h.r.X),
					Y = g.Average(h => h.r.Y),
					Width = g.Average(h => h.r.Width),
					Height = g.Average(h => h.r.Height)
				}).ToList();
		}
	}
}
