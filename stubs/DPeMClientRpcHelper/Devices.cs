// Stand-in for the DPeM Client Service's device objects, reached through the RPC helper. The
// caller attaches and detaches devices and changes their values; each change raises the event
// the service raises for it. Lower-case members are the ones the broker library reads.
using System;
using System.Collections.Generic;

namespace DPeMClientRpcHelper.http_local_service
{
    /// <summary>
    /// The service's device manager: the physical devices now attached.
    /// </summary>
    public class ServiceDeviceManager
    {
        private readonly List<ServicePhysicalDevice> _physicalDevices = new List<ServicePhysicalDevice>();

        public event Action<string, object> physicalDeviceAdded;
        public event Action<string> physicalDeviceRemoved;

        public ServicePhysicalDevice[] physicalDevices
        {
            get { lock (_physicalDevices) return _physicalDevices.ToArray(); }
        }

        public void Attach(ServicePhysicalDevice device)
        {
            lock (_physicalDevices)
                _physicalDevices.Add(device);
            LocalService.Raise(physicalDeviceAdded, device.id, device);
        }

        public void Detach(ServicePhysicalDevice device)
        {
            lock (_physicalDevices)
                _physicalDevices.Remove(device);
            LocalService.Raise(physicalDeviceRemoved, device.id);
        }
    }

    /// <summary>
    /// What every device reports. interfaceType is 1 for a physical and 2 for a logical device;
    /// type is the service's device type number.
    /// </summary>
    public class ServiceDevice
    {
        private ushort _firmwareVersion;

        public event Action<ushort> firmwareVersionChanged;

        protected ServiceDevice(int interfaceType, int type, string name)
        {
            this.interfaceType = interfaceType;
            this.type = type;
            this.name = name;
        }

        public int interfaceType { get; }
        public int type { get; }
        public string name { get; }
        public string id { get; set; } = Guid.NewGuid().ToString();
        public string pluginId { get; set; }
        public int odmId { get; set; }
        public string modelNumber { get; set; }

        public ushort firmwareVersion
        {
            get { return _firmwareVersion; }
            set
            {
                _firmwareVersion = value;
                LocalService.Raise(firmwareVersionChanged, value);
            }
        }
    }

    /// <summary>
    /// A dongle, cable or Bluetooth link and the logical devices behind it.
    /// </summary>
    public class ServicePhysicalDevice : ServiceDevice
    {
        private readonly List<ServiceLogicalDevice> _logicalDevices = new List<ServiceLogicalDevice>();

        public event Action<string, object> logicalDeviceAdded;
        public event Action<string> logicalDeviceRemoved;

        public ServicePhysicalDevice(int type, string name) : base(1, type, name)
        {
        }

        public ServiceLogicalDevice[] logicalDevices
        {
            get { lock (_logicalDevices) return _logicalDevices.ToArray(); }
        }

        public void Attach(ServiceLogicalDevice device)
        {
            lock (_logicalDevices)
                _logicalDevices.Add(device);
            LocalService.Raise(logicalDeviceAdded, device.id, device);
        }

        public void Detach(ServiceLogicalDevice device)
        {
            lock (_logicalDevices)
                _logicalDevices.Remove(device);
            LocalService.Raise(logicalDeviceRemoved, device.id);
        }
    }

    /// <summary>
    /// A mouse, keyboard or other function behind a physical device.
    /// </summary>
    public class ServiceLogicalDevice : ServiceDevice
    {
        private int _batteryLevel;
        private int _chargingStatusAndState;
        private int _dpiLevel;

        public event Action<int> batteryLevelChanged;
        public event Action<int> chargingStatusAndStateChanged;
        public event Action<int> dpiLevelChanged;
        public event Action<int> collabsKeysButtonReport;
#pragma warning disable CS0067 // the stand-in has no radio, so it never reports RF activity
        public event Action rfDeviceActiveStatusChanged;
#pragma warning restore CS0067

        public ServiceLogicalDevice(int type, string name) : base(2, type, name)
        {
        }

        public bool isBatteryLevelSupported { get; set; }
        public bool isCollabsKeysSupported { get; set; }
        public bool isDPILevelSupported { get; set; }
        public byte[] thumbnailImageRawData { get; set; }

        /// <summary>
        /// Names of the hosts paired with Collabs keys, port 1 first.
        /// </summary>
        public List<string> PairedHostNames { get; } = new List<string>();

        public int totalNumberOfPaiedHostName => PairedHostNames.Count;

        public string getPairedHostName(int port)
        {
            return port >= 1 && port <= PairedHostNames.Count ? PairedHostNames[port - 1] : null;
        }

        public int batteryLevel
        {
            get { return _batteryLevel; }
            set
            {
                _batteryLevel = value;
                LocalService.Raise(batteryLevelChanged, value);
            }
        }

        public int chargingStatusAndState
        {
            get { return _chargingStatusAndState; }
            set
            {
                _chargingStatusAndState = value;
                LocalService.Raise(chargingStatusAndStateChanged, value);
            }
        }

        public int dpiLevel
        {
            get { return _dpiLevel; }
            set
            {
                _dpiLevel = value;
                LocalService.Raise(dpiLevelChanged, value);
            }
        }

        public void PressCollabsKey(int key)
        {
            LocalService.Raise(collabsKeysButtonReport, key);
        }
    }
}
