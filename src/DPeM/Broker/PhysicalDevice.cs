/*
 * Mirrors the logical devices that a COM device object reports into a locked map keyed by Guid.
 * Each one is wrapped as a LogicalDevice, and the class raises added and removed events. The
 * constructor subscribes to the COM object's add and remove events before it enumerates the
 * devices already present, and both paths go through CreateDevice. CreateDevice skips empty or
 * duplicate ids and the LogicalHODSensor type. Removal and Dispose raise the removed event and
 * then dispose each wrapper, and COM objects that no wrapper takes are released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace JalraRix.DPeM.Broker
{
    class PhysicalDevice : Device, IPhysicalDevice
    {
        private Dictionary<Guid, LogicalDevice> _logicalDevicesMap = new Dictionary<Guid, LogicalDevice>();

        public event Action<ILogicalDevice> DeviceAddedEvent;
        public event Action<ILogicalDevice> DeviceRemovedEvent;

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while devices are added
        /// or removed.
        /// </summary>
        public IReadOnlyList<ILogicalDevice> Devices { get { lock (_logicalDevicesMap) { return _logicalDevicesMap.Values.ToList(); } } }

        public PhysicalDevice(DeviceManager deviceManager, object comObject) : base(deviceManager, comObject)
        {
            // Integrate COM events
            _comObject.logicalDeviceAdded += new Action<string, object>(OnLogicalDeviceAdded);
            _comObject.logicalDeviceRemoved += new Action<string>(OnLogicalDeviceRemoved);

            // Create the logical devices already present
            foreach (var logicalDeviceComObject in _comObject.logicalDevices)
            {
                // A false result means no wrapper took the COM object, so it is released here.
                // This covers empty ids, ids already in the map and LogicalHODSensor devices.
                if (!CreateDevice(logicalDeviceComObject))
                    Marshal.ReleaseComObject(logicalDeviceComObject);
            }
        }

        private bool CreateDevice(dynamic logicalDeviceComObject)
        {
            LogicalDevice logicalDevice;
            var isCreated = false;

            lock (_logicalDevicesMap)
            {
                // A malformed id makes Guid.Parse throw out of this method, and the lock statement
                // still releases the lock.
                Guid id = Guid.Parse((string)logicalDeviceComObject.id);

                if (id == Guid.Empty || _logicalDevicesMap.ContainsKey(id))
                    return false;

                if ((DeviceType)logicalDeviceComObject.type != DeviceType.LogicalHODSensor)
                {
                    logicalDevice = new LogicalDevice(_deviceManager, this, logicalDeviceComObject);
                    _logicalDevicesMap.Add(id, logicalDevice);
                    // The added event is raised while the lock is held, so its handlers run inside
                    // the lock.
                    DeviceAddedEvent?.Invoke(logicalDevice);
                    isCreated = true;
                }
            }

            return isCreated;
        }

        private void DeleteDevice(Guid id)
        {
            lock (_logicalDevicesMap)
            {
                if (_logicalDevicesMap.ContainsKey(id))
                {
                    var logicalDevice = _logicalDevicesMap[id];

                    // Handlers see the device while it is still in the map and not yet disposed.
                    DeviceRemovedEvent?.Invoke(logicalDevice);
                    _logicalDevicesMap.Remove(id);
                    logicalDevice.Dispose();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _comObject.logicalDeviceAdded -= new Action<string, object>(OnLogicalDeviceAdded);
                    _comObject.logicalDeviceRemoved -= new Action<string>(OnLogicalDeviceRemoved);

                    lock (_logicalDevicesMap)
                    {
                        // Each remaining device gets the removed event and is disposed, as in
                        // DeleteDevice, before the map is cleared.
                        foreach (var logicalDevice in _logicalDevicesMap.Values)
                        {
                            DeviceRemovedEvent?.Invoke(logicalDevice);
                            logicalDevice.Dispose();
                        }
                        _logicalDevicesMap.Clear();
                    }
                }
            }

            // The base disposal runs on every call, whether or not _disposed was already set.
            base.Dispose(disposing);
        }

        private void OnLogicalDeviceAdded(string id, dynamic logicalDeviceComObject)
        {
            if (!_disposed)
            {
                if (!CreateDevice(logicalDeviceComObject))
                    Marshal.ReleaseComObject(logicalDeviceComObject);
            }
            else
            {
                // Once disposed, no COM object is wrapped, so it is released at once.
                Marshal.ReleaseComObject(logicalDeviceComObject);
            }
        }

        private void OnLogicalDeviceRemoved(string id)
        {
            if (!_disposed)
            {
                // DeleteDevice ignores an id that is not in the map, and a malformed id makes
                // Guid.Parse throw.
                DeleteDevice(Guid.Parse(id));
            }
        }
    }
}
