/*
 * Exercises the ad library's support code against a local HTTP server and the isolated store.
 * ResourceManager fetches, caches and persists named resources; DownloadHelper follows redirects
 * and reports failed connections; StatisticsCache stores timestamps on disk and derives latencies
 * from them; XamlActions orders and splits an element's actions. Downloads finish on other
 * threads, so each test waits on an event with a timeout. Tests that write google.cache or
 * google.statistics delete those files afterwards, so later runs start empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Google.SolsaRo.Ads.WindowsPhone7.Support;
using Google.SolsaRo.Ads.WindowsPhone7.WPF;
using Xunit;

namespace HereTier.Tests
{
	public sealed class ResourceManagerTests : IDisposable
	{
		/// <summary>
		/// Blocks for up to ten seconds until SetResource's callback fires, then returns what the
		/// callback was given: null when nothing could be fetched or cached.
		/// </summary>
		private static ResourceManager.Resource Set(string name, Uri location, TimeSpan timeToLive)
		{
			ResourceManager.Resource result = null;
			var done = new ManualResetEventSlim();
			ResourceManager.SetResource(name, location, timeToLive, false, r => { result = r; done.Set(); });
			Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
			return result;
		}

		[Fact]
		public void DownloadedResourceIsServedCachedAndPersisted()
		{
			int version = 0;
			// Every path other than /missing gets a body with a fresh counter, so the number in
			// the text shows which fetch produced the copy being served.
			using (var server = new LocalServer(path => path == "/missing"
				? new LocalServer.Reply { Status = 404, Body = "gone" }
				: new LocalServer.Reply { Body = "script " + Interlocked.Increment(ref version) }))
			{
				var location = new Uri(server.Root + "a.js");
				var hour = TimeSpan.FromHours(1);

				Assert.Equal("script 1", Set("test.script", location, hour).ToString());
				Assert.Equal("script 1", ResourceManager.GetResource("test.script").ToString());
				// For each entry, the cache file holds the name, then the content as a 32-bit
				// length followed by UTF-8 bytes, then the location as a string, then the
				// time-to-live as ticks.
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
				using (var file = store.OpenFile("google.cache", FileMode.Open))
				using (var reader = new BinaryReader(file))
				{
					Assert.Equal("test.script", reader.ReadString());
					Assert.Equal("script 1", Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
					Assert.Equal(location.ToString(), reader.ReadString());
					Assert.Equal(hour.Ticks, reader.ReadInt64());
				}

				// Same location and time-to-live: the cached copy, no new request.
				Assert.Equal("script 1", Set("test.script", location, hour).ToString());
				// Counting server hits, not just comparing text, proves that the second Set made
				// no request: two calls, one hit.
				Assert.Equal(1, server.HitsOf("/a.js"));

				// Another time-to-live or another location: fetched again.
				Assert.Equal("script 2", Set("test.script", location, TimeSpan.FromHours(2)).ToString());
				// The time-to-live is the same two hours as in the previous call, so "script 3"
				// shows that the change of location alone forced a fetch.
				Assert.Equal("script 3", Set("test.script", new Uri(server.Root + "b.js"), TimeSpan.FromHours(2)).ToString());

				// A failed answer keeps the previous copy.
				Assert.Equal("script 3", Set("test.script", new Uri(server.Root + "missing"), hour).ToString());
				Assert.Equal("script 3", ResourceManager.GetResource("test.script").ToString());
				// With no earlier copy under this name, a failed fetch leaves nothing, so the
				// callback gets null.
				Assert.Null(Set("test.absent", new Uri(server.Root + "missing"), hour));
				// So does a location that gives no answer at all.
				Assert.Equal("script 3", Set("test.script", new Uri(LocalServer.FreeRoot()), hour).ToString());
			}
		}

		[Fact]
		public void EveryEmbeddedNameTheCodeLoadsIsThere()
		{
			foreach (var name in new[] { "engine.initial.scriptbed", "engine.initial.test-banner", "engine.initial.test-help",
				"browser.meta.toolbar", "browser.html.toolbar", "browser.html.contextmenu", "browser.images.winmo7_menu_small.png" })
				Assert.True(ResourceManager.GetResource(name) != null, name + " is missing");
			// The banner template must keep its {0} placeholder, since the text is formatted
			// before use.
			Assert.Contains("{0}", ResourceManager.GetResource("engine.initial.test-banner").ToString());

			var toolbar = XDocument.Parse(ResourceManager.GetResource("browser.meta.toolbar").ToString()).Root;
			var icons = toolbar.Elements("primary").Select(e => (string)e.Attribute("icon")).ToList();
			Assert.NotEmpty(icons);
			foreach (var icon in icons)
				Assert.True(ResourceManager.GetResource(icon) != null, icon + " is missing");
			var states = toolbar.Elements().Select(e => (string)e.Attribute("state"));
			// The first argument is the expected superset, so each of the four states must appear
			// on some toolbar element; other elements may carry other states or none.
			Assert.Subset(new HashSet<string>(states), new HashSet<string> { "back", "forward", "reload", "stop" });
		}

		/// <summary>
		/// xUnit creates and disposes a new instance for each test, so every test here ends by
		/// removing the cache file.
		/// </summary>
		public void Dispose()
		{
			using (var store = IsolatedStorageFile.GetUserStoreForApplication())
				if (store.FileExists("google.cache")) store.DeleteFile("google.cache");
		}
	}

	public class DownloadHelperTests
	{
		/// <summary>
		/// Records every handler call with a copy of its headers. After the first call it waits 300
		/// ms more, so a late extra call would still be counted.
		/// </summary>
		private static List<Tuple<HttpStatusCode, Dictionary<string, string>>> Download(string url)
		{
			var calls = new List<Tuple<HttpStatusCode, Dictionary<string, string>>>();
			var handled = new ManualResetEventSlim();
			DownloadHelper.DownloadUrl(url, true, (response, headers) =>
			{
				lock (calls) calls.Add(Tuple.Create(response.StatusCode, new Dictionary<string, string>(headers)));
				handled.Set();
			});
			Assert.True(handled.Wait(TimeSpan.FromSeconds(10)));
			// Any further call would come from a hop that should not have been made.
			Thread.Sleep(300);
			lock (calls) return calls.ToList();
		}

		[Fact]
		public void RedirectChainReachesHandlerOnceWithEveryHopsHeaders()
		{
			LocalServer server = null;
			using (server = new LocalServer(path =>
			{
				switch (path)
				{
					// The first hop redirects to an absolute location and the second to a relative
					// one, so both forms must resolve. Each hop adds a header that must reach the
					// single handler call.
					case "/first": return new LocalServer.Reply { Status = 302, Headers = new[] { "Location", server.Root + "second", "X-First", "1" } };
					case "/second": return new LocalServer.Reply { Status = 301, Headers = new[] { "Location", "last", "X-Second", "2" } };
					default: return new LocalServer.Reply { Body = "ad", Headers = new[] { "X-Afma-Refresh-Rate", "60" } };
				}
			}))
			{
				var calls = Download(server.Root + "first");

				var call = Assert.Single(calls);
				Assert.Equal(HttpStatusCode.OK, call.Item1);
				Assert.Equal("1", call.Item2["X-First"]);
				Assert.Equal("2", call.Item2["X-Second"]);
				Assert.Equal("60", call.Item2["X-Afma-Refresh-Rate"]);
			}
		}

		[Fact]
		public void RefusedConnectionReachesHandlerWithoutResponseAndFreesBlockingCaller()
		{
			var handled = new ManualResetEventSlim();
			HttpWebResponse seen = null;
			// DownloadUrl is expected to block its caller here, so it runs on its own thread; Join
			// shows that it returned after the connection failed.
			var download = new Thread(() =>
				DownloadHelper.DownloadUrl(LocalServer.FreeRoot(), true, response => { seen = response; handled.Set(); }));
			download.IsBackground = true;
			download.Start();

			Assert.True(download.Join(TimeSpan.FromSeconds(10)), "the blocking caller did not resume");
			Assert.True(handled.Wait(TimeSpan.FromSeconds(1)));
			// A refused connection still reaches the handler, with a null response.
			Assert.Null(seen);
		}

		[Fact]
		public void RedirectLoopStopsAfterTenHops()
		{
			LocalServer server = null;
			using (server = new LocalServer(path => new LocalServer.Reply { Status = 302, Headers = new[] { "Location", server.Root + "loop" } }))
			{
				var calls = Download(server.Root + "loop");

				Assert.Equal(HttpStatusCode.Found, Assert.Single(calls).Item1);
				// Eleven hits are the first request plus ten redirects followed; the last 302 goes
				// to the handler as is.
				Assert.Equal(11, server.HitsOf("/loop"));
			}
		}
	}

	public class StatisticsCacheTests
	{
		[Fact]
		public void StampsArePersistedAndGiveLatencies()
		{
			var request = new DateTime(2026, 12, 14, 10, 0, 0);
			try
			{
				StatisticsCache.ClearStatistics();
				// Worked numbers: loaded 1250 ms after the request gives a request latency of 1250
				// ms, and a breakout 5 s after the request gives a click breakout of 5 s.
				StatisticsCache.BannerAdRequest = request;
				StatisticsCache.BannerAdLoaded = request.AddMilliseconds(1250);
				StatisticsCache.LandingPageBreakout = request.AddSeconds(5);

				Assert.Equal(TimeSpan.FromMilliseconds(1250), StatisticsCache.PriorRequestLatency);
				Assert.Equal(TimeSpan.FromSeconds(5), StatisticsCache.PriorClickBreakOut);
				// No click stamp: every latency that needs it is missing.
				Assert.Null(StatisticsCache.PriorPreClickLatency);
				Assert.Null(StatisticsCache.PriorClickLatency);
				Assert.Null(StatisticsCache.PriorClickString);

				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
				using (var file = store.OpenFile("google.statistics", FileMode.Open))
				using (var reader = new BinaryReader(file))
				{
					// The file starts with a string, empty here because no click string was
					// stored. Seven stamps follow as ticks, with -1 for any stamp not set:
					// request, loaded, four unset, then breakout.
					Assert.Equal("", reader.ReadString());
					var ticks = Enumerable.Range(0, 7).Select(i => reader.ReadInt64()).ToArray();
					Assert.Equal(new[] { request.Ticks, request.AddMilliseconds(1250).Ticks, -1, -1, -1, -1, request.AddSeconds(5).Ticks }, ticks);
				}
			}
			finally
			{
				// The statistics are static, so they are cleared in finally as well; otherwise
				// they would carry into other tests.
				StatisticsCache.ClearStatistics();
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
					if (store.FileExists("google.statistics")) store.DeleteFile("google.statistics");
			}
		}
	}

	public class XamlActionsTests
	{
		[Fact]
		public void ActionsComeSingleOrAsTrimmedListsInKindOrder()
		{
			var element = new DependencyObject();
			XamlActions.SetTouchFinished(element, "gmsg://mobileads.google.com/touchEnd");
			XamlActions.SetScript(element, "[ start() , track('a') ]");
			XamlActions.SetClick(element, "gmsg://mobileads.google.com/open?a=browser");
			// An unclosed bracket does not make a list, so this text is kept whole as one action.
			XamlActions.SetTouchStarted(element, "[only");

			// The setters ran in a different order from the expected result, so the result shows
			// GetAllActions sorting by kind. The bracketed script is split at its comma into two
			// trimmed entries.
			var actions = XamlActions.GetAllActions(element).Select(a => a.ActionType + " " + a.Message);

			Assert.Equal(new[]
			{
				"Click gmsg://mobileads.google.com/open?a=browser",
				"Script start()",
				"Script track('a')",
				"TouchStarted [only",
				"TouchFinished gmsg://mobileads.google.com/touchEnd"
			}, actions);
		}
	}
}
