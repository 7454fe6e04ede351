/*
 * Mirrors the devices of a COM device-manager object as PhysicalDevice wrappers kept in a map
 * keyed by Guid. The constructor subscribes to the COM added and removed events, then seeds the
 * map from the object's current device list. Both paths go through CreateDevice, and the caller
 * releases any COM object it rejects. Removal raises DeviceRemovedEvent before the wrapper is
 * dropped and disposed. One lock on the map guards adding, removing, snapshotting and teardown,
 * and the events are raised while that lock is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace JalraRix.DPeM.Broker
{
    internal sealed class DeviceManager : IDeviceManager
    {
        public event Action<IPhysicalDevice> DeviceAddedEvent;
        public event Action<IPhysicalDevice> DeviceRemovedEvent;

        public IClient Client => _client;
        public IReadOnlyList<IPhysicalDevice> Devices
        {
            // Returns a list copied under the lock, so callers can enumerate it while devices come
            // and go.
            get { lock (_physicalDevicesMap) return _physicalDevicesMap.Values.ToList(); }
        }

        Dictionary<Guid, PhysicalDevice> _physicalDevicesMap = new Dictionary<Guid, PhysicalDevice>();

        public DeviceManager(Client client, dynamic comObject)
        {
            _client = client;
            _comObject = comObject;

            // The events are hooked before the initial enumeration, so a device reported both ways
            // is added only once because CreateDevice skips ids already in the map.
            _comObject.physicalDeviceAdded += (Action<string, dynamic>)OnPhysicalDeviceAdded;

            _comObject.physicalDeviceRemoved += (Action<string>)OnPhysicalDeviceRemoved;

            foreach (var physicalDevice in _comObject.physicalDevices)
                if (!CreateDevice(physicalDevice))
                    Marshal.ReleaseComObject(physicalDevice);
        }
        /// <summary>
        /// The finalizer path only sets _disposed; unhooking the events, disposing devices and
        /// releasing the COM object happen only through Dispose().
        /// </summary>
        ~DeviceManager() => Dispose(false);

        public void LaunchUI()
        {
            if (!_disposed)
            {
                _client?.SettingsManager?.LaunchAddDeviceUI();
            }
        }

        bool CreateDevice(dynamic physicalDeviceComObject)
        {
            var result = false;
            lock (_physicalDevicesMap)
            {
                // Guid.Parse throws on a string that is not a GUID, and the lock statement still
                // releases the lock.
                var id = Guid.Parse((string)physicalDeviceComObject.id);

                // An empty id, one already in the map or any id once the manager is disposed is
                // rejected, and the caller then releases the object.
                if (!_disposed && id != Guid.Empty && !_physicalDevicesMap.ContainsKey(id))
                {
                    var physicalDevice = new PhysicalDevice(this, physicalDeviceComObject);
                    _physicalDevicesMap.Add(id, physicalDevice);
                    // Handlers run while the map lock is held.
                    DeviceAddedEvent?.Invoke(physicalDevice);
                    result = true;
                }
            }
            return result;
        }

        void DeleteDevice(Guid id)
        {
            lock (_physicalDevicesMap)
                if (_physicalDevicesMap.ContainsKey(id))
                {
                    var physicalDevice = _physicalDevicesMap[id];
                    // Handlers see the device while it is still in the map and not yet disposed.
                    DeviceRemovedEvent?.Invoke(physicalDevice);
                    _physicalDevicesMap.Remove(id);
                    physicalDevice.Dispose();
                }
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed;
        private dynamic _comObject;
        private Client _client;

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Set first, so that the event proxies and CreateDevice reject devices that arrive
                // during teardown.
                _disposed = true;
                if (disposing)
                {
                    _comObject.physicalDeviceAdded -= (Action<string, dynamic>)OnPhysicalDeviceAdded;
                    _comObject.physicalDeviceRemoved -= (Action<string>)OnPhysicalDeviceRemoved;

                    lock (_physicalDevicesMap)
                    {
                        // Each device gets DeviceRemovedEvent and then Dispose, the same order as
                        // in DeleteDevice; the map is cleared afterwards rather than while it is
                        // being iterated.
                        foreach (var physicalDevice in _physicalDevicesMap.Values)
                        {
                            DeviceRemovedEvent?.Invoke(physicalDevice);
                            physicalDevice.Dispose();
                        }
                        _physicalDevicesMap.Clear();
                    }

                    if (_comObject != null)
                    {
                        Marshal.ReleaseComObject(_comObject);
                        _comObject = null;
                    }
                }
            }
        }
        #endregion

        #region proxies
        void OnPhysicalDeviceAdded(string id, dynamic physicalDeviceComObject)
        {
            if (_disposed)
            {
                // No wrapper takes ownership after disposal, so the incoming object is released at
                // once.
                Marshal.ReleaseComObject(physicalDeviceComObject);
                return;
            }

            if (!CreateDevice(physicalDeviceComObject))
                Marshal.ReleaseComObject(physicalDeviceComObject);
        }
        void OnPhysicalDeviceRemoved(string id)
        {
            if (_disposed)
                return;

            // The device is found by the id string that the event passes in.
            DeleteDevice(Guid.Parse(id));
        }
        #endregion
    }
}
