/*
 * Keeps timestamps of one ad's lifecycle (request, load, click, landing-page redirect, load,
 * dismiss, breakout) plus a click string in static fields, and derives latencies from pairs of
 * them. Every setter stores its value and then rewrites the whole set to one isolated-storage
 * file, and the static constructor reads that file back before first use. The file holds the
 * string followed by seven Int64 tick counts, so the write order in SaveStatistics and the read
 * order in the static constructor must stay identical.
 */
using System;

namespace Google.SolsaRo.Ads.WindowsPhone7.Support
{
    // ////////////////////////////////////////////////////////////////////
    //
    // StatisticsCache
    //
    // ////////////////////////////////////////////////////////////////////
    internal static class StatisticsCache
    {
        /// <summary>
        /// The static constructor reads this file, and every save replaces it entirely.
        /// </summary>
        private const string STATISTICS_FILE_NAME = "google.statistics";

        /// <summary>
        /// Serializes saving, clearing and loading. A setter's field assignment happens before
        /// SaveStatistics and outside this lock; only the file write is guarded.
        /// </summary>
        private static object _StatisticsLock = new object();
        /// <summary>
        /// Null means the event has not been recorded. Each latency property returns null unless
        /// both of its ends are set, e.g. request 10:00:00.0 and loaded 10:00:01.5 give a
        /// PriorRequestLatency of 1.5 s.
        /// </summary>
        private static DateTime? _BannerAdRequest;
        private static DateTime? _BannerAdLoaded;
        private static DateTime? _BannerAdClick;
        private static DateTime? _LandingPageRedirect;
        private static DateTime? _LandingPageLoaded;
        private static DateTime? _LandingPageDismiss;
        private static DateTime? _LandingPageBreakout;
        /// <summary>
        /// The getter turns "" into null, and saving writes null as "", so after a reload both null
        /// and empty read back as null.
        /// </summary>
        private static string _PriorClickString;

        // Banner Ad Request
        public static DateTime? BannerAdRequest { get { return _BannerAdRequest; } set { _BannerAdRequest = value; SaveStatistics(); } }

        // Banner Ad Loaded
        public static DateTime? BannerAdLoaded { get { return _BannerAdLoaded; } set { _BannerAdLoaded = value; SaveStatistics(); } }

        // Banner Ad Click
        public static DateTime? BannerAdClick { get { return _BannerAdClick; } set { _BannerAdClick = value; SaveStatistics(); } }

        // Landing Page Redirect
        public static DateTime? LandingPageRedirect { get { return _LandingPageRedirect; } set { _LandingPageRedirect = value; SaveStatistics(); } }

        // Landing Page Loaded
        public static DateTime? LandingPageLoaded { get { return _LandingPageLoaded; } set { _LandingPageLoaded = value; SaveStatistics(); } }

        // Landing Page Dismiss
        public static DateTime? LandingPageDismiss { get { return _LandingPageDismiss; } set { _LandingPageDismiss = value; SaveStatistics(); } }

        // Landing Breakout
        public static DateTime? LandingPageBreakout { get { return _LandingPageBreakout; } set { _LandingPageBreakout = value; SaveStatistics(); } }

        // Prior Click String
        public static String PriorClickString { get { return _PriorClickString != "" ? _PriorClickString : null; } set { _PriorClickString = value; SaveStatistics(); } }

        // Request Latency
        public static TimeSpan? PriorRequestLatency { get { return BannerAdRequest != null && BannerAdLoaded != null ? (BannerAdLoaded.Value).Subtract(BannerAdRequest.Value) : null as TimeSpan?; } }

        // Preclick Latency
        public static TimeSpan? PriorPreClickLatency { get { return BannerAdLoaded != null && BannerAdClick != null ? (BannerAdClick.Value).Subtract(BannerAdLoaded.Value) : null as TimeSpan?; } }

        // Process Click Request to Browser Redirect
        public static TimeSpan? PriorClickRedirectLatency { get { return BannerAdClick != null && LandingPageRedirect != null ? (LandingPageRedirect.Value).Subtract(BannerAdClick.Value) : null as TimeSpan?; } }

        // Landing Page Load
        public static TimeSpan? PriorLandingPageLoad { get { return LandingPageRedirect != null && LandingPageLoaded != null ? (LandingPageLoaded.Value).Subtract(LandingPageRedirect.Value) : null as TimeSpan?; } }

        // Landing Page Visit Duration
        public static TimeSpan? PriorLandingPageDuration { get { return LandingPageLoaded != null && LandingPageDismiss != null ? (LandingPageDismiss.Value).Subtract(LandingPageLoaded.Value) : null as TimeSpan?; } }

        // Click Latency
        public static TimeSpan? PriorClickLatency { get { return BannerAdClick != null && LandingPageDismiss != null ? (LandingPageDismiss.Value).Subtract(BannerAdClick.Value) : null as TimeSpan?; } }
        
        // Latency for the click breaking from the application
        public static TimeSpan? PriorClickBreakOut { get { return BannerAdRequest != null && LandingPageBreakout != null ? (LandingPageBreakout.Value).Subtract(BannerAdRequest.Value) : null as TimeSpan?; } }

