/*
 * Keeps the list of available updates in step with a late-bound COM object. The constructor
 * subscribes to its updateMetadataChanged event and also loads the current metadata on a
 * background task. Each load rebuilds the list from JSON and raises IsAnyUpdateAvailableChanged
 * only when availability flips. Readers get copies taken under the same lock. Dispose clears the
 * list, unsubscribes and releases the COM object, and LaunchUI does nothing once disposed or while
 * no update is known.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace JalraRix.DPeM.Broker
{
    internal class UpdateManager : IUpdateManager, IDisposable
    {
        private bool _disposed = false;
        /// <summary>
        /// Accessed through dynamic, so member names such as updateMetadata and
        /// updateMetadataChanged are resolved only at run time.
        /// </summary>
        private dynamic _comObject;
        private Client _client;

        private List<IUpdateItem> _allUpdateItems = new List<IUpdateItem>();

        /// <summary>
        /// Starts false, so an initial load with no items raises no event, while a first load with
        /// items raises true.
        /// </summary>
        private bool _isAnyUpdateAvailable;
        public event Action<bool> IsAnyUpdateAvailableChanged;

        public bool IsAnyUpdateAvailable => _isAnyUpdateAvailable;
        public IReadOnlyList<IUpdateItem> AllUpdateItems
        {
            get
            {
                // A copy lets callers enumerate while a later metadata callback clears or refills
                // the list.
                lock (_allUpdateItems)
                    return _allUpdateItems.ToList();
            }
        }

        public IClient Client => _client;

        public UpdateManager(Client client, dynamic comObject)
        {
            _client = client;
            _comObject = comObject;

            // Subscribing before the initial read means a change that arrives during that read
            // still reaches this handler; the lock runs the two loads one after the other.
            _comObject.updateMetadataChanged += (Action<byte[]>)OnUpdateMetadataChanged;

            Task.Run(() =>
            {
                OnUpdateMetadataChanged(_comObject.updateMetadata);
            });
        }
        /// <summary>
        /// The finalizer passes false, so it only sets _disposed and leaves the list and COM object
        /// untouched.
        /// </summary>
        ~UpdateManager() => Dispose(disposing: false);
        public void LaunchUI()
        {
            if (_disposed || !_isAnyUpdateAvailable)
            {
                return;
            }

            // Null-conditional calls return quietly when the client or its SettingsManager is
            // null.
            _client?.SettingsManager?.LaunchUpdatesUI();
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    lock (_allUpdateItems)
                    {
                        _allUpdateItems.Clear();
                    }

                    if (_comObject != null)
                    {
                        // Removes the event handler added in the constructor, then releases the
                        // runtime callable wrapper now instead of waiting for garbage collection.
                        _comObject.updateMetadataChanged -= (Action<byte[]>)OnUpdateMetadataChanged;
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(_comObject);
                        _comObject = null;
                    }
                }
            }
        }
        private void OnUpdateMetadataChanged(byte[] updateMetadata)
        {
            // The whole rebuild and the availability check run under one lock, so the first read
            // and a change event cannot interleave and readers never see a partial list.
            lock (_allUpdateItems)
            {
                _allUpdateItems.Clear();

                // An empty payload leaves the list cleared, which makes availability false below.
                if (updateMetadata.Length > 0)
                {
                    // Note: Json parse
                    using (JsonDocument updatesMetaDataDoc = JsonDocument.Parse(updateMetadata))
                    {
                        JsonElement updatesMeta = updatesMetaDataDoc.RootElement;
                        // Both "version" and "updates" must be present; if either is missing the
                        // list stays empty.
                        if (updatesMeta.TryGetProperty("version", out JsonElement updatesMetaVersion) && updatesMeta.TryGetProperty("updates", out JsonElement updatesMetaUpdates))
                        {
                            foreach (JsonElement updatesMetaItem in updatesMetaUpdates.EnumerateArray())
                            {
                                // Every item receives the same document-level version number.
                                UpdateItem updateItem = new UpdateItem(updatesMetaVersion.GetInt32(), updatesMetaItem);
                                _allUpdateItems.Add(updateItem);
                            }
                        }
                    }
                }

                bool isAnyUpdateAvailable = _allUpdateItems.Count > 0;
                if (_isAnyUpdateAvailable != isAnyUpdateAvailable)
                {
                    _isAnyUpdateAvailable = isAnyUpdateAvailable;
                    // The event is raised while the lock is held, so handlers run inside it.
                    IsAnyUpdateAvailableChanged?.Invoke(isAnyUpdateAvailable);
                }
            }
        }
    }
}
