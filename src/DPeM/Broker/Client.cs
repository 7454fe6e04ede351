/*
 * Keeps one process-wide broker connection alive by polling from a timer: Start arms the timer,
 * each tick either pings an existing connection or tries to connect, and Stop tears everything
 * down. The status, the single Client instance and the timer all live in static fields guarded by
 * one lock, so Start, Stop and ticks never interleave. StatusEvent reports status changes and
 * carries the Client only when a connection has just been made. A Client wraps the connected COM
 * object, builds settings, device and update managers from its members, and releases them all on
 * Dispose.
 */
using JalraRix.DPeM.Broker.RPC;
using JalraRix.DPeM.Broker.RPC.Helper;
using System;
using System.Runtime.InteropServices;
using Timer = System.Timers.Timer;

namespace JalraRix.DPeM.Broker
{
    public sealed class Client : IClient, IDisposable
    {
        /// <summary>
        /// Created in Start and set to null in Stop, both under the lock, so it is null exactly
        /// while the status is Stopped.
        /// </summary>
        private static Timer _connectionHelperTimer = null;

        private static ClientStatus _status = ClientStatus.Stopped;
        /// <summary>
        /// The current connection's wrapper; set only when Connect succeeds, and disposed on Stop
        /// or after a failed ping.
        /// </summary>
        private static Client _client;

        private bool _disposed;

        /// <summary>
        /// Raised while the lock is held, and for ticks on the timer's thread-pool thread; the
        /// second argument is the new Client only for Connected, otherwise null.
        /// </summary>
        public static event Action<ClientStatus, IClient> StatusEvent;

        private static ClientStatus Status
        {
            get
            {
                return _status;
            }
        }

        private static object _thisLock = new object();

        public static void Start()
        {
            lock (_thisLock)
            {
                // Calling Start while not Stopped does nothing, so a second timer is never
                // created.
                if (_status == ClientStatus.Stopped)
                {
                    _status = ClientStatus.Starting;
                    StatusEvent?.Invoke(_status, null);

                    _connectionHelperTimer = new Timer();
                    _connectionHelperTimer.Elapsed += _connectionHelperTimer_Elapsed;
                    // The first tick follows almost at once (1 ms); later ticks use the 3000 ms
                    // interval set at the end of each tick.
                    _connectionHelperTimer.Interval = 1f;
                    _connectionHelperTimer.Start();
                }
            }
        }

        public static void Stop()
        {
            lock (_thisLock)
            {
                // Stopping an already stopped client is a no-op, which also keeps the null timer
                // from being touched.
                if (_status != ClientStatus.Stopped)
                {
                    _connectionHelperTimer.Stop();
                    _connectionHelperTimer.Dispose();
                    _connectionHelperTimer = null;

                    _status = ClientStatus.Stopped;
                    StatusEvent?.Invoke(_status, null);

                    if (_client != null)
                    {
                        _client.Dispose();
                        _client = null;
                    }

                    RPC.Helper.ConnectionHelper.Disconnect();
                }
            }
        }

