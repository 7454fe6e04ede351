// Stand-in for the DPeM Client Service: a plain in-process service that the caller starts and
// stops, and whose values the caller changes to play the service's part. Its lower-case members
// are the ones the broker library reads from the service's COM objects.
using System;
using System.Collections.Generic;

namespace DPeMClientRpcHelper.http_local_service
{
    /// <summary>
    /// The service and its broker object. One service at a time runs in the process.
    /// </summary>
    public class LocalService
    {
        private static volatile LocalService _running;

        internal static LocalService Running => _running;

        public bool IsRunning => _running == this;

        /// <summary>
        /// While true, Connect answers access denied.
        /// </summary>
        public bool RefuseCallers { get; set; }

        public int brokerApiVersion { get; set; } = 1;
        public int serviceStatus { get; set; } = 255;
        public AppSettingsManager appSettingsManager { get; } = new AppSettingsManager();
        public ServiceDeviceManager deviceManager { get; } = new ServiceDeviceManager();
        public ServiceUpdateManager updateManager { get; } = new ServiceUpdateManager();

        public void Start()
        {
            _running = this;
        }

        public void Stop()
        {
            if (_running == this)
                _running = null;
        }

        /// <summary>
        /// Calls each handler of an event in turn and, as a COM event source does with a failing
        /// sink, goes on past one that throws.
        /// </summary>
        internal static void Raise(Delegate handlers, params object[] args)
        {
            if (handlers == null)
                return;

            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Opens the app's screens; the stand-in records which one was asked for.
    /// </summary>
    public class AppSettingsManager
    {
        private readonly List<string> _launchedUIs = new List<string>();

        /// <summary>
        /// "DeviceUI {id}", "AddDeviceUI" or "UpdatesUI", in the order they were asked for.
        /// </summary>
        public IReadOnlyList<string> LaunchedUIs
        {
            get { lock (_launchedUIs) return _launchedUIs.ToArray(); }
        }

        public void launchDeviceUI(string deviceId) => Launched("DeviceUI " + deviceId);

        public void launchAddDeviceUI() => Launched("AddDeviceUI");

        public void launchUpdatesUI() => Launched("UpdatesUI");

        private void Launched(string ui)
        {
            lock (_launchedUIs)
                _launchedUIs.Add(ui);
        }
    }

    /// <summary>
    /// Holds the update metadata as JSON bytes and raises updateMetadataChanged when it is set.
    /// </summary>
    public class ServiceUpdateManager
    {
        private byte[] _updateMetadata = new byte[0];

        public event Action<byte[]> updateMetadataChanged;

        public byte[] updateMetadata
        {
            get { return _updateMetadata; }
            set
            {
                _updateMetadata = value;
                LocalService.Raise(updateMetadataChanged, value);
            }
        }
    }
}
