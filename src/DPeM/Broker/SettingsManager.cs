/*
 * Forwards screen-launch requests to the service's COM app-settings object and releases that
 * object once on Dispose. After disposal, every launch call does nothing.
 */
using System;

namespace JalraRix.DPeM.Broker
{
    /// <summary>
    /// Wraps the service's COM app settings object, which opens the app's screens.
    /// </summary>
    internal class SettingsManager : IDisposable
    {
        private bool _disposed = false;
        private dynamic _comObject;

        public SettingsManager(Client client, dynamic comObject)
        {
            _comObject = comObject;
        }
        /// <summary>
        /// Passes false so the finalizer never touches the COM object, which may already be
        /// finalized.
        /// </summary>
        ~SettingsManager() => Dispose(disposing: false);

        /// <summary>
        /// The device id is expected in "B" format.
        /// </summary>
        public void LaunchDeviceUI(string deviceId)
        {
            // A disposed wrapper has already dropped its COM reference, so calls after Dispose are
            // skipped.
            if (!_disposed)
            {
                _comObject.launchDeviceUI(deviceId);
            }
        }
        public void LaunchAddDeviceUI()
        {
            if (!_disposed)
            {
                _comObject.launchAddDeviceUI();
            }
        }
        public void LaunchUpdatesUI()
        {
            if (!_disposed)
            {
                _comObject.launchUpdatesUI();
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Set first, so a second Dispose, or the finalizer after a missed Dispose, returns
                // without releasing again.
                _disposed = true;
                if (disposing)
                {
                    if (_comObject != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(_comObject);
                        _comObject = null;
                    }
                }
            }
        }
    }
}
