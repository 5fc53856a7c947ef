/*
 * Contract for a device helper that writes or deletes users with or without face data, reads users
 * back, saves their photos to a folder, clears the real-time log and exposes its IPv4 address.
 */
using ChamCong.InterfaceHub;

namespace SdkHelper
{
    public interface IDataUser
    {
        bool save(System.Collections.Generic.List<UserData> data, eSyncTB eSyncTB, bool clearAllData = false, System.Action<string, bool> reportLog = null);

        void ClearRtLog();

        string IP4 { get; }

        System.Collections.Generic.List<UserData> GetAllInfoUser(System.Action<string, bool> reportLog = null);

        bool GetAllPhotoUser(string pathFolderSaveFile, System.Action<string, bool> reportLog = null);

        bool saveIFace(System.Collections.Generic.List<UserData> data, eSyncTB eSyncTB, bool clearAllData = false, System.Action<string, bool> reportLog = null);
    }
}
