/*
 * Keeps an in-memory list of steel profiles in step with a JSON file on disk. LiveProfileStore
 * watches the file's directory for changes to that one file name. It folds bursts of watcher
 * events into a single run of a one-shot timer, reloads through ProfileStore.Load, and publishes
 * the new list through Current and the Reloaded event. ProfileStore.Load requires the root of the
 * file to be a JSON array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using FemBeam.BeamGeometry;

namespace FemBeam.IO
{
    public sealed class LiveProfileStore : IDisposable
    {
        private readonly string _path;
        private readonly FileSystemWatcher _fsw;
        private readonly Timer _debounce;
        private int _reloading;
        /// <summary>
        /// Starts empty. The constructor's first load is not awaited, so Current can still be empty
        /// right after construction.
        /// </summary>
        private IReadOnlyList<SteelProfile> _cache = new List<SteelProfile>();

        public event EventHandler<IReadOnlyList<SteelProfile>> Reloaded;
        public IReadOnlyList<SteelProfile> Current => _cache;

        public LiveProfileStore(string path, int debounceMs = 200)
        {
            _path = Path.GetFullPath(path);
            var dir = Path.GetDirectoryName(_path);
            if (string.IsNullOrEmpty(dir)) dir = AppContext.BaseDirectory;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            var fileName = Path.GetFileName(_path);
            _fsw = new FileSystemWatcher(dir)
            {
                Filter = fileName,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size
                                 | NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };
            // Each event pushes the timer's single due time back to debounceMs from now, so a
            // burst of writes yields one reload shortly after the last event.
            _fsw.Changed += (s, e) => _debounce.Change(debounceMs, Timeout.Infinite);
            _fsw.Created += (s, e) => _debounce.Change(debounceMs, Timeout.Infinite);
            _fsw.Renamed += (s, e) => _debounce.Change(debounceMs, Timeout.Infinite);
            // The timer is assigned before watching is enabled, so the handlers above find it set
            // when events arrive.
            _debounce = new Timer(_ => TryReloadAsync(), null, Timeout.Infinite, Timeout.Infinite);
            _fsw.EnableRaisingEvents = true;

            TryReloadAsync();
        }

        private async Task TryReloadAsync()
        {
            // Only one reload runs at a time. A request that arrives while a reload is running is
            // dropped, not queued.
            if (Interlocked.Exchange(ref _reloading, 1) == 1) return;
            try
            {
                // Adds 100 ms on top of the debounce delay before the file is read.
                await Task.Delay(100);

                // A missing file yields an empty list, and Reloaded still fires.
                if (!File.Exists(_path))
                {
                    _cache = new List<SteelProfile>();
                }
                else
                {
                    // If loading throws, the previous list stays in Current and Reloaded is not
                    // raised. Reloaded is raised off the caller's thread.
                    _cache = ProfileStore.Load(_path);
                }

                Reloaded?.Invoke(this, _cache);
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _reloading, 0);
            }
        }

        public void Dispose()
        {
            _fsw.Dispose();
            _debounce.Dispose();
        }
    }

    public static class ProfileStore
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include
        };

        /// <summary>
        /// Checks that the root token is an array before deserializing and throws JsonException
        /// otherwise. Unknown JSON members are ignored, and numbers are read with the invariant
        /// culture.
        /// </summary>
        public static IReadOnlyList<SteelProfile> Load(string path)
        {
            var text = File.ReadAllText(path);
            var root = Newtonsoft.Json.Linq.JToken.Parse(text);
            if (root.Type != Newtonsoft.Json.Linq.JTokenType.Array)
                throw new JsonException($"Expected JSON array at root in '{path}'.");

            var list = JsonConvert.DeserializeObject<List<SteelProfile>>(text, Settings);
            return list ?? new List<SteelProfile>();
        }
    }
}
