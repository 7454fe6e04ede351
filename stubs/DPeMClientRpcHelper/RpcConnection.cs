// Stand-in for the RPC helper (DPeMClientRpcHelper) that reaches the DPeM Client Service. The
// real helper talks RPC to a Windows service; this one reaches the LocalService started in the
// same process.
namespace DPeMClientRpcHelper.http_local_service
{
    /// <summary>
    /// One caller's connection to the service. Results are Win32 codes: 0 on success, 1722 when
    /// the RPC server is unavailable, 5 when access is denied.
    /// </summary>
    public class RpcConnection
    {
        public const uint Success = 0;
        public const uint AccessDenied = 5;
        public const uint RpcServerUnavailable = 1722;

        private LocalService _service;

        /// <summary>
        /// Hands over the running service's broker object when the service admits the caller.
        /// </summary>
        public uint Connect(out object broker)
        {
            broker = null;
            LocalService service = LocalService.Running;
            if (service == null)
                return RpcServerUnavailable;
            if (service.RefuseCallers)
                return AccessDenied;

            _service = service;
            broker = service;
            return Success;
        }

        /// <summary>
        /// Answers 0 while the service this connection reached is still running.
        /// </summary>
        public uint Ping()
        {
            return _service != null && _service.IsRunning ? Success : RpcServerUnavailable;
        }

        public void Disconnect()
        {
            _service = null;
        }
    }
}
