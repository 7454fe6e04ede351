using DPeMClientRpcHelper.http_local_service;
using System.Threading;
using Xunit;

namespace JalraRix.DPeM.Broker.Tests
{
    public class ConnectingTests
    {
        [Fact]
        public void ConnectsToTheRunningServiceAndDropsAtThePingAfterItStops()
        {
            using var session = new ServiceSession();
            session.Service.brokerApiVersion = 3;
            session.Service.serviceStatus = (int)ServiceStatus.ErrorUpdateManagerStart;

            IClient client = session.Connect();
            Assert.Equal(3, client.APIVersion);
            Assert.Equal(ServiceStatus.ErrorUpdateManagerStart, client.ServiceStatus);

            // No further call is made: the next ping finds the service gone, and the client
            // reports the loss on its own.
            session.Service.Stop();
            Assert.Equal(ClientStatus.ErrorDisconnected, session.Next().Status);

            Client.Stop();
            Assert.Equal(ClientStatus.Stopped, session.Next().Status);
        }

        [Fact]
        public void RetriesUntilTheServiceRunsAndAdmitsTheCaller()
        {
            using var session = new ServiceSession();
            Client.Start();
            Assert.Equal(ClientStatus.Starting, session.Next().Status);
            // No service is running yet, so the first attempt gets 1722 and reports
            // ErrorDisconnected.
            Assert.Equal(ClientStatus.ErrorDisconnected, session.Next().Status);

            session.Service.RefuseCallers = true;
            session.Service.Start();
            // The next retry reaches the service but gets 5, which reports as access denied.
            Assert.Equal(ClientStatus.ErrorAccessDenied, session.Next().Status);

            session.Service.RefuseCallers = false;
            var connected = session.Next();
            Assert.Equal(ClientStatus.Connected, connected.Status);
            Assert.NotNull(connected.Client);
        }

        [Fact]
        public void RetriesAfterAConnectThatThrows()
        {
            using var session = new ServiceSession();
            var receiver = new ServicePhysicalDevice((int)DeviceType.PhysicalDongle, "Receiver");
            var sensor = new ServiceLogicalDevice((int)DeviceType.LogicalHODSensor, "Sensor");
            receiver.Attach(sensor);
            session.Service.deviceManager.Attach(receiver);

            // Releasing the skipped sensor throws here, and with it the first connect.
            session.Service.Start();
            Client.Start();
            Assert.Equal(ClientStatus.Starting, session.Next().Status);
            // This gives the failing connect time to be retried at least once while the sensor is
            // still attached.
            Thread.Sleep(500);

            // Once the sensor is gone, the next retry succeeds.
            receiver.Detach(sensor);
            Assert.Equal(ClientStatus.Connected, session.Next().Status);
        }
    }
}
