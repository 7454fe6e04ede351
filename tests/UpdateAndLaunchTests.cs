/*
 * Exercises the broker library's update manager against an in-process service session. Each test
 * writes raw JSON update metadata into the service, then checks the items, availability flag,
 * change event and UI launches that the library reports. Writing updateMetadata is the trigger.
 * Assertions right after a write expect the library to have re-read it already, while the first
 * read after connecting needs a wait. The last test rewrites the metadata from two threads while
 * enumerating, and requires every list it sees to be complete.
 */
using DPeMClientRpcHelper.http_local_service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace JalraRix.DPeM.Broker.Tests
{
    public class UpdateAndLaunchTests
    {
        /// <summary>
        /// Type 1 and severity 1 come back as UpdateTypeFirmware and UpdateSeverityCritical, as the
        /// first test asserts.
        /// </summary>
        private const string OneUpdate = "{\"version\":1,\"updates\":[{\"type\":1,\"severity\":1,\"newVersion\":\"1.2.0.0\",\"description\":\"Mouse firmware\"}]}";

        /// <summary>
        /// Connects while the service holds one update, and waits for the library's first read.
        /// </summary>
        private static IUpdateManager ConnectWithOneUpdate(ServiceSession session)
        {
            session.Service.updateManager.updateMetadata = Encoding.UTF8.GetBytes(OneUpdate);
            IUpdateManager updateManager = session.Connect().UpdateManager;
            // Availability turning true is the signal that the one item is loaded; later writes in
            // these tests are asserted without such a wait.
            ServiceSession.WaitUntil(() => updateManager.IsAnyUpdateAvailable);
            return updateManager;
        }

        /// <summary>
        /// Joins the four fields with single spaces, so an item without newVersion and description
        /// ends in two trailing spaces, as in the second expected string below.
        /// </summary>
        private static string Describe(IUpdateItem item)
        {
            return $"{item.Type} {item.Severity} {item.NewVersion} {item.Description}";
        }

        [Fact]
        public void ReadsTheMetadataHeldAtConnectAndReplacesItWithNewMetadata()
        {
            using var session = new ServiceSession();
            IUpdateManager updateManager = ConnectWithOneUpdate(session);
            Assert.Equal("UpdateTypeFirmware UpdateSeverityCritical 1.2.0.0 Mouse firmware", Describe(Assert.Single(updateManager.AllUpdateItems)));

            session.Service.updateManager.updateMetadata = Encoding.UTF8.GetBytes(
                "{\"version\":2,\"updates\":[{\"type\":0,\"severity\":3,\"newVersion\":\"4.0.0.1\",\"description\":\"Installer\"},{\"type\":9,\"severity\":0}]}");
            // Type 9 maps to UpdateTypeUknown and severity 0 to UpdateSeverityUnknown, and the
            // items keep the order of the JSON array.
            Assert.Equal(new[] { "UpdateTypeFullInstaller UpdateSeverityOptional 4.0.0.1 Installer", "UpdateTypeUknown UpdateSeverityUnknown  " },
                updateManager.AllUpdateItems.Select(Describe));
            Assert.True(updateManager.IsAnyUpdateAvailable);
        }

        [Fact]
        public void MetadataWithoutUpdatesLeavesNoItemsAndTheAvailabilityEventFiresOnlyOnAFlip()
        {
            using var session = new ServiceSession();
            IUpdateManager updateManager = ConnectWithOneUpdate(session);
            var flips = new List<bool>();
            updateManager.IsAnyUpdateAvailableChanged += flips.Add;

            // Trace: OneUpdate again keeps availability true, so no event fires. Empty bytes give
            // 0 items and flip to false. Version-only metadata and updates without a version stay
            // at 0 items with no further event. OneUpdate then flips back to true, hence exactly
            // false, true.
            foreach (string metadata in new[] { OneUpdate, "", "{\"version\":1}", "{\"updates\":[{\"type\":1}]}", OneUpdate })
            {
                session.Service.updateManager.updateMetadata = Encoding.UTF8.GetBytes(metadata);
                Assert.Equal(metadata == OneUpdate ? 1 : 0, updateManager.AllUpdateItems.Count);
            }
            Assert.Equal(new[] { false, true }, flips);
        }

        [Fact]
        public void LaunchesEachUIThroughTheServiceAppSettings()
        {
            using var session = new ServiceSession();
            var mouse = new ServiceLogicalDevice((int)DeviceType.LogicalMouse, "Mouse");
            session.Service.updateManager.updateMetadata = Encoding.UTF8.GetBytes(OneUpdate);
            ILogicalDevice2 device = session.ConnectWith(mouse);
            IUpdateManager updateManager = device.DeviceManager.Client.UpdateManager;
            ServiceSession.WaitUntil(() => updateManager.IsAnyUpdateAvailable);

            // Of the four launches, three are recorded: the device UI with the mouse id as a
            // braced GUID, the add-device UI and the updates UI. The last call, made after the
            // metadata is emptied, adds nothing, per the assertion.
            device.LaunchUI();
            device.DeviceManager.LaunchUI();
            updateManager.LaunchUI();
            session.Service.updateManager.updateMetadata = new byte[0];
            updateManager.LaunchUI();

            Assert.Equal(new[] { "DeviceUI " + Guid.Parse(mouse.id).ToString("B"), "AddDeviceUI", "UpdatesUI" }, session.Service.appSettingsManager.LaunchedUIs);
        }

        [Fact]
        public void AListReadWhileMetadataIsRebuiltOnTwoThreadsIsWhole()
        {
            using var session = new ServiceSession();
            string item = "{\"type\":1,\"severity\":1}";
            byte[] metadata = Encoding.UTF8.GetBytes("{\"version\":1,\"updates\":[" + string.Join(",", Enumerable.Repeat(item, 100)) + "]}");
            session.Service.updateManager.updateMetadata = metadata;
            IUpdateManager updateManager = session.Connect().UpdateManager;
            ServiceSession.WaitUntil(() => updateManager.IsAnyUpdateAvailable);

            // Two rebuilds at once, as the first read and a change event can run.
            Action rebuild = () => { for (int i = 0; i < 200; i++) session.Service.updateManager.updateMetadata = metadata; };
            // Each writer assigns the same 100-item metadata 200 times; the loop keeps enumerating
            // until both finish and fails on any partial list.
            Task writers = Task.WhenAll(Task.Run(rebuild), Task.Run(rebuild));
            while (!writers.IsCompleted)
            {
                int count = 0;
                foreach (IUpdateItem updateItem in updateManager.AllUpdateItems)
                    count++;
                Assert.Equal(100, count);
            }
        }
    }
}
