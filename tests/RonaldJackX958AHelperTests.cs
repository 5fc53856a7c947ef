using ChamCong.InterfaceHub;
using ClassLibraryHelper;
using SdkHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SdkHelper.Tests
{
    public class RonaldJackX958AHelperTests : IDisposable
    {
        private class ListLoger : ILoger
        {
            public readonly List<string> Lines = new List<string>();

            public void _log(string msg)
            {
                this.Lines.Add(msg);
            }
        }

        private readonly ListLoger loger = new ListLoger();
        private readonly RonaldJackX958AHelper helper;
        private readonly List<string> reports = new List<string>();

        public RonaldJackX958AHelperTests()
        {
            this.helper = new RonaldJackX958AHelper(this.loger);
            Assert.True(this.helper.Connect("127.0.0.1", 4370));
        }

        public void Dispose()
        {
            this.helper.Dispose();
        }

        /// <summary>
        /// The ok flag is dropped; tests match on message text only.
        /// </summary>
        private void Report(string message, bool ok)
        {
            this.reports.Add(message);
        }

        private static UserData User(string pin, string card, string face = null, string name = null)
        {
            // Length follows the face string; "FACE-1" gives 6, which GetAllFaceUser hands back
            // unchanged.
            return new UserData { Pin = pin, Name = name ?? "NV " + pin, Password = "", CardNo = card, Face = face, Length = face?.Length ?? 0 };
        }

        [Fact]
        public void Connect_SetsAddress_AndDisposeDisconnects()
        {
            Assert.Equal(eStateConnect.Connected, this.helper.StateConnect);
            // The text form shows the address stored by Connect, in brackets.
            Assert.Equal("[127.0.0.1:4370]", this.helper.ToString());

            this.helper.Dispose();

            Assert.Equal(eStateConnect.Disconnected, this.helper.StateConnect);
            // False because the stub fails every call once it is no longer connected.
            Assert.False(this.helper.EnableDevice(RonaldJackX958AHelper.dwMachineNumber, true));
        }

        [Fact]
        public void Connect_BadAddress_StaysDisconnectedAndLogsErrorCode()
        {
            var other = new RonaldJackX958AHelper(this.loger);

            // 300 is not a valid octet, so the stub's address check fails with error -2. The log
            // line starts with the IP and a tab, then carries the negative code.
            Assert.False(other.Connect("300.1.2.3", 4370));

            Assert.Equal(eStateConnect.Disconnected, other.StateConnect);
            Assert.Contains(this.loger.Lines, l => l.StartsWith("300.1.2.3\t") && l.Contains("mã lỗi = -"));
        }

        [Fact]
        public void Save_WritesCards_ClearAllKeepsOnlyNew_DeleteRemoves()
        {
            Assert.True(this.helper.save(new List<UserData> { User("1", "1001"), User("2", "1002") }, eSyncTB.set, reportLog: this.Report));
            Assert.Equal(new[] { "1:1001", "2:1002" }, this.helper.GetAllInfoUser().Select(u => u.Pin + ":" + u.CardNo));
            Assert.Contains("127.0.0.1 đã xử lí 2/2 thẻ", this.reports);

            // The attendance record is made before the clearing save, and GetLog still shows it
            // afterwards. Clearing all data therefore removes users but not the attendance log,
            // while only pin 3 remains as a user.
            this.helper.sdk.Verify("1", 1, 0, new DateTime(2026, 3, 5, 7, 4, 9));
            Assert.True(this.helper.save(new List<UserData> { User("3", "1003") }, eSyncTB.set, clearAllData: true));
            Assert.Equal(new[] { "3" }, this.helper.GetAllInfoUser().Select(u => u.Pin));
            Assert.Contains("SSR_GetGeneralLogData: success = True, sdwEnrollNumber = 1,", this.helper.GetLog());

            Assert.True(this.helper.save(new List<UserData> { User("3", "1003") }, eSyncTB.delete));
            Assert.Empty(this.helper.GetAllInfoUser());
        }

        [Fact]
        public void Save_FailsWhenNotConnected_ForGet_AndForARefusedUser()
        {
            // The stub refuses an empty pin, so only 1 of 2 users is saved and save returns false.
            var users = new List<UserData> { User("1", "1001"), User("", "1002") };

            Assert.False(this.helper.save(users, eSyncTB.set, reportLog: this.Report));
            Assert.Contains("127.0.0.1 Lưu thành công: 1/2", this.reports);

            // get is not supported; the test expects the unsupported-task message twice in the
            // reports for this two-user list.
            Assert.False(this.helper.save(users, eSyncTB.get, reportLog: this.Report));
            Assert.Equal(2, this.reports.Count(r => r.Contains("Tác vụ này ko đc hỗ trợ")));

            this.helper.Disconnect();
            // After Disconnect, save reports the lost connection instead of trying each user.
            Assert.False(this.helper.save(users, eSyncTB.set, reportLog: this.Report));
            Assert.Contains("127.0.0.1 Mất kết nối thiết bị", this.reports);
        }

        [Fact]
        public void SaveIFace_WritesThenDeletesFaces()
        {
            Assert.True(this.helper.saveIFace(new List<UserData> { User("1", "1001", "FACE-1") }, eSyncTB.set));
            var face = Assert.Single(this.helper.GetAllFaceUser());
            Assert.Equal(("1", "FACE-1", 6), (face.Pin, face.Face, face.Length));

            // Deleting by face also removes the user, so afterwards neither the face nor the user
            // is left.
            Assert.True(this.helper.saveIFace(new List<UserData> { User("1", "1001") }, eSyncTB.delete, reportLog: this.Report));
            Assert.Empty(this.helper.GetAllFaceUser());
            Assert.Empty(this.helper.GetAllInfoUser());
        }

        [Fact]
        public void GetAllInfoUser_ReadsCardAndFace_CutsNameAtNul_GetAllFaceUserOnlyFaces()
        {
            this.helper.saveIFace(new List<UserData> { User("1", "1001", "FACE-1") }, eSyncTB.set);
            // The name holds a NUL character; GetAllInfoUser keeps only the part before it, giving
            // "Lan".
            this.helper.save(new List<UserData> { User("2", "1002", name: "Lan\0rác") }, eSyncTB.set);

            var all = this.helper.GetAllInfoUser(this.Report);

            // User 2 has no face, so its last field is empty.
            Assert.Equal(new[] { "1|NV 1|1001|FACE-1", "2|Lan|1002|" }, all.Select(u => $"{u.Pin}|{u.Name}|{u.CardNo}|{u.Face}"));
            Assert.Contains("127.0.0.1 Thành công, 2 thẻ", this.reports);
            Assert.Equal(new[] { "1" }, this.helper.GetAllFaceUser().Select(u => u.Pin));
        }

        [Fact]
        public void GetAllPhotoUser_SavesOnePhotoPerUser_AndReportsWhenNotConnected()
        {
            // A fresh folder per run keeps earlier photos out of the file list; the finally block
            // removes it.
            string folder = Path.Combine(Path.GetTempPath(), "sdkhelper-" + Guid.NewGuid());
            try
            {
                this.helper.save(new List<UserData> { User("1", "1001"), User("2", "1002") }, eSyncTB.set);

                Assert.True(this.helper.GetAllPhotoUser(folder));
                // The stub writes one empty file per user, named by pin. The names are sorted
                // because Directory.GetFiles guarantees no order.
                Assert.Equal(new[] { "1.jpg", "2.jpg" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));

                this.helper.Disconnect();
                Assert.False(this.helper.GetAllPhotoUser(folder, this.Report));
                Assert.Contains("127.0.0.1 chưa có kết nối với thiết bị!", this.reports);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DeleteEnrollData_RemovesOneUser_AndEnableDeviceAnswers()
        {
            this.helper.save(new List<UserData> { User("1", "1001"), User("2", "1002") }, eSyncTB.set);

            Assert.True(this.helper.DeleteEnrollData(1, 1, 12));
            // Deleting pin 1 a second time fails, since the stub finds no such user.
            Assert.False(this.helper.DeleteEnrollData(1, 1, 12));
            Assert.Equal(new[] { "2" }, this.helper.GetAllInfoUser().Select(u => u.Pin));

            Assert.True(this.helper.EnableDevice(RonaldJackX958AHelper.dwMachineNumber, false));
            Assert.True(this.helper.EnableDevice(RonaldJackX958AHelper.dwMachineNumber, true));
        }

        [Fact]
        public void ClearRtLog_EmptiesTheAttendanceLogThatGetLogShows()
        {
            this.helper.sdk.Verify("7", 15, 0, new DateTime(2026, 3, 5, 7, 4, 9));
            Assert.Contains("SSR_GetGeneralLogData: success = True, sdwEnrollNumber = 7,", this.helper.GetLog());

            // ClearRtLog leaves no attendance record, so both log readers in GetLog report
            // failure.
            this.helper.ClearRtLog();

            string log = this.helper.GetLog();
            Assert.Contains("SSR_GetGeneralLogData: success = False", log);
            Assert.Contains("GetGeneralLogDataStr: success = False", log);
        }

        [Fact]
        public void Get_DeliversEachVerifyToReceiverRTLogRecord_Once()
        {
            var received = new List<ChamCong.Entity.RTLogRecord>();
            this.helper.ReceiverRTLogRecord += (sender, record) => received.Add(record);
            // The handler is attached before a Disconnect and Connect. This checks that the
            // reconnect re-registers events without doubling the handlers: each verification still
            // yields exactly two records.
            this.helper.Disconnect();
            Assert.True(this.helper.Connect("127.0.0.1", 4370));
            var first = new DateTime(2026, 12, 1, 8, 0, 5);
            this.helper.sdk.Verify("11", 1, 0, first);
            this.helper.sdk.Verify("12", 15, 1, first.AddMinutes(3));

            // Get pulls the verifications buffered by the stub and turns the raised events into
            // records.
            this.helper.Get();

            var withTime = received.Where(r => r.VerifitionMode != null).Select(r => (r.IDEmployee, r.Ip4, r.VerifitionMode, r.Time));
            Assert.Equal(new[] { (11, "127.0.0.1", "1", first), (12, "127.0.0.1", "15", first.AddMinutes(3)) }, withTime);
            // Each verification gives two records, one from OnVerify and one from
            // OnAttTransactionEx; only one of each pair carries the verify mode and time.
            Assert.Equal(new[] { 11, 11, 12, 12 }, received.Select(r => r.IDEmployee));

            // The stub emptied its buffer on the first Get, so nothing new arrives and each
            // verification is delivered once.
            this.helper.Get();
            Assert.Equal(4, received.Count);
        }
    }
}
