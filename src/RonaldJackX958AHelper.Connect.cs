namespace SdkHelper
{
    public partial class RonaldJackX958AHelper
    {
        /// <summary>
        /// Connects to the terminal at ip:port. On failure the SDK's error code goes to the log.
        /// </summary>
        public bool Connect(string ip, int port)
        {
            this.IP4 = ip;
            this.PORT = port;
            this.StateConnect = eStateConnect.Connecting;
            if (this.sdk.Connect_Net(ip, port))
            {
                this.StateConnect = eStateConnect.Connected;
                return true;
            }
            int idwErrorCode = 0;
            this.sdk.GetLastError(ref idwErrorCode);
            _log($"Kết nối thất bại, mã lỗi = {idwErrorCode}");
            this.StateConnect = eStateConnect.Disconnected;
            return false;
        }

        public void Disconnect()
        {
            this.sdk.Disconnect();
            this.StateConnect = eStateConnect.Disconnected;
        }
    }
}
