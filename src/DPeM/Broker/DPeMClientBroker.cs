using System;
using System.Collections.Generic;

namespace JalraRix.DPeM.Broker
{
    /// <summary>
    /// DPeM Client Service Status.
    /// </summary>
    public enum ClientStatus
    {
        /// <summary>
        /// DPeM Client Service stopped
        /// </summary>
        Stopped = 0,
        /// <summary>
        /// DPeM Client Service starting
        /// </summary>
        Starting,
        /// <summary>
        /// DPeM Client Service running
        /// </summary>
        Connected,
        /// <summary>
        /// DPeM Client Service is in error and disconnected
        /// </summary>
        ErrorDisconnected,
        /// <summary>
        /// Some unknow error detectect on the ServiceBroker
        /// </summary>
        ErrorUnknow,
        /// <summary>
        /// Your account is denied access to start the DPeM Client 
        /// </summary>
        ErrorAccessDenied,
        /// <summary>
        /// The required version of DPeM Client was not found! Please reinstall DriverProfileManager.
        /// </summary>
        ErrorNotInstalled
    }
    /// <summary>
    /// Status reported by the DPeM Client Service.
    /// </summary>
    public enum ServiceStatus
    {
        /// <summary>
        /// Service codes start at 255, so they never overlap the ClientStatus values 0 to 6.
        /// </summary>
        Sucess = 255,
        ErrorSecurity = 256,
        ErrorDeviceManagerInstance = 257,
        ErrorDeviceManagerStart = 258,
        ErrorMetaDataManagerInstance = 259,
        ErrorMetaDataManagerStart = 260,
        ErrorPluginManagerInstance = 261,
        ErrorPluginManagerStart = 262,
        ErrorProfileManagerInstance = 263,
        ErrorProfileManagerStart = 264,
        ErrorSessionManagerInstance = 265,
        ErrorSessionManagerStart = 266,
        ErrorDriverNotInstalled = 267,
        ErrorUpdateManagerInstance = 268,
        ErrorUpdateManagerStart = 269,
        ErrorVirtualCompositeDeviceStart = 270,
        ErrorAppSettingsManagerInstance = 271,
        ErrorAppSettingsManagerStart = 272,
        ErrorAnalyticManagerInstance = 273,
        ErrorAnalyticManagerStart = 274
    }
    /// <summary>
    /// The main UI Broker object.
    /// </summary>
    public interface IClient
    {
        /// <summary>
        /// Version of the API exposed by the connected service.
        /// </summary>
        int APIVersion { get; }
        /// <summary>
        /// Sucess (255) means the service started; the other values name the component that failed
        /// to create or start.
        /// </summary>
        ServiceStatus ServiceStatus { get; }
        /// <summary>
        /// Device manager for accessing devices.
        /// </summary>
        IDeviceManager DeviceManager { get; }
        /// <summary>
        /// Update manager for checking updates
        /// </summary>
        IUpdateManager UpdateManager { get; }
    }
    /// <summary>
    /// Defines how devices are connected to the system.
    /// </summary>
    public enum DeviceInterfaceType
    {
        /// <summary>
        /// Unknwon connection type.
        /// </summary>
        Unknown,
        /// <summary>
        /// Physical (or "hardware") device.
        /// </summary>
        Physical,
        /// <summary>
        /// Logical (or "vitual") device.
        /// </summary>
        Logical
    }
    /// <summary>
    /// Physical values describe the connection itself (dongle, Bluetooth, wired, bootloader);
    /// Logical values describe the function exposed through it. Members are numbered in declaration
    /// order from 0, so new values must be appended to keep existing numbers.
    /// </summary>
    public enum DeviceType
    {
        Unknown = 0,
        PhysicalDongle,
        PhysicalBluetooth,
        PhysicalWired,
        LogicalWebcam,
        LogicalPen,
        LogicalWiredAudio,
        LogicalMouse,
        LogicalKeyboard,
        LogicalInstallPending,
        LogicalNotSupported,
        PhysicalBootloader,
        LogicalBootloader,
        PhysicalSensor,
        LogicalHODSensor,
        PhysicalWebcam,
        PhysicalPen,
        PhysicalWiredAudio,
        PhysicalAudioDongle,
        LogicalHeadset,
        PhysicalBluetoothAudio
    }
    /// <summary>
    /// Current situation of battery.
    /// </summary>
    public enum BatteryStatus
    {
        /// <summary>
        /// It isn't supported battery.
        /// </summary>
        NotSupported,

        /// <summary>
        /// We don't know if the battery is present or not.
        /// </summary>
        NotAvailable,

        /// <summary>
        /// 0 - 9% (not charging)
        /// </summary>
        CriticalLow,

        /// <summary>
        /// 10 - 24% (not charging)
        /// </summary>
        Low,

        /// <summary>
        /// 25 - 99% (not charging)
        /// </summary>
        Medium,

