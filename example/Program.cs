using DPeMClientRpcHelper.http_local_service;
using JalraRix.DPeM.Broker;
using System;
using System.Text;
using System.Threading;

namespace JalraRix.DPeM.Broker.Example
{
    /// <summary>
    /// Plays the service's part with the stand-in service and the UI's with the broker client.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var service = new LocalService();
            var dongle = new ServicePhysicalDevice((int)DeviceType.PhysicalDongle, "USB receiver");
            var mouse = new ServiceLogicalDevice((int)DeviceType.LogicalMouse, "Mouse")
            {
                isBatteryLevelSupported = true, batteryLevel = 85, isDPILevelSupported = true, dpiLevel = 2, isCollabsKeysSupported = true
            };
            mouse.PairedHostNames.AddRange(new[] { "Desk", "Laptop" });
            // The mouse is attached to the dongle, and the dongle to the manager, before the
            // client starts, so both are already present when the client first lists devices.
            dongle.Attach(mouse);
            service.deviceManager.Attach(dongle);
            // The metadata must be set before Start so the client's first read finds one update.
            service.updateManager.updateMetadata = Encoding.UTF8.GetBytes(
                "{\"version\":1,\"updates\":[{\"type\":1,\"severity\":2,\"newVersion\":\"1.2.3.4\",\"description\":\"Mouse firmware\"}]}");
            service.Start();

            IClient client = null;
            var connected = new ManualResetEventSlim();
            // Subscribe before Client.Start, or a status raised early would be missed and the wait
            // below would time out.
            Client.StatusEvent += (status, connectedClient) =>
            {
                Console.WriteLine("Status: " + status);
                if (connectedClient != null)
                {
                    client = connectedClient;
                    connected.Set();
                }
            };
            Client.Start();

            // If no connected status arrives within ten seconds, the whole demo is skipped and
            // both sides are stopped.
            if (connected.Wait(TimeSpan.FromSeconds(10)))
            {
                foreach (IPhysicalDevice physicalDevice in client.DeviceManager.Devices)
                {
                    Console.WriteLine($"{physicalDevice.Type} {physicalDevice.Name} {physicalDevice.Id}");
                    foreach (ILogicalDevice2 logicalDevice in physicalDevice.Devices)
                    {
                        Console.WriteLine($"  {logicalDevice.Type} {logicalDevice.Name} {logicalDevice.Id}");
                        // With level 85 and service DPI level 2, the device tests' mapping gives
                        // battery 85% Full, DPI 1600.
                        Console.WriteLine($"    battery {logicalDevice.BatteryLevel}% {logicalDevice.BatteryStatus}, DPI {logicalDevice.DpiLevelValue}");
                        Console.WriteLine($"    Collabs keys hosts: {logicalDevice.PairedHostName1}, {logicalDevice.PairedHostName2}");
                        logicalDevice.DpiLevelChanged += (device, dpi) => Console.WriteLine($"    DPI now {dpi}");
                        // The handler is attached first so it sees the change this write makes,
                        // which the device tests show arriving as 4000.
                        logicalDevice.SetDPIValue(4);
                        logicalDevice.LaunchUI();
                    }
                }

                // The update manager reads the metadata the service holds on a worker thread.
                IUpdateManager updateManager = client.UpdateManager;
                // The result is ignored: if the worker has not read the metadata within a second,
                // the loop below lists nothing.
                SpinWait.SpinUntil(() => updateManager.IsAnyUpdateAvailable, TimeSpan.FromSeconds(1));
                foreach (IUpdateItem item in updateManager.AllUpdateItems)
                    Console.WriteLine($"Update: {item.Type} {item.Severity} {item.NewVersion} {item.Description}");
                client.DeviceManager.LaunchUI();
                updateManager.LaunchUI();
                Console.WriteLine("UIs asked for: " + string.Join(", ", service.appSettingsManager.LaunchedUIs));
            }

            Client.Stop();
            service.Stop();
        }
    }
}
