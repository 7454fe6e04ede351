/*
 * Wraps one COM device object as a logical device owned by a physical device, caching its battery,
 * DPI, charging, paired-host and thumbnail values when constructed and keeping them current
 * through COM event handlers. Each handler skips work after disposal or when the value is
 * unchanged, updates the cache and raises the matching .NET event. Battery level and charging
 * state both feed UpdateBatteryStatus, which derives one BatteryStatus and raises
 * BatteryStatusChanged only when it differs. DPI levels are mapped to DpiLevelValue, which is what
 * DpiLevelChanged carries.
 */
using System;

namespace JalraRix.DPeM.Broker
{
    internal class LogicalDevice : Device, ILogicalDevice2
    {
        private readonly PhysicalDevice _parentPhysicalDevice;
        private bool _isBatteryLevelSupported;
        private bool _isCollabsKeysSupported;
        private int _totalNumberOfPaiedHostName;
        private string _pairedHostName1;
        private string _pairedHostName2;
        private string _pairedHostName3;
        private int _batteryLevel;
        private int _dpiLevel;
        private bool _isDPILevelSupported;
        private BatteryStatus _batteryStatus;
        private byte[] _thumbnailImageRawData;

        /// <summary>
        /// Bit field tested against the ChargingStateMask values in UpdateBatteryStatus; it is read
        /// only there.
        /// </summary>
        private int _chargingStatusAndState;

        public event Action<ILogicalDevice, int> BatteryLevelChanged;
        public event Action<ILogicalDevice, BatteryStatus> BatteryStatusChanged;
        public event Action<ILogicalDevice2, int> CollabsKeysButtonReport;
        public event Action<ILogicalDevice2, int> DpiLevelChanged;
        public IPhysicalDevice ParentPhysicalDevice => _parentPhysicalDevice;

        public bool IsBatteryLevelSupported => _isBatteryLevelSupported;

        public int BatteryLevel => _batteryLevel;

        public BatteryStatus BatteryStatus => _batteryStatus;

        public byte[] ThumbnailImageRawData => _thumbnailImageRawData;

        public bool IsCollabsKeysSupported => _isCollabsKeysSupported;

        public int TotalNumberOfPaiedHostName => _totalNumberOfPaiedHostName;

        public string PairedHostName1 => _pairedHostName1;

        public string PairedHostName2 => _pairedHostName2;

        public string PairedHostName3 => _pairedHostName3;

        public int DpiLevel => _dpiLevel;

        /// <summary>
        /// Holds the DPI value mapped from _dpiLevel; it stays 0 when DPI levels are unsupported
        /// and keeps its last value for levels outside 1 to 4.
        /// </summary>
        public int DpiLevelValue { get;  set; }
        public bool IsDPILevelSupported => _isDPILevelSupported;

        public LogicalDevice(DeviceManager deviceManager, PhysicalDevice physicalDevice, object comObject) : base(deviceManager, comObject)
        {
            _parentPhysicalDevice = physicalDevice;

            // Needed to manually handle events because TypeLib explicitely wraps events into EventInfo.

            _comObject.batteryLevelChanged += new Action<int>(OnBatteryLevelChanged);
            _comObject.collabsKeysButtonReport += new Action<int>(OnCollabsKeyReport); 
            _comObject.rfDeviceActiveStatusChanged += new Action(OnRfDeviceActiveStatusChanged);
            _comObject.dpiLevelChanged += new Action<int>(OnDpiLevelChanged);
            _comObject.chargingStatusAndStateChanged += new Action<int>(OnChargingStatusAndStateChanged);

            _isBatteryLevelSupported = (bool)_comObject.isBatteryLevelSupported;
            _isCollabsKeysSupported = (bool)_comObject.isCollabsKeysSupported;
            _totalNumberOfPaiedHostName = (int)_comObject.totalNumberOfPaiedHostName;
            // All three host slots are read regardless of the reported total.
            _pairedHostName1 = (string)_comObject.getPairedHostName(1);
            _pairedHostName2 = (string)_comObject.getPairedHostName(2);
            _pairedHostName3 = (string)_comObject.getPairedHostName(3);
            _batteryLevel = (int)_comObject.batteryLevel;
            _thumbnailImageRawData = (byte[])_comObject.thumbnailImageRawData;

            _dpiLevel = _comObject.dpiLevel;
            _chargingStatusAndState = _comObject.chargingStatusAndState;
            _isDPILevelSupported = _comObject.isDPILevelSupported;

            // DpiLevelValue is only mapped when the device reports DPI support.
            if(_isDPILevelSupported)
            {
                UpdateDpiLevelValue();
            }

            // Runs last because it needs both _batteryLevel and _chargingStatusAndState already
            // read.
            UpdateBatteryStatus();
        }