        /// <summary>
        /// 100% (not charging)
        /// </summary>
        Full,

        /// <summary>
        /// 0 - 99% (charging)
        /// </summary>
        Charging,

        /// <summary>
        /// 100% (charging)
        /// </summary>
        FullyCharged
    }
    /// <summary>
    /// Provides basic information about and access to DPeM devices.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Carries the new firmware version.
        /// </summary>
        event Action<ushort> FirmwareVersionChanged;
        /// <summary>
        /// DeviceManager which manages this physical device.
        /// </summary>
        IDeviceManager DeviceManager { get; }
        /// <summary>
        /// Physical or logical device.
        /// </summary>
        DeviceInterfaceType InterfaceType { get; }
        /// <summary>
        /// What kind of device is this?
        /// </summary>
        DeviceType Type { get; }
        /// <summary>
        /// The name of the device.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// GUID of this device.
        /// </summary>
        Guid Id { get; }
        /// <summary>
        /// Current firmware version.
        /// </summary>
        ushort FirmwareVersion { get; }
        /// <summary>
        /// PluginID
        /// </summary>
        string PluginId { get; }
        /// <summary>
        /// Get the ODMId. Zero means unknown.
        /// </summary>
        int ODMId { get; }
        /// <summary>
        /// Get model number, i.e. SMB-A020. Null means unknown.
        /// </summary>
        string ModelNumber { get; }
    }

    /// <summary>
    /// Manages PeM devices.
    /// </summary>
    public interface IDeviceManager
    {
        /// <summary>
        /// Raised when a device is attached.
        /// </summary>
        event Action<IPhysicalDevice> DeviceAddedEvent;
        /// <summary>
        /// Raised when a device is detached.
        /// </summary>
        event Action<IPhysicalDevice> DeviceRemovedEvent;
        /// <summary>
        /// Client that owns this manager.
        /// </summary>
        IClient Client { get; }
        /// <summary>
        /// All connected physical devices.
        /// </summary>
        IReadOnlyList<IPhysicalDevice> Devices { get; }
        /// <summary>
        /// Launches the DeviceManager UI.
        /// </summary>
        void LaunchUI();
    }

    /// <summary>
    /// Represents a physically connected PeM device.
    /// </summary>
    public interface IPhysicalDevice : IDevice
    {
        /// <summary>
        /// Raised when a device is attached.
        /// </summary>
        event Action<ILogicalDevice> DeviceAddedEvent;
        /// <summary>
        /// Raised when a device is detached.
        /// </summary>
        event Action<ILogicalDevice> DeviceRemovedEvent;

        /// <summary>
        /// All logical devices by this physical device.
        /// </summary>
        IReadOnlyList<ILogicalDevice> Devices { get; }
    }

    /// <summary>
    /// Represents a logically connected PeM device.
    /// </summary>
    public interface ILogicalDevice : IDevice
    {
        /// <summary>
        /// Parent device.
        /// </summary>
        IPhysicalDevice ParentPhysicalDevice { get; }
        /// <summary>
        /// Is the device supports getting battery level or not
        /// </summary>
        bool IsBatteryLevelSupported { get; }
        /// <summary>
        /// Current battery level.
        /// 0 means that it is an unsupported feature / wain't battery.
        /// </summary>
        int BatteryLevel { get; }
        /// <summary>
        /// Raised when the battery level changed.
        /// </summary>
        event Action<ILogicalDevice, int> BatteryLevelChanged;
        /// <summary>
        /// Current battery status.
        /// </summary>
        BatteryStatus BatteryStatus { get; }
        /// <summary>
        /// Raised when the battery status changed.
        /// </summary>
        event Action<ILogicalDevice, BatteryStatus> BatteryStatusChanged;
        ///
        /// Get the thumbnail image data of this Logical Device.
        /// 
        byte[] ThumbnailImageRawData { get; }
        /// <summary>
        /// Launches the UI for this logical device.
        /// </summary>
        void LaunchUI();
    }

    #region Logical Device Generation 2
    /// <summary>
    /// Represents a logically connected PeM device version 2.
    /// Available after version 3.0.8.113.
    /// </summary>
    public interface ILogicalDevice2 : ILogicalDevice, IDevice
    {
        /// <summary>
        /// Returns true if this mouse has a switcher, which support to connect a maximum of three hosts.
        /// ID information for three hosts which paired with battery mouse are reported through the client app.
        /// </summary>
        bool IsCollabsKeysSupported { get; }
        /// <summary>
        /// Get the total number of paired host device for Collab Keys.
        /// 0 means that no host device is connected with Collabs Keys' mouse.
        /// </summary>
        int TotalNumberOfPaiedHostName { get; }
        /// <summary>
        /// Get the name of the first host device paired with Collab Keys.
        /// This result is referenced when the port number is connected / paired as 1.
        /// </summary>
        string PairedHostName1 { get; }
        /// <summary>
        /// Get the name of the second host device paired with Collab Keys.
        /// This result is referenced when the port number is connected / paired as 2.
        /// </summary>
        string PairedHostName2 { get; }
        /// <summary>
        /// Get the name of the third host device paired with Collab Keys.
        /// This result is referenced when the port number is connected / paired as 3.
        /// </summary>
        string PairedHostName3 { get; }
        /// <summary>
        /// Current DPI level of this device.
        /// 0 - means that it is an unknown feature / unknown dpi level.
        /// Note: Only mouse devices will support getting/setting the dpi level value.
        /// </summary>
        int DpiLevelValue { get; set; }
        /// <summary>
        /// Returns true if this mouse is DPI level supported or false if not supported.
        /// </summary>
        bool IsDPILevelSupported { get; }
        /// <summary>
        /// Raised when the collabs key button report.
        /// </summary>
        event Action<ILogicalDevice2, int> CollabsKeysButtonReport;
        /// <summary>
        /// Raised when the DPI level changed.
        /// </summary>
        event Action<ILogicalDevice2, int> DpiLevelChanged;
        /// <summary>
        /// Set the DPI level values for this Mouse device.
        /// Note: Only mouse devices will support getting/setting the dpi levels values.
        /// </summary>
        /// <param name="newDPIValue"></param>
        void SetDPIValue(int newDPIValue);
    }
    #endregion

    /// <summary>
    /// Enumerates the available update severity.
    /// </summary>
    public enum UpdateSeverity
    {
        /// <summary>
        /// Critical updates.
        /// </summary>
        UpdateSeverityCritical = 1,
        /// <summary>
        /// Recommended updates.
        /// </summary>
        UpdateSeverityRecommended = 2,
        /// <summary>
        /// Optional updates.
        /// </summary>
        UpdateSeverityOptional = 3,
        /// <summary>
        /// Unknown update type.
        /// </summary>
        UpdateSeverityUnknown = 255
    }
    /// <summary>
    /// Enumerates the available update types.
    /// </summary>
    public enum UpdateType
    {
        /// <summary>
        /// Full installer type of update.
        /// </summary>
        UpdateTypeFullInstaller = 0,
        /// <summary>
        /// Firmware type of update.
        /// </summary>
        UpdateTypeFirmware,
        /// <summary>
        /// Unknwon update type.
        /// </summary>
        UpdateTypeUknown = 255
    }
    /// <summary>
    /// Represents an update item.
    /// </summary>
    public interface IUpdateItem
    {
        /// <summary>
        /// Get the type of update, i.e. firmware or full installer.
        /// </summary>
        UpdateType Type { get; }

        /// <summary>
        /// Get the severity of update, i.e. critical, recommended or optional updates.
        /// </summary>
        UpdateSeverity Severity { get; }

        /// <summary>
        /// Get the new version in string format, i.e. "a.b.c.d".
        /// </summary>
        string NewVersion { get; }

        /// <summary>
        /// Get the description of this update.
        /// </summary>
        string Description { get; }
    }
    /// <summary>
    /// Manages updates.
    /// </summary>
    public interface IUpdateManager
    {
        /// <summary>
        /// Returns true if any updates present.
        /// </summary>
        bool IsAnyUpdateAvailable { get; }
        /// <summary>
        /// All updates detected by UpdateManager excluding "NoUpdateAvailable".
        /// </summary>
        IReadOnlyList<IUpdateItem> AllUpdateItems { get; }
        /// <summary>
        /// Raised when any updates present or gone.
        /// </summary>
        event Action<bool> IsAnyUpdateAvailableChanged;
        /// <summary>
        /// Client that owns this manager.
        /// </summary>
        IClient Client { get; }
        /// <summary>
        /// Launches the Updates UI.
        /// </summary>
        void LaunchUI();
    }


    /// <summary>
    /// Single-bit flag: 1 means external power is connected.
    /// </summary>
    internal enum ChargingStatusMask
    {
        ChargingStatusMaskNo = 0,   // Unsupported / Not charging (AC plugged off)
        ChargingStatusMaskYes = 1,  // Charging (AC plugged in)
    }
    /// <summary>
    /// The nonzero values are 32, 64 and 96, i.e. a two-bit field in bits 5 and 6; e.g. 96 is 0x60,
    /// both bits set, meaning fully charged. Mask a raw byte with 96 before comparing it to these
    /// values.
    /// </summary>
    internal enum ChargingStateMask
    {
        ChargingStateMaskUnknown = 0,       // Unknown
        ChargingStateMaskCharging = 32,     // Charging  0  ~ 99%
        ChargingStateMaskDischarging = 64,  // Discharging
        ChargingStateMaskFullCharged = 96   // Fully charged 100%
    }
}
