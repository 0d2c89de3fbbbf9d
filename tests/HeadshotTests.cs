/*
 * Tests the Headshot classes with xUnit: opens and the update notice that must outlive an
 * AppInfoManagement instance, which DirectionalFeedback cue is raised and when, the PitchFeedback
 * timer interval for each distance, and OpenCVFaceDetect on a 160x120 grayscale photo read from a
 * PGM file. Direction tests put each DirectionalFeedbackComplete event in a blocking queue and
 * wait on it with a timeout, so a cue that never comes fails the test instead of hanging it. Face
 * tests pass one byte per pixel, including a 320-pixel-wide image made of two copies side by side.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using Headshot;
using Headshot.FaceDetection;
using Microsoft.Phone.Controls;
using Xunit;

namespace HereTier.Tests
{
	public class AppInfoManagementTests
	{
		[Fact]
		public void OpensAndV3NoticeSurviveANewInstance()
		{
			// The finally deletes appInfo.xml even when an assert fails, so the next run starts
			// again from zero opens.
			try
			{
				var first = new AppInfoManagement();
				Assert.Equal(0, first.NumTimesOpened());
				first.AppOpened();
				first.AppOpened();
				first.V3Shown();

				// A second instance has to read back what the first one recorded: two opens and
				// the notice flag.
				var next = new AppInfoManagement();
				Assert.Equal(2, next.NumTimesOpened());
				Assert.True(next.AppInfo.V3UpdateShown);
			}
			finally
			{
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
					if (store.FileExists("appInfo.xml")) store.DeleteFile("appInfo.xml");
			}
		}
	}

	public class DirectionalFeedbackTests
	{
		/// <summary>
		/// xUnit builds a new instance of this class for each test, so every test gets its own
		/// feedback object and an empty queue.
		/// </summary>
		private readonly DirectionalFeedback _feedback = new DirectionalFeedback();
		private readonly BlockingCollection<Feedback> _cues = new BlockingCollection<Feedback>();

		public DirectionalFeedbackTests()
		{
			_feedback.DirectionalFeedbackComplete += (s, e) => _cues.Add(e.FeedbackType);
		}

		private Feedback NextCue(int withinMs)
		{
			Feedback cue;
			// TryTake returns false once the timeout passes with nothing queued, and the message
			// names the wait.
			Assert.True(_cues.TryTake(out cue, withinMs), "no cue within " + withinMs + " ms");
			return cue;
		}

		private static TimeSpan ClipLength(string file)
		{
			// 16-bit mono placeholders: the data follows a 44-byte header.
			var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sounds", file));
			// In this header the sample rate sits at byte 24, and each sample takes two bytes. A
			// 16044-byte file at 8000 Hz gives (16044 - 44) / 2 / 8000 = 1 s.
			int rate = BitConverter.ToInt32(bytes, 24);
			return TimeSpan.FromSeconds((bytes.Length - 44) / 2.0 / rate);
		}

		[Fact]
		public void EachDirectionPlaysTheClipOfItsName()
		{
			var clips = new[] { "left2.wav", "right2.wav", "up2.wav", "down2.wav", "perfect2.wav" };
			var cues = new[] { Feedback.LEFT, Feedback.RIGHT, Feedback.UP, Feedback.DOWN, Feedback.CENTER };
			for (int i = 0; i < cues.Length; i++)
				Assert.Equal(ClipLength(clips[i]).TotalMilliseconds, _feedback.DirectionSounds[(int)cues[i]].Duration.TotalMilliseconds, 1);
		}

		[Fact]
		public void FaceOffTheSightGetsItsDirectionAfterTheInterval()
		{
			// Frames keep coming, as from the camera; they do not push the cue back.
			var started = DateTime.Now;
			Feedback cue;
			do _feedback.FaceRecognitionFeedback(0, -120, 120, PageOrientation.Landscape);
			while (!_cues.TryTake(out cue, 100) && (DateTime.Now - started).TotalSeconds < 3);
			Assert.Equal(Feedback.UP, cue);
			// The cue arrives 0.9 to 2 s after the first frame, even though frames kept arriving
			// every 100 ms.
			Assert.InRange((DateTime.Now - started).TotalMilliseconds, 900, 2000);

			// LandscapeRight frames are mirrored, so a face to the left is told to go the other way.
			_feedback.FaceRecognitionFeedback(-100, 10, 100.5, PageOrientation.LandscapeRight);
			Assert.Equal(Feedback.LEFT, NextCue(3000));
			// The next frame, still centred, keeps the pending cue.
			_feedback.FaceRecognitionFeedback(30, 20, 36, PageOrientation.Landscape);
			_feedback.FaceRecognitionFeedback(30, 20, 36, PageOrientation.Landscape);
			Assert.Equal(Feedback.CENTER, NextCue(1000));
			// Once spoken, a face centred again (the next photo) is told so again.
			_feedback.FaceRecognitionFeedback(30, 20, 36, PageOrientation.Landscape);
			Assert.Equal(Feedback.CENTER, NextCue(1000));
		}

		[Fact]
		public void LostFaceGetsCantSeeThenThereYouAre()
		{
			// All three values at -1 stand for a frame with no face.
			_feedback.FaceRecognitionFeedback(-1, -1, -1, PageOrientation.Landscape);
			Assert.Equal(Feedback.CANTSEE, NextCue(4000));
			_feedback.FaceRecognitionFeedback(200, 0, 200, PageOrientation.Landscape);
			Assert.Equal(Feedback.THEREYOUARE, NextCue(1000));
		}

		[Fact]
		public void MutedGivesNoCue()
		{
			_feedback.Muted = true;
			_feedback.FaceRecognitionFeedback(10, 10, 14, PageOrientation.Landscape);
			Feedback cue;
			// Nothing may arrive within half a second while muted.
			Assert.False(_cues.TryTake(out cue, 500));
			_feedback.Stop();
		}
	}

	public class PitchFeedbackTests
	{
		[Fact]
		public void IntervalFollowsTheDistanceSteps()
		{
			var pitch = new PitchFeedback();
			// Select is lazy, so each FaceRecognitionFeedback call runs only when Assert.Equal
			// enumerates it. Each interval is therefore read right after its own call.
			var intervals = new[] { 0.0, 74, 80, 150, 240, 300 }.Select(distance =>
			{
				pitch.FaceRecognitionFeedback(distance, 300);
				return pitch.AudioFeedbackTimer.Interval.TotalMilliseconds;
			});
			// Distances 0 and 74 give 10 ms, and each later step adds 250 ms, up to 1010 ms at
			// 300.
			Assert.Equal(new[] { 10.0, 10, 260, 510, 760, 1010 }, intervals);
		}
	}

	public class OpenCVFaceDetectTests
	{
		private static byte[] Astronaut()
		{
			// Binary PGM: "P5", width, height and maximum, each followed by white space, then the pixels.
			var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "astronaut-160x120.pgm"));
			int offset = 0;
			// Counts each switch from non-space to white space. For "P5\n160 120\n255\n" the
			// fourth switch is at byte 14, and the loop ends with offset 15. Byte 0 is 'P', so
			// bytes[-1] is never read.
			for (int fields = 0; fields < 4; offset++)
				if (char.IsWhiteSpace((char)bytes[offset]) && !char.IsWhiteSpace((char)bytes[offset - 1])) fields++;
			Assert.Equal("P5", Encoding.ASCII.GetString(bytes, 0, 2));
			return bytes.Skip(offset).Take(160 * 120).ToArray();
		}

		[Fact]
		public void FindsTheAstronautsFace()
		{
			var face = Assert.Single(new OpenCVFaceDetect().FindFaces(Astronaut(), 160, 120, true, false));
			Assert.InRange(face.X, 40, 60);
			Assert.InRange(face.Y, 20, 40);
			Assert.InRange(face.Width, 30, 50);
		}

		[Fact]
		public void MissesKeepThePreviousFacesForThreeFramesUnlessReset()
		{
			var detector = new OpenCVFaceDetect();
			var blank = new byte[160 * 120];
			Assert.Single(detector.FindFaces(Astronaut(), 160, 120, true, false));
			// Three blank frames still return the earlier face. The fourth returns nothing.
			for (int i = 0; i < 3; i++)
				Assert.Single(detector.FindFaces(blank, 160, 120, true, false));
			Assert.Empty(detector.FindFaces(blank, 160, 120, true, false));

			Assert.Single(detector.FindFaces(Astronaut(), 160, 120, true, false));
			detector.Reset();
			// After Reset a blank frame is empty at once.
			Assert.Empty(detector.FindFaces(blank, 160, 120, true, false));
		}

		[Fact]
		public void MultipleFacesGivesBothOfTwo()
		{
			var single = Astronaut();
			var tiled = new byte[320 * 120];
			for (int y = 0; y < 120; y++)
			{
				// Row y of the photo goes to bytes y*320 and y*320+160, which puts two copies side
				// by side.
				Array.Copy(single, y * 160, tiled, y * 320, 160);
				Array.Copy(single, y * 160, tiled, y * 320 + 160, 160);
			}
			var detector = new OpenCVFaceDetect();
			var both = detector.FindFaces((byte[])tiled.Clone(), 320, 120, true, true).OrderBy(f => f.X).ToList();
			Assert.Equal(2, both.Count);
			// The two faces lie about one tile width (160 px) apart. With the last argument false,
			// the next call returns only one face.
			Assert.InRange(both[1].X - both[0].X, 150, 170);
			Assert.Single(detector.FindFaces((byte[])tiled.Clone(), 320, 120, true, false));
			Assert.Equal(2, detector.FindFacesDownSample((byte[])tiled.Clone(), 320, 120, true, true).Count);
		}
	}
}
