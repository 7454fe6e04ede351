using DPeMClientRpcHelper.http_local_service;
using System;
using System.Collections.Generic;
using Xunit;

namespace JalraRix.DPeM.Broker.Tests
{
    public class DeviceTests
    {
        private static ServiceLogicalDevice Mouse()
        {
            return new ServiceLogicalDevice((int)DeviceType.LogicalMouse, "Mouse");
        }

        [Fact]
        public void ListsTheDevicesPresentAtConnectAndFollowsAttachAndDetach()
        {
            using var session = new ServiceSession();
            // These three values are set so the test can check that the broker copies them
            // unchanged.
            var receiver = new ServicePhysicalDevice((int)DeviceType.PhysicalDongle, "Receiver") { pluginId = "mouse-plugin", odmId = 7, modelNumber = "SMB-A020" };
            var mouse = Mouse();
            receiver.Attach(mouse);
            session.Service.deviceManager.Attach(receiver);

            IDeviceManager deviceManager = session.Connect().DeviceManager;
            IPhysicalDevice physicalDevice = Assert.Single(deviceManager.Devices);
            // The broker exposes the service's string id as a Guid, so the expected value is
            // parsed from it.
            Assert.Equal((Guid.Parse(receiver.id), "Receiver", DeviceType.PhysicalDongle, DeviceInterfaceType.Physical, "mouse-plugin", 7, "SMB-A020"),
                (physicalDevice.Id, physicalDevice.Name, physicalDevice.Type, physicalDevice.InterfaceType, physicalDevice.PluginId, physicalDevice.ODMId, physicalDevice.ModelNumber));
            ILogicalDevice logicalDevice = Assert.Single(physicalDevice.Devices);
            Assert.Equal((Guid.Parse(mouse.id), "Mouse", DeviceType.LogicalMouse, DeviceInterfaceType.Logical),
                (logicalDevice.Id, logicalDevice.Name, logicalDevice.Type, logicalDevice.InterfaceType));
            // A logical device's parent must be the same broker object that is listed, not a copy.
            Assert.Same(physicalDevice, logicalDevice.ParentPhysicalDevice);

            // Listeners on both the manager and the physical device feed one list, so the
            // assertion below also fixes the order of events across the two levels.
            var events = new List<string>();
            deviceManager.DeviceAddedEvent += device => events.Add("added " + device.Name);
            deviceManager.DeviceRemovedEvent += device => events.Add("removed " + device.Name);
            physicalDevice.DeviceAddedEvent += device => events.Add("added " + device.Name);
            physicalDevice.DeviceRemovedEvent += device => events.Add("removed " + device.Name);

            var bluetooth = new ServicePhysicalDevice((int)DeviceType.PhysicalBluetooth, "Bluetooth");
            session.Service.deviceManager.Attach(bluetooth);
            var keyboard = new ServiceLogicalDevice((int)DeviceType.LogicalKeyboard, "Keyboard");
            receiver.Attach(keyboard);
            Assert.Equal(2, deviceManager.Devices.Count);
            Assert.Equal(2, physicalDevice.Devices.Count);

            receiver.Detach(keyboard);
            session.Service.deviceManager.Detach(bluetooth);
            Assert.Equal(new[] { "added Bluetooth", "added Keyboard", "removed Keyboard", "removed Bluetooth" }, events);
            // After both detaches, the original broker objects must remain and must not be
            // rebuilt.
            Assert.Same(physicalDevice, Assert.Single(deviceManager.Devices));
            Assert.Same(logicalDevice, Assert.Single(physicalDevice.Devices));
        }