        #region API-Handling
        private static void _connectionHelperTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (_thisLock)
            {
                // A tick queued before Stop may still run after it; once it gets the lock it sees
                // Stopped and returns, because the timer is null by then.
                if (_status != ClientStatus.Stopped)
                {
                    // Stopping the timer for the length of the tick keeps slow Connect or Ping
                    // calls from overlapping with the next tick.
                    _connectionHelperTimer.Stop();

                    try
                    {
                        if (_status == ClientStatus.Connected)
                        {
                            // Any non-zero ping result counts as a lost connection: the client is
                            // dropped, and because the status is no longer Connected the next tick
                            // tries Connect again.
                            if (RPC.Helper.ConnectionHelper.Ping() != 0)
                            {
                                _status = ClientStatus.ErrorDisconnected;
                                StatusEvent?.Invoke(_status, null);

                                if (_client != null)
                                {
                                    _client.Dispose();
                                    _client = null;
                                }

                                RPC.Helper.ConnectionHelper.Disconnect();
                            }
                        }
                        else
                        {
                            uint nativeHResult;
                            dynamic comObject;

                            // Connect is tried from Starting and from every error state.
                            nativeHResult = RPC.Helper.ConnectionHelper.Connect(out comObject);
                            if (nativeHResult == 0)
                            {
                                _client = new Client(comObject);
                                _status = ClientStatus.Connected;
                                StatusEvent?.Invoke(_status, _client);
                            }
                            else if (nativeHResult == 1722)
                            {
                                // Each error status fires the event only when it changes, so
                                // failures of one kind every 3 seconds raise it once; for example,
                                // two 1722 results in a row give one ErrorDisconnected event.
                                if (_status != ClientStatus.ErrorDisconnected)
                                {
                                    _status = ClientStatus.ErrorDisconnected;
                                    StatusEvent?.Invoke(_status, null);
                                }
                            }
                            else if (nativeHResult == 5)
                            {
                                if (_status != ClientStatus.ErrorAccessDenied)
                                {
                                    _status = ClientStatus.ErrorAccessDenied;
                                    StatusEvent?.Invoke(_status, null);
                                }
                            }
                            else
                            {
                                // Any result other than 0, 1722 or 5 maps to ErrorUnknow.
                                if (_status != ClientStatus.ErrorUnknow)
                                {
                                    _status = ClientStatus.ErrorUnknow;
                                    StatusEvent?.Invoke(_status, null);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Restarted even when a call or the client's constructor throws, so the
                        // next tick retries.
                        _connectionHelperTimer.Interval = 3000f;
                        _connectionHelperTimer.Start();
                    }
                }
            }
        }
        #endregion

        public int APIVersion
        {
            get
            {
                return _apiVersion;
            }
        }
        private int _apiVersion;

        public ServiceStatus ServiceStatus
        {
            get
            {
                return _serviceStatus;
            }
        }
        private ServiceStatus _serviceStatus;

        public IDeviceManager DeviceManager
        {
            get
            {
                return _deviceManager;
            }
        }
        private DeviceManager _deviceManager;

        public IUpdateManager UpdateManager
        {
            get
            {
                return _updateManager;
            }
        }
        private UpdateManager _updateManager;

        internal SettingsManager SettingsManager
        {
            get
            {
                return _settingsManager;
            }
        }
        private SettingsManager _settingsManager;

        /// <summary>
        /// Late-bound COM object whose members are resolved at run time, so a missing member
        /// surfaces as an exception from the constructor rather than at compile time.
        /// </summary>
        private dynamic _comObject;
        /// <summary>
        /// Private, so instances come only from a successful Connect in a tick. Each manager
        /// receives this Client and its own sub-object of the COM object.
        /// </summary>
        private Client(dynamic comObject)
        {
            _comObject = comObject;
            _apiVersion = _comObject.brokerApiVersion;
            _serviceStatus = (ServiceStatus)_comObject.serviceStatus;
            _settingsManager = new SettingsManager(this, _comObject.appSettingsManager);
            _deviceManager = new DeviceManager(this, _comObject.deviceManager);
            _updateManager = new UpdateManager(this, _comObject.updateManager);
        }

        /// <summary>
        /// The finalizer passes false, so it only marks the object disposed; the managers and the
        /// COM object are released only through Dispose().
        /// </summary>
        ~Client()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded by _disposed, so repeated calls do nothing. Each manager is disposed in its own
        /// try so one failure does not stop the rest, and the COM object is released last, after
        /// the managers built from it.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;

                if (disposing)
                {
                    if (_deviceManager != null)
                    {
                        try
                        {
                            _deviceManager.Dispose();
                        }
                        catch (Exception)
                        {

                        }
                        _deviceManager = null;
                    }

                    if (_updateManager != null)
                    {
                        try
                        {
                            _updateManager.Dispose();
                        }
                        catch (Exception)
                        {

                        }
                        _updateManager = null;
                    }

                    if (_settingsManager != null)
                    {
                        try
                        {
                            _settingsManager.Dispose();
                        }
                        catch (Exception)
                        {

                        }
                        _settingsManager = null;
                    }

                    try
                    {
                        if (_comObject != null)
                        {
                            // Decrements the runtime callable wrapper's reference count for the
                            // COM object.
                            Marshal.ReleaseComObject(_comObject);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    _comObject = null;
                }
            }
        }
    }
}
