/*
 * Connection states; Connected lets the helper's device reads and writes proceed.
 */
namespace SdkHelper
{
    public enum eStateConnect
    {
        Disconnected,
        Connected,
        Connecting,
        Disconnecting,
        Getting
    }
}