        [Fact]
        public void NeverListsAHODSensorOrAnIdAlreadyListed()
        {
            using var session = new ServiceSession();
            var mouse = Mouse();
            ILogicalDevice2 device = session.ConnectWith(mouse);
            IDeviceManager deviceManager = device.DeviceManager;
            var receiver = session.Service.deviceManager.physicalDevices[0];

            // These three attaches must all be ignored: a HOD sensor, a keyboard reusing the
            // mouse's id, and a cable reusing the receiver's id.
            receiver.Attach(new ServiceLogicalDevice((int)DeviceType.LogicalHODSensor, "Sensor"));
            receiver.Attach(new ServiceLogicalDevice((int)DeviceType.LogicalKeyboard, "Keyboard") { id = mouse.id });
            session.Service.deviceManager.Attach(new ServicePhysicalDevice((int)DeviceType.PhysicalWired, "Cable") { id = receiver.id });

            Assert.Same(device, Assert.Single(Assert.Single(deviceManager.Devices).Devices));
            // The first device listed under an id keeps it, so the keyboard's name never replaces
            // "Mouse".
            Assert.Equal("Mouse", device.Name);
        }

        [Fact]
        public void RaisesFirmwareVersionChangedOncePerChange()
        {
            using var session = new ServiceSession();
            var mouse = Mouse();
            mouse.firmwareVersion = 0x0102;
            ILogicalDevice2 device = session.ConnectWith(mouse);
            Assert.Equal(0x0102, device.FirmwareVersion);

            var versions = new List<ushort>();
            device.FirmwareVersionChanged += versions.Add;
            mouse.firmwareVersion = 0x0103;
            // The second write raises the service event again with the same value; the broker must
            // not pass it on.
            mouse.firmwareVersion = 0x0103;
            Assert.Equal(new ushort[] { 0x0103 }, versions);
            Assert.Equal(0x0103, device.FirmwareVersion);
        }

        [Fact]
        public void BatteryStatusFollowsTheLevelBandsAndTheChargingBits()
        {
            using var session = new ServiceSession();
            var mouse = Mouse();
            mouse.isBatteryLevelSupported = true;
            mouse.batteryLevel = 50;
            ILogicalDevice2 device = session.ConnectWith(mouse);
            Assert.Equal((50, BatteryStatus.Medium), (device.BatteryLevel, device.BatteryStatus));

            // Edges of each band: -1 is NotAvailable, 0–6 CriticalLow, 7–39 Low, 40–79 Medium, and
            // 80 or more Full.
            var bands = new[] { (-1, BatteryStatus.NotAvailable), (0, BatteryStatus.CriticalLow), (6, BatteryStatus.CriticalLow), (7, BatteryStatus.Low), (39, BatteryStatus.Low), (40, BatteryStatus.Medium), (79, BatteryStatus.Medium), (80, BatteryStatus.Full) };
            foreach (var (level, status) in bands)
            {
                mouse.batteryLevel = level;
                Assert.Equal((level, status), (device.BatteryLevel, device.BatteryStatus));
            }

            // The charging bits win over the band, whatever the level.
            mouse.chargingStatusAndState = 0x21;
            Assert.Equal(BatteryStatus.Charging, device.BatteryStatus);
            // With 0x61 the status stays FullyCharged even after the level drops to 3.
            mouse.chargingStatusAndState = 0x61;
            mouse.batteryLevel = 3;
            Assert.Equal(BatteryStatus.FullyCharged, device.BatteryStatus);
            // 0x40 matches neither charging case, so the level of 3 falls back to its band,
            // CriticalLow.
            mouse.chargingStatusAndState = 0x40;
            Assert.Equal(BatteryStatus.CriticalLow, device.BatteryStatus);
        }

