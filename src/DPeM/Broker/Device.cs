/*
 * Wraps a dynamic COM device object and exposes its interface type, type, name, id, firmware
 * version, plugin id, ODM id and model number as read-only properties, copied once in the
 * constructor. It subscribes to the COM object's firmware change notification, caches the new
 * version and re-raises it only when the value changes. Dispose unsubscribes and releases the COM
 * object; the finalizer path leaves it alone.
 */
using DPeMClientRpcHelper.http_local_service;
using System;
using System.Text.Json;

namespace JalraRix.DPeM.Broker
{
    internal class Device : IDevice
    {
        /// <summary>
        /// Raised with the new version after the cached field is updated, so FirmwareVersion
        /// already matches inside handlers.
        /// </summary>
        public event Action<UInt16> FirmwareVersionChanged;

        protected bool _disposed;
        protected DeviceManager _deviceManager;
        protected dynamic _comObject;
        private DeviceInterfaceType _interfaceType;
        private DeviceType _type;
        private string _name;
        private Guid _id;
        private UInt16 _firmwareVersion;
        private string _pluginId;
        private int _odmId;
        private string _modelNumber;

        public IDeviceManager DeviceManager { get { return _deviceManager; } }
        public DeviceInterfaceType InterfaceType { get { return _interfaceType; } }
        public DeviceType Type { get { return _type; } }
        public string Name { get { return _name; } }
        public Guid Id { get { return _id; } }
        public UInt16 FirmwareVersion { get { return _firmwareVersion; } }
        public string PluginId { get { return _pluginId; } }
        public int ODMId { get { return _odmId; } }
        public string ModelNumber { get { return _modelNumber; } }

        /// <summary>
        /// The handler is attached before the properties are read, so a failure below leaves the
        /// subscription in place.
        /// </summary>
        protected Device(DeviceManager deviceManager, dynamic comObject)
        {
            this._deviceManager = deviceManager;
            this._comObject = comObject;

            _comObject.firmwareVersionChanged += new Action<UInt16>(OnFirmwareVersionChanged);

            this._interfaceType = (DeviceInterfaceType)_comObject.interfaceType;
            this._type = (DeviceType)_comObject.type;
            this._name = _comObject.name;
            // Guid.Parse throws FormatException if the id string is not in a GUID format.
            this._id = Guid.Parse((string)_comObject.id);
            this._firmwareVersion = _comObject.firmwareVersion;
            this._pluginId = _comObject.pluginId;

            this._odmId = _comObject.odmId;
            this._modelNumber = _comObject.modelNumber;
        }

        ~Device()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                // The flag is set first, so repeated Dispose calls do nothing.
                this._disposed = true;
                // Only an explicit Dispose touches the COM object; the finalizer call only marks
                // the instance disposed.
                if (disposing)
                {
                    if (_comObject != null) {
                        _comObject.firmwareVersionChanged -= new Action<UInt16>(OnFirmwareVersionChanged);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(_comObject);
                        _comObject = null;
                    }
                }
            }
        }

        private void OnFirmwareVersionChanged(UInt16 fwVersion)
        {
            // Ignores notifications after disposal and repeats: with 5 cached, a notification of 5
            // does nothing, while 6 updates the field and raises the event with 6.
            if (!_disposed && _firmwareVersion != fwVersion)
            {
                _firmwareVersion = fwVersion;
                FirmwareVersionChanged?.Invoke(fwVersion);
            }
        }
    }
}