        // Save Statistics
        private static void SaveStatistics()
        {
            // Every setter calls this, so setting several timestamps in a row rewrites the file
            // once per assignment.
            lock (_StatisticsLock)
            {
                // FileMode.Create truncates an existing file, so each save holds only the current
                // eight values.
                using (var IsolatedStorageFile = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                using (var IsolatedStorageFileStream = new System.IO.IsolatedStorage.IsolatedStorageFileStream(STATISTICS_FILE_NAME, System.IO.FileMode.Create, IsolatedStorageFile))
                using (var BinaryWriter = new System.IO.BinaryWriter(IsolatedStorageFileStream))
                {
                    // The string comes first because the loader's first call is ReadString.
                    BinaryWriter.Write(_PriorClickString ?? "");
                    // A missing timestamp is stored as -1. The loader accepts only ticks above
                    // zero, so -1 and a DateTime.MinValue (0 ticks) both load as null.
                    BinaryWriter.Write(_BannerAdRequest.HasValue ? _BannerAdRequest.Value.Ticks : -1);
                    BinaryWriter.Write(_BannerAdLoaded.HasValue ? _BannerAdLoaded.Value.Ticks : -1);
                    BinaryWriter.Write(_BannerAdClick.HasValue ? _BannerAdClick.Value.Ticks : -1);
                    BinaryWriter.Write(_LandingPageRedirect.HasValue ? _LandingPageRedirect.Value.Ticks : -1);
                    BinaryWriter.Write(_LandingPageLoaded.HasValue ? _LandingPageLoaded.Value.Ticks : -1);
                    BinaryWriter.Write(_LandingPageDismiss.HasValue ? _LandingPageDismiss.Value.Ticks : -1);
                    BinaryWriter.Write(_LandingPageBreakout.HasValue ? _LandingPageBreakout.Value.Ticks : -1);
                    BinaryWriter.Flush();
                    BinaryWriter.Close();
                }
            }
        }

        // Clear Statistics
        public static void ClearStatistics()
        {
            // Resets memory only and does not call SaveStatistics, so the file keeps the old
            // values until the next setter writes, which then stores -1 for every cleared field.
            lock (_StatisticsLock)
            {
                _PriorClickString = null;
                _BannerAdRequest = null;
                _BannerAdLoaded = null;
                _BannerAdClick = null;
                _LandingPageRedirect = null;
                _LandingPageLoaded = null;
                _LandingPageDismiss = null;
                _LandingPageBreakout = null;
            }
        }
        
        // Static Constructor
        static StatisticsCache()
        {
            // Runs once, before the first member access. The nested lock taken inside
            // ClearStatistics is allowed because Monitor locks are reentrant on the same thread.
            lock (_StatisticsLock)
            {
                // Initialize Statistics
                ClearStatistics();
                // The empty catch keeps defaults in place on any storage or read error, since an
                // exception leaving a static constructor would make the whole type unusable.
                try
                {
                    using (var IsolatedStorageFile = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // Load Statistics
                        if (IsolatedStorageFile.FileExists(STATISTICS_FILE_NAME))
                        {
                            using (var IsolatedStorageFileStream = new System.IO.IsolatedStorage.IsolatedStorageFileStream(STATISTICS_FILE_NAME, System.IO.FileMode.Open, IsolatedStorageFile))
                            using (var BinaryReader = new System.IO.BinaryReader(IsolatedStorageFileStream))
                            {
                                // The string is assigned before the tick reads, so a file cut
                                // short after it leaves the string loaded but every timestamp
                                // still null.
                                _PriorClickString = BinaryReader.ReadString();
                                // The ticks go into locals first and are assigned only after all
                                // seven reads succeed, so a partial read sets no timestamp.
                                long BannerAdRequestTicks = BinaryReader.ReadInt64();
                                long BannerAdLoadedTicks = BinaryReader.ReadInt64();
                                long BannerAdClickTicks = BinaryReader.ReadInt64();
                                long LandingPageRedirectTicks = BinaryReader.ReadInt64();
                                long LandingPageLoadedTicks = BinaryReader.ReadInt64();
                                long LandingPageDismissTicks = BinaryReader.ReadInt64();
                                long LandingPageBreakoutTicks = BinaryReader.ReadInt64();
                                // The "> 0" check turns the -1 written for a null back into null,
                                // leaving the cleared value in place.
                                if (BannerAdRequestTicks > 0) _BannerAdRequest = new DateTime(BannerAdRequestTicks);
                                if (BannerAdLoadedTicks > 0) _BannerAdLoaded = new DateTime(BannerAdLoadedTicks);
                                if (BannerAdClickTicks > 0) _BannerAdClick = new DateTime(BannerAdClickTicks);
                                if (LandingPageRedirectTicks > 0) _LandingPageRedirect = new DateTime(LandingPageRedirectTicks);
                                if (LandingPageLoadedTicks > 0) _LandingPageLoaded = new DateTime(LandingPageLoadedTicks);
                                if (LandingPageDismissTicks > 0) _LandingPageDismiss = new DateTime(LandingPageDismissTicks);
                                if (LandingPageBreakoutTicks > 0) _LandingPageBreakout = new DateTime(LandingPageBreakoutTicks);
                                BinaryReader.Close();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
