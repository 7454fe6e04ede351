using DPeMClientRpcHelper.http_local_service;
using System;
using System.Collections.Concurrent;
using System.Threading;
using Xunit;

// Client is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalraRix.DPeM.Broker.Tests
{
    /// <summary>
    /// Plays the service's part with the stand-in and records each status Client reports; disposing
    /// it stops the client and the service.
    /// </summary>
    internal sealed class ServiceSession : IDisposable
    {
        public readonly LocalService Service = new LocalService();
        private readonly BlockingCollection<(ClientStatus Status, IClient Client)> _statuses = new BlockingCollection<(ClientStatus, IClient)>();

        public ServiceSession()
        {
            Client.StatusEvent += OnStatus;
        }

        private void OnStatus(ClientStatus status, IClient client)
        {
            _statuses.Add((status, client));
        }

        public (ClientStatus Status, IClient Client) Next()
        {
            Assert.True(_statuses.TryTake(out var next, TimeSpan.FromSeconds(10)), "no status reported");
            return next;
        }

        /// <summary>
        /// Starts the service, then the client, and hands over the client that Connected carries.
        /// </summary>
        public IClient Connect()
        {
            Service.Start();
            Client.Start();
            Assert.Equal(ClientStatus.Starting, Next().Status);
            var connected = Next();
            Assert.Equal(ClientStatus.Connected, connected.Status);
            return connected.Client;
        }

        /// <summary>
        /// Attaches the logical device to a USB receiver, connects and hands over its broker device.
        /// </summary>
        public ILogicalDevice2 ConnectWith(ServiceLogicalDevice logicalDevice)
        {
            var receiver = new ServicePhysicalDevice((int)DeviceType.PhysicalDongle, "Receiver");
            receiver.Attach(logicalDevice);
            Service.deviceManager.Attach(receiver);
            return (ILogicalDevice2)Connect().DeviceManager.Devices[0].Devices[0];
        }

        /// <summary>
        /// Waits for what the library does on a worker thread, such as its first metadata read.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)), "condition not met");
        }

        public void Dispose()
        {
            Client.Stop();
            Client.StatusEvent -= OnStatus;
            Service.Stop();
        }
    }
}
