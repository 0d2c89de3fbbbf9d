/*
 * Keeps a lock-guarded, in-memory map from names to resource bytes. The static constructor fills
 * it first from embedded assembly resources and then from a binary cache file in isolated storage,
 * so cached entries replace embedded ones that have the same name. SetResource downloads a URL and
 * stores the bytes with their location, time-to-live and expiry. It then rewrites the whole cache
 * file and passes the result to an optional callback. GetResource and RemoveResource read or drop
 * entries. Only entries that have a Location are persisted; embedded ones are rebuilt from the
 * assembly on each start, and cached entries past their expiry are downloaded again during static
 * construction.
 */
namespace Google.SolsaRo.Ads.WindowsPhone7.Support
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Reflection;

    internal static class ResourceManager
    {
        /// <summary>
        /// Embedded resources are keyed by name with this prefix removed, so
        /// "Google.SolsaRo.Ads.WindowsPhone7.res.ad.js" becomes "ad.js".
        /// </summary>
        private const string RESOURCE_NAME_BASE = "Google.SolsaRo.Ads.WindowsPhone7.res.";

        /// <summary>
        /// Guards every access to _Resources, including the one made inside the download callback.
        /// </summary>
        private static readonly object _ResourceLock = new object();

        /// <summary>
        /// Embedded entries are keyed by their shortened name, and cached entries by the name
        /// stored in the file.
        /// </summary>
        private static readonly Dictionary<string, Resource> _Resources = new Dictionary
            <string, Resource>();

        static ResourceManager()
        {
            // Any exception stops the rest of the loading, but entries already read stay in the
            // map.
            try
            {
                foreach (
                    var name in
                        Assembly.GetExecutingAssembly().GetManifestResourceNames()
                            .Where(n => n.StartsWith(RESOURCE_NAME_BASE)))
                {
                    var newName = name.Substring(RESOURCE_NAME_BASE.Length);

                    byte[] resourceContents = null;
                    using (
                        var reader = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                    {
                        resourceContents = new byte[reader.Length];
                        reader.Read(resourceContents, 0, resourceContents.Length);
                    }

                    _Resources[newName] = new Resource(newName, resourceContents);
                }

                // Each cache record holds a string name, an Int32 length, that many bytes, a
                // string location, and Int64 tick counts for time-to-live and expiry;
                // SaveResources writes the same order. OpenOrCreate means a missing file gives an
                // empty stream and no records.
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (var stream = new IsolatedStorageFileStream("google.cache", FileMode.OpenOrCreate, store))
                    {
                        using (var reader = new BinaryReader(stream))
                        {
                            // PeekChar returns -1 at the end of the stream, which ends the record
                            // loop.
                            while (reader.PeekChar() >= 0)
                            {
                                var name = reader.ReadString();
                                var contentLength = reader.ReadInt32();
                                var contents = reader.ReadBytes(contentLength);
                                var location = new Uri(reader.ReadString());
                                var timeToLive = new TimeSpan(reader.ReadInt64());
                                var expiration = new DateTime(reader.ReadInt64());
                                _Resources[name] =
                                    new Resource(name, contents, location, timeToLive, expiration);
                            }
                            reader.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Expiry is download time plus time-to-live: fetched at 10:00 with a one-hour TTL, it
            // expires at 11:00, so a start at 11:30 re-fetches it. force skips the
            // unchanged-location shortcut so that the download really happens.
            foreach (var res in _Resources.Values.Where(
                v => v.Expires.HasValue && v.Expires.Value < DateTime.Now))
            {
                SetResource(res.Name, res.Location, res.TimeToLive.Value, true);
            }
        }

        internal static Resource GetResource(string name)
        {
            lock (_ResourceLock)
            {
                // Returns null for a name that was never loaded or set.
                return _Resources.ContainsKey(name) ? _Resources[name] : null;
            }
        }

        internal static void RemoveResource(string name)
        {
            // Does not rewrite the cache file, so the entry returns on the next start if it was
            // persisted.
            lock (_ResourceLock)
            {
                if (_Resources.ContainsKey(name))
                {
                    _Resources.Remove(name);
                }
            }
        }

        /// <summary>
        /// Requires a non-null location. Without force, an entry with the same location and
        /// time-to-live is handed straight to the callback with no download, and its expiry is not
        /// checked here. Otherwise the download runs and the callback receives the new copy, the
        /// previous copy, or null.
        /// </summary>
        internal static void SetResource(
            string name, Uri location, TimeSpan timeToLive, bool force = false,
            ResourceHandler callback = null)
        {
            if (location == null) throw new ArgumentNullException("location");
            lock (_ResourceLock)
            {
                // Entries with a Location always carry a TimeToLive, because both the cache load
                // and a download set one, so TimeToLive.Value is only read for such entries.
                if (!force && _Resources.ContainsKey(name)
                    && _Resources[name].Location != null
                    && _Resources[name].Location.Equals(location)
                    && _Resources[name].TimeToLive.Value.Equals(timeToLive))
                {
                    if (callback != null)
                    {
                        callback(_Resources[name]);
                    }
                    return;
                }
            }

            // The lock is released before the download starts. The response handler takes it
            // again, and it runs the callback while still holding it.
            DownloadHelper.DownloadUrl(location.ToString(), false, response =>
            {
                lock (_ResourceLock)
                {
                    // With no response or any non-200 status the previous copy, if any, is handed
                    // to the callback, so a failed refresh keeps serving stale content.
                    if (response == null || (int) response.StatusCode != 200)
                    {
                        if (callback != null)
                        {
                            if (_Resources.ContainsKey(name))
                            {
                                callback(_Resources[name]);
                            }
                            else
                            {
                                callback(null);
                            }
                        }

                        return;
                    }

                    byte[] content;
                    using (var memStream = new MemoryStream())
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            // Copies the body in 4096-byte chunks until Read returns zero, so the
                            // length does not have to be known in advance.
                            var readData = new byte[4096];
                            while (true)
                            {
                                var length = stream.Read(readData, 0, readData.Length);
                                if (length <= 0) break;

                                memStream.Write(readData, 0, length);
                            }
                        }
                        content = memStream.ToArray();
                    }

                    // The new entry expires timeToLive after the moment the download completes.
                    var resource = new Resource(
                        name, content, location, timeToLive, 
                        DateTime.Now.Add(timeToLive));
                    _Resources[name] = resource;
                    // Rewrites the whole cache file under the lock, so the file matches the map as
                    // it stands after this insert.
                    SaveResources();
                    if (callback != null)
                    {
                        callback(resource);
                    }
                }
            });
        }

        /// <summary>
        /// FileMode.Create truncates the file, so every call writes the full set of entries that
        /// have a Location. It is called only while _ResourceLock is held.
        /// </summary>
        private static void SaveResources()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (
                    var stream = new IsolatedStorageFileStream(
                        "google.cache", FileMode.Create, store))
                {
                    using (var writer = new BinaryWriter(stream))
                    {
                        foreach (var v in
                            _Resources.Values.Where(v => v.Location != null))
                        {
                            writer.Write(v.Name);
                            writer.Write(v.Value.Length);
                            writer.Write(v.Value);
                            writer.Write(v.Location.ToString());
                            writer.Write(v.TimeToLive.Value.Ticks);
                            writer.Write(v.Expires.Value.Ticks);
                        }
                        writer.Flush();
                        writer.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Read-only after construction. Embedded entries use the two-argument constructor and keep
        /// Location, TimeToLive and Expires null, which keeps them out of the cache file and the
        /// expiry refresh.
        /// </summary>
        internal class Resource
        {
            public Resource(
                string name, byte[] value, Uri location, TimeSpan? timeToLive, DateTime? expires)
            {
                Name = name;
                Value = value;
                Location = location;
                TimeToLive = timeToLive;

                Expires = expires;
            }

            public Resource(string name, byte[] value)
                : this(name, value, null, null, null)
            {
            }

            public string Name { get; private set; }

            public byte[] Value { get; private set; }

            public Uri Location { get; private set; }

            public TimeSpan? TimeToLive { get; private set; }

            public DateTime? Expires { get; private set; }

            /// <summary>
            /// Decodes Value as text through a StreamReader, which detects a byte order mark and
            /// otherwise reads UTF-8.
            /// </summary>
            public override string ToString()
            {
                return
                    new StreamReader(new MemoryStream(Value)).ReadToEnd();
            }
        }

        /// <summary>
        /// Receives null when a download fails and no earlier copy of the name exists.
        /// </summary>
        internal delegate void ResourceHandler(Resource resource);
    }
}