        [Fact]
        public void BatteryEventsFireOnAChangeAndStaySilentOnARepeat()
        {
            using var session = new ServiceSession();
            var mouse = Mouse();
            mouse.isBatteryLevelSupported = true;
            mouse.batteryLevel = 50;
            ILogicalDevice2 device = session.ConnectWith(mouse);

            var levels = new List<int>();
            var statuses = new List<BatteryStatus>();
            device.BatteryLevelChanged += (sender, level) => levels.Add(level);
            device.BatteryStatusChanged += (sender, status) => statuses.Add(status);
            // Expected events: 60 fires only once, 90 fires and crosses into Full, 0x20 leaves the
            // status at Full, and 0x21 changes it to Charging.
            mouse.batteryLevel = 60;
            mouse.batteryLevel = 60;
            mouse.batteryLevel = 90;
            mouse.chargingStatusAndState = 0x20;
            mouse.chargingStatusAndState = 0x20;
            mouse.chargingStatusAndState = 0x21;

            Assert.Equal(new[] { 60, 90 }, levels);
            Assert.Equal(new[] { BatteryStatus.Full, BatteryStatus.Charging }, statuses);
        }

        [Fact]
        public void ADeviceWithoutBatteryOrDpiSupportReportsNeither()
        {
            using var session = new ServiceSession();
            var mouse = Mouse();
            // Values are set, but the support flags stay false, so the device must report
            // NotSupported, raise no status events, and give a DPI value of 0.
            mouse.batteryLevel = 50;
            mouse.dpiLevel = 2;
            ILogicalDevice2 device = session.ConnectWith(mouse);

            var statuses = new List<BatteryStatus>();
            device.BatteryStatusChanged += (sender, status) => statuses.Add(status);
            mouse.batteryLevel = 5;
            mouse.chargingStatusAndState = 0x20;

            Assert.Equal(BatteryStatus.NotSupported, device.BatteryStatus);
            Assert.Empty(statuses);
            Assert.Equal(0, device.DpiLevelValue);
        }

        [Fact]
        public void DpiLevelValueFollowsTheServiceLevelAndSetDPIValueWritesIt()
        {
            using var session = new ServiceSession();
            var mouse = Mouse();
            mouse.isDPILevelSupported = true;
            mouse.dpiLevel = 2;
            ILogicalDevice2 device = session.ConnectWith(mouse);
            // Service level 2 reads as 1600. The test below expects level 3 to read 2400, level 4
            // 4000, and level 1 1000.
            Assert.Equal(1600, device.DpiLevelValue);

            var values = new List<int>();
            device.DpiLevelChanged += (sender, value) => values.Add(value);
            mouse.dpiLevel = 3;
            mouse.dpiLevel = 4;
            // SetDPIValue writes the service's dpiLevel, which raises the same change event the
            // service-side writes raise.
            device.SetDPIValue(1);

            Assert.Equal(1, mouse.dpiLevel);
            Assert.Equal(new[] { 2400, 4000, 1000 }, values);
            Assert.Equal(1000, device.DpiLevelValue);
        }

        [Fact]
        public void ReadsCollabsKeysHostNamesAndThumbnailAndReportsPressedKeys()
        {
            using var session = new ServiceSession();
            var mouse = Mouse();
            mouse.isCollabsKeysSupported = true;
            mouse.PairedHostNames.AddRange(new[] { "Desk", "Laptop", "Tablet" });
            mouse.thumbnailImageRawData = new byte[] { 0x89, 0x50, 0x4E, 0x47 };
            ILogicalDevice2 device = session.ConnectWith(mouse);

            Assert.True(device.IsCollabsKeysSupported);
            // The names come from ports 1 to 3 in the order they were added.
            Assert.Equal((3, "Desk", "Laptop", "Tablet"), (device.TotalNumberOfPaiedHostName, device.PairedHostName1, device.PairedHostName2, device.PairedHostName3));
            Assert.Equal(mouse.thumbnailImageRawData, device.ThumbnailImageRawData);

            var keys = new List<int>();
            device.CollabsKeysButtonReport += (sender, key) => keys.Add(key);
            mouse.PressCollabsKey(2);
            // Key 0 is raised by the service but must not reach the broker's listeners.
            mouse.PressCollabsKey(0);
            Assert.Equal(new[] { 2 }, keys);
        }
    }
}