        /// <summary>
        /// The handlers are detached only on the first explicit dispose, but the base class is
        /// always called.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The service's events are unsubscribed before the base class releases the COM object.
            if (!_disposed && disposing)
            {
                _comObject.batteryLevelChanged -= new Action<int>(OnBatteryLevelChanged);
                _comObject.collabsKeysButtonReport -= new Action<int>(OnCollabsKeyReport);
                _comObject.rfDeviceActiveStatusChanged -= new Action(OnRfDeviceActiveStatusChanged);
                _comObject.dpiLevelChanged -= new Action<int>(OnDpiLevelChanged);
                _comObject.chargingStatusAndStateChanged -= new Action<int>(OnChargingStatusAndStateChanged);
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The level event fires before the status update, so BatteryLevelChanged subscribers see
        /// the new level before any BatteryStatusChanged follows.
        /// </summary>
        private void OnBatteryLevelChanged(int newBatteryLevel)
        {
            if (_disposed)
                return;

            // Occurs when battery level value changes

            if (_batteryLevel == newBatteryLevel)
                return;

            // Assign new value

            _batteryLevel = newBatteryLevel;

            // Dispatch event

            this.BatteryLevelChanged?.Invoke(this, newBatteryLevel);

            // Update battery status due to battery level value change

            UpdateBatteryStatus();
        }

        /// <summary>
        /// A report of zero is ignored and raises no event.
        /// </summary>
        private void OnCollabsKeyReport(int keyval)
        {
            // Occurs when collabs key is pressed

            if (_disposed || keyval == 0)
                return;

            // Dispatch event
            this.CollabsKeysButtonReport?.Invoke(this, keyval);
        }

        /// <summary>
        /// Raises DpiLevelChanged with the mapped value, not the level: level 3 is sent as 2400.
        /// </summary>
        private void OnDpiLevelChanged(int newDpiLevel)
        {
            // Occurs when DPI level value changes

            if (_disposed || _dpiLevel == newDpiLevel)
                return;

            // Assign new value

            _dpiLevel = newDpiLevel;
            UpdateDpiLevelValue();

            // Dispatch event

            this.DpiLevelChanged?.Invoke(this, DpiLevelValue);

        }

        private void OnRfDeviceActiveStatusChanged()
        {
            Console.WriteLine("a");
        }

        /// <summary>
        /// Raises no event of its own; a change is only visible when it alters the derived
        /// BatteryStatus.
        /// </summary>
        private void OnChargingStatusAndStateChanged(int newChargingStatusAndState)
        {
            // Occurs when charging state value changes

            if (_disposed || _chargingStatusAndState == newChargingStatusAndState)
                return;

            // Assign new value

            _chargingStatusAndState = newChargingStatusAndState;

            // Update battery status due to charging state value change

            UpdateBatteryStatus();
        }

        /// <summary>
        /// Example: level 45 gives Medium, but if the charging mask matches it becomes Charging; a
        /// repeat call with the same inputs raises nothing. If battery levels are unsupported, the
        /// status keeps its default value.
        /// </summary>
        private void UpdateBatteryStatus()
        {
            // No battery

            if (!_isBatteryLevelSupported)
                return;

            // Update battery status

            BatteryStatus newStatus;

            // The ranges cover every int: below 0, 0 to 6, 7 to 39, 40 to 79, and 80 or more as
            // Full.
            if (_batteryLevel < 0)
            {
                newStatus = BatteryStatus.NotAvailable;
            }
            else if (_batteryLevel >= 0 && _batteryLevel <= 6)
            {
                newStatus = BatteryStatus.CriticalLow;
            }
            else if (_batteryLevel >= 7 && _batteryLevel <= 39)
            {
                newStatus = BatteryStatus.Low;
            }
            else if (_batteryLevel >= 40 && _batteryLevel <= 79)
            {
                newStatus = BatteryStatus.Medium;
            }
            else
            {
                newStatus = BatteryStatus.Full;
            }

            // The charging bits override the level-based status, and the fully charged test comes
            // first, so it wins when both masks match.
            if ((_chargingStatusAndState & (int)ChargingStateMask.ChargingStateMaskFullCharged) == (int)ChargingStateMask.ChargingStateMaskFullCharged) // fully charged (0110 0000)
            {
                newStatus = BatteryStatus.FullyCharged;
            }
            else if ((_chargingStatusAndState & (int)ChargingStateMask.ChargingStateMaskCharging) == (int)ChargingStateMask.ChargingStateMaskCharging) // charging (0010 0000)
            {
                newStatus = BatteryStatus.Charging;
            }

            if (newStatus == _batteryStatus)
                return;

            // Assign new value

            _batteryStatus = newStatus;

            // Dispatch event

            this.BatteryStatusChanged?.Invoke(this, _batteryStatus);
        }

        /// <summary>
        /// Only levels 1 to 4 have a mapping: 1000, 1600, 2400 and 4000.
        /// </summary>
        private void UpdateDpiLevelValue()
        {
            if (_dpiLevel == 1)
            {
                DpiLevelValue = 1000;
            }
            else if (_dpiLevel == 2)
            {
                DpiLevelValue = 1600;
            }
            else if (_dpiLevel == 3)
            {
                DpiLevelValue = 2400;
            }
            else if (_dpiLevel == 4)
            {
                DpiLevelValue = 4000;
            }
        }

        /// <summary>
        /// Does nothing if the manager is missing, its client is not a Client, or the settings
        /// manager is null.
        /// </summary>
        public void LaunchUI()
        {
            if (_disposed)
                return;

            (_deviceManager?.Client as Client)?.SettingsManager?.LaunchDeviceUI(this.Id.ToString("B"));
        }

        /// <summary>
        /// The argument is compared with and stored as the level, so 2 ends up reported as 1600.
        /// The direct call to OnDpiLevelChanged updates the cache and raises the event; if the COM
        /// object also raises dpiLevelChanged, whichever call comes second finds _dpiLevel
        /// unchanged and returns.
        /// </summary>
        public void SetDPIValue(int newDPIValue)
        {
            if (_disposed == false && _comObject.dpiLevel != newDPIValue)
            {
                _comObject.dpiLevel = newDPIValue;
                this.OnDpiLevelChanged(newDPIValue);
            }
        }
    }
}
