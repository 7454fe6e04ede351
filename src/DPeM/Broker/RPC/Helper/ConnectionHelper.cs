using DPeMClientRpcHelper.http_local_service;

namespace JalraRix.DPeM.Broker.RPC.Helper
{
    /// <summary>
    /// Reaches the DPeM Client Service through the RPC helper. Client calls it only under its
    /// own lock, so one connection at a time is held here.
    /// </summary>
    internal static class ConnectionHelper
    {
        private static RpcConnection _connection;

        /// <summary>
        /// 0 hands over the service's broker object; 1722 means the RPC server is unavailable, 5
        /// that access is denied.
        /// </summary>
        public static uint Connect(out dynamic comObject)
        {
            var connection = new RpcConnection();
            uint result = connection.Connect(out comObject);
            if (result == 0)
            {
                _connection = connection;
            }
            return result;
        }

        /// <summary>
        /// 0 while the service is alive.
        /// </summary>
        public static uint Ping()
        {
            return _connection?.Ping() ?? RpcConnection.RpcServerUnavailable;
        }

        public static void Disconnect()
        {
            _connection?.Disconnect();
            _connection = null;
        }
    }
}
