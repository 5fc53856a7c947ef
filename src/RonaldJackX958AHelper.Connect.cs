/*
 * Opens and closes the helper's link to the terminal through its sdk object and keeps StateConnect
 * in step: Connecting during the attempt, then Connected or Disconnected. After a successful
 * connect it registers for real-time events; after a failed one it reads the SDK's last error code
 * and logs it. SubscribeSdkEvents wires fifteen SDK events to handlers on this helper.
 */
namespace SdkHelper
{
    public partial class RonaldJackX958AHelper
    {
        /// <summary>
        /// Connects to the terminal at ip:port. On failure the SDK's error code goes to the log.
        /// </summary>
        public bool Connect(string ip, int port)
        {
            // Stored before the attempt, so they hold the last address tried even when Connect
            // fails.
            this.IP4 = ip;
            this.PORT = port;
            this.StateConnect = eStateConnect.Connecting;
            if (this.sdk.Connect_Net(ip, port))
            {
                // Mask 65535 has all sixteen low bits set. This runs on every successful connect;
                // in the stub terminal, Disconnect cancels the registration, so real-time events
                // after a reconnect depend on this call.
                this.sdk.RegEvent(dwMachineNumber, 65535);
                this.StateConnect = eStateConnect.Connected;
                return true;
            }
            int idwErrorCode = 0;
            // The code must be read right after the failed Connect_Net, before another SDK call
            // can replace it; with the stub terminal a malformed address gives -2.
            this.sdk.GetLastError(ref idwErrorCode);
            _log($"Kết nối thất bại, mã lỗi = {idwErrorCode}");
            this.StateConnect = eStateConnect.Disconnected;
            return false;
        }

        /// <summary>
        /// StateConnect becomes Disconnected whatever the SDK reports; with the stub terminal,
        /// users and logs survive for the next Connect.
        /// </summary>
        public void Disconnect()
        {
            this.sdk.Disconnect();
            this.StateConnect = eStateConnect.Disconnected;
        }

        // Once per helper, so a reconnect does not double the handlers.
        private void SubscribeSdkEvents()
        {
            // For each verification the stub raises OnVerify and then OnAttTransactionEx, so both
            // handlers below see every person.
            this.sdk.OnEnrollFinger += this.Sdk_OnEnrollFinger;
            this.sdk.OnKeyPress += this.Sdk_OnKeyPress;
            this.sdk.OnEmptyCard += this.Sdk_OnEmptyCard;
            this.sdk.OnWriteCard += this.Sdk_OnWriteCard;
            this.sdk.OnAttTransaction += this.Sdk_OnAttTransaction;
            this.sdk.OnEnrollFingerEx += this.Sdk_OnEnrollFingerEx;
            this.sdk.OnAttTransactionEx += this.Sdk_OnAttTransactionEx;
            this.sdk.OnDoor += this.Sdk_OnDoor;
            this.sdk.OnAlarm += this.Sdk_OnAlarm1;
            this.sdk.OnHIDNum += this.Sdk_OnHIDNum;
            this.sdk.OnNewUser += this.Sdk_OnNewUser;
            this.sdk.OnDeleteTemplate += this.Sdk_OnDeleteTemplate;
            this.sdk.OnFingerFeature += this.Sdk_OnFingerFeature;
            this.sdk.OnVerify += this.Sdk_OnVerify;
            this.sdk.OnFinger += this.Sdk_OnFinger;
        }
    }
}
