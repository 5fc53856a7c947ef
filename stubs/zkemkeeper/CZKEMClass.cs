// STAND-IN: neither the terminal maker's zkemkeeper COM SDK nor a time-clock terminal exists on
// this machine. One CZKEMClass is one terminal held in memory, whose data lasts across Disconnect
// and Connect. It has only the members that SdkHelper calls, plus Verify, which stands for a person
// verifying at the terminal. On Windows the real COM component takes its place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace zkemkeeper
{
    public class CZKEMClass
    {
        private const int ErrorNotConnected = -1;
        private const int ErrorBadAddress = -2;
        private const int ErrorNoData = -3;
        private const int ErrorRefused = -4;

        // Kinds of the operation log's records.
        private const int OperationUserSet = 1;
        private const int OperationUserDeleted = 2;
        private const int OperationDataCleared = 3;

        private class User
        {
            public string Pin, Name, Password, CardNo;
            public int Privilege;
            public bool Enabled;
        }

        private record AttRecord(string Pin, int VerifyMethod, int InOutState, DateTime Time);

        private record OperationRecord(int Kind, string Pin, DateTime Time);

        private readonly List<User> users = new List<User>();
        private readonly Dictionary<(string Pin, int Index), (string Face, int Length)> faces = new Dictionary<(string Pin, int Index), (string Face, int Length)>();
        private readonly List<AttRecord> attLog = new List<AttRecord>();
        private readonly List<OperationRecord> operationLog = new List<OperationRecord>();
        private readonly Queue<AttRecord> rtBuffer = new Queue<AttRecord>();

        // What the latest Read… call loaded, and how far the Get… calls have handed it back.
        private List<User> loadedUsers = new List<User>();
        private List<AttRecord> loadedAtt = new List<AttRecord>();
        private List<OperationRecord> loadedOperations = new List<OperationRecord>();
        private int userCursor, attCursor, operationCursor;
        private User lastUser;

        private bool connected;
        private bool eventsWanted;
        private string stagedCard = "";
        private int lastError;

#pragma warning disable CS0067 // declared for subscribers; only OnVerify and OnAttTransactionEx are raised here
        public event Action<int, int, int, int> OnEnrollFinger;
        public event Action<int> OnKeyPress;
        public event Action<int> OnEmptyCard;
        public event Action<int, int, int> OnWriteCard;
        public event Action<int, int, int, int, int, int, int, int, int, int> OnAttTransaction;
        public event Action<string, int, int, int> OnEnrollFingerEx;
        public event Action<string, int, int, int, int, int, int, int, int, int, int> OnAttTransactionEx;
        public event Action<int> OnDoor;
        public event Action<int, int, int> OnAlarm;
        public event Action<int> OnHIDNum;
        public event Action<int> OnNewUser;
        public event Action<int, int> OnDeleteTemplate;
        public event Action<int> OnFingerFeature;
        public event Action<int> OnVerify;
        public event Action OnFinger;
#pragma warning restore CS0067

        private bool Fail(int errorCode)
        {
            this.lastError = errorCode;
            return false;
        }

        private bool Next<T>(List<T> loaded, ref int cursor, out T item)
        {
            item = default;
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            if (cursor >= loaded.Count)
            {
                return this.Fail(ErrorNoData);
            }
            item = loaded[cursor++];
            return true;
        }

        private bool Load<T>(List<T> log, out List<T> loaded, ref int cursor)
        {
            loaded = log.ToList();
            cursor = 0;
            return this.connected || this.Fail(ErrorNotConnected);
        }

        private void AddOperation(int kind, string pin)
        {
            this.operationLog.Add(new OperationRecord(kind, pin, DateTime.Now));
        }

        /// <summary>
        /// Only checks that the address has four dotted parts that parse as IPv4 and that the port
        /// is between 1 and 65535. Nothing is contacted, unlike the real SDK, which opens a network
        /// connection to the terminal and fails when none answers.
        /// </summary>
        public bool Connect_Net(string IPAdd, int Port)
        {
            bool wellFormed = IPAdd != null && IPAdd.Split('.').Length == 4 && IPAddress.TryParse(IPAdd, out _);
            if (!wellFormed || Port < 1 || Port > 65535)
            {
                return this.Fail(ErrorBadAddress);
            }
            this.connected = true;
            return true;
        }

        public void Disconnect()
        {
            this.connected = false;
            this.eventsWanted = false;
        }

        public void GetLastError(ref int dwErrorCode)
        {
            dwErrorCode = this.lastError;
        }

        /// <summary>
        /// The mask is ignored here: any call made while connected makes GetRTLog raise events. The
        /// real SDK registers only the event kinds whose bits are set.
        /// </summary>
        public bool RegEvent(int dwMachineNumber, int EventMask)
        {
            this.eventsWanted = this.connected;
            return this.connected || this.Fail(ErrorNotConnected);
        }

        /// <summary>
        /// Only reports whether it is connected; unlike the real SDK, nothing on a terminal is
        /// locked or unlocked.
        /// </summary>
        public bool EnableDevice(int dwMachineNumber, bool bFlag)
        {
            return this.connected || this.Fail(ErrorNotConnected);
        }

        /// <summary>
        /// Only reports whether it is connected; no data is reloaded, unlike the real SDK.
        /// </summary>
        public bool RefreshData(int dwMachineNumber)
        {
            return this.connected || this.Fail(ErrorNotConnected);
        }

        /// <summary>
        /// A person verifies at the terminal: the record goes to the attendance log and to the
        /// real-time buffer.
        /// </summary>
        public void Verify(string pin, int verifyMethod, int inOutState, DateTime time)
        {
            var record = new AttRecord(pin, verifyMethod, inOutState, time);
            this.attLog.Add(record);
            this.rtBuffer.Enqueue(record);
        }

        public bool SetStrCardNumber(string ACardNumber)
        {
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            this.stagedCard = ACardNumber ?? "";
            return true;
        }

        public bool SSR_SetUserInfo(int dwMachineNumber, string dwEnrollNumber, string Name, string Password, int Privilege, bool Enabled)
        {
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            if (string.IsNullOrEmpty(dwEnrollNumber))
            {
                return this.Fail(ErrorRefused);
            }
            var user = this.users.FirstOrDefault(u => u.Pin == dwEnrollNumber);
            if (user == null)
            {
                user = new User { Pin = dwEnrollNumber };
                this.users.Add(user);
            }
            user.Name = Name;
            user.Password = Password;
            user.Privilege = Privilege;
            user.Enabled = Enabled;
            user.CardNo = this.stagedCard;
            this.stagedCard = "";
            this.AddOperation(OperationUserSet, dwEnrollNumber);
            return true;
        }

        public bool ReadAllUserID(int dwMachineNumber)
        {
            this.lastUser = null;
            return this.Load(this.users, out this.loadedUsers, ref this.userCursor);
        }

        public bool SSR_GetAllUserInfo(int dwMachineNumber, out string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            bool ok = this.Next(this.loadedUsers, ref this.userCursor, out User user);
            if (ok)
            {
                this.lastUser = user;
            }
            dwEnrollNumber = user?.Pin;
            Name = user?.Name;
            Password = user?.Password;
            Privilege = user?.Privilege ?? 0;
            Enabled = user?.Enabled ?? false;
            return ok;
        }

        public bool GetStrCardNumber(out string ACardNumber)
        {
            ACardNumber = null;
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            ACardNumber = this.lastUser?.CardNo;
            return this.lastUser != null || this.Fail(ErrorNoData);
        }

        private bool DeleteUser(string pin)
        {
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            if (this.users.RemoveAll(u => u.Pin == pin) == 0)
            {
                return this.Fail(ErrorNoData);
            }
            foreach (var key in this.faces.Keys.Where(k => k.Pin == pin).ToList())
            {
                this.faces.Remove(key);
            }
            this.AddOperation(OperationUserDeleted, pin);
            return true;
        }

        public bool SSR_DeleteEnrollData(int dwMachineNumber, string dwEnrollNumber, int dwBackupNumber)
        {
            return this.DeleteUser(dwEnrollNumber);
        }

        public bool DeleteEnrollData(int dwMachineNumber, int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber)
        {
            return this.DeleteUser(dwEnrollNumber.ToString());
        }

        /// <summary>
        /// Data flag 1 clears the attendance log, flag 5 the users with their cards and faces; no
        /// other flag is kept by this terminal.
        /// </summary>
        public bool ClearData(int dwMachineNumber, int DataFlag)
        {
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            if (DataFlag == 1)
            {
                this.attLog.Clear();
            }
            else if (DataFlag == 5)
            {
                this.users.Clear();
                this.faces.Clear();
            }
            else
            {
                return this.Fail(ErrorRefused);
            }
            this.AddOperation(OperationDataCleared, "");
            return true;
        }

        public bool SetUserFaceStr(int dwMachineNumber, string dwEnrollNumber, int dwFaceIndex, string TmpData, int TmpLength)
        {
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            this.faces[(dwEnrollNumber, dwFaceIndex)] = (TmpData, TmpLength);
            return true;
        }

        public bool GetUserFaceStr(int dwMachineNumber, string dwEnrollNumber, int dwFaceIndex, ref string TmpData, ref int TmpLength)
        {
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            if (!this.faces.TryGetValue((dwEnrollNumber, dwFaceIndex), out var face))
            {
                return this.Fail(ErrorNoData);
            }
            (TmpData, TmpLength) = face;
            return true;
        }

        public bool DelUserFace(int dwMachineNumber, string dwEnrollNumber, int dwFaceIndex)
        {
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            this.faces.Remove((dwEnrollNumber, dwFaceIndex));
            return true;
        }

        /// <summary>
        /// Writes one blank placeholder photo, named by the user's pin, per user into the folder;
        /// the folder may end in a backslash.
        /// </summary>
        public bool GetAllUserPhoto(int dwMachineNumber, string dlDir)
        {
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            foreach (var user in this.users)
            {
                File.WriteAllBytes(Path.Combine(dlDir.TrimEnd('\\'), user.Pin + ".jpg"), Array.Empty<byte>());
            }
            return true;
        }

        public bool ReadRTLog(int dwMachineNumber)
        {
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            return this.rtBuffer.Count > 0 || this.Fail(ErrorNoData);
        }

        /// <summary>
        /// Takes every record out of the real-time buffer and, when events are wanted, raises
        /// OnVerify and then OnAttTransactionEx for each.
        /// </summary>
        public bool GetRTLog(int dwMachineNumber)
        {
            if (!this.connected)
            {
                return this.Fail(ErrorNotConnected);
            }
            while (this.rtBuffer.Count > 0)
            {
                var r = this.rtBuffer.Dequeue();
                if (this.eventsWanted)
                {
                    int.TryParse(r.Pin, out int userId);
                    this.OnVerify?.Invoke(userId);
                    this.OnAttTransactionEx?.Invoke(r.Pin, 0, r.InOutState, r.VerifyMethod, r.Time.Year, r.Time.Month, r.Time.Day, r.Time.Hour, r.Time.Minute, r.Time.Second, 0);
                }
            }
            return true;
        }

        public bool ReadGeneralLogData(int dwMachineNumber)
        {
            return this.Load(this.attLog, out this.loadedAtt, ref this.attCursor);
        }

        public bool ReadAllGLogData(int dwMachineNumber)
        {
            return this.ReadGeneralLogData(dwMachineNumber);
        }

        public bool SSR_GetGeneralLogData(int dwMachineNumber, out string dwEnrollNumber, out int dwVerifyMode, out int dwInOutMode, out int dwYear, out int dwMonth, out int dwDay, out int dwHour, out int dwMinute, out int dwSecond, ref int dwWorkCode)
        {
            bool ok = this.Next(this.loadedAtt, ref this.attCursor, out AttRecord r);
            DateTime time = r?.Time ?? default;
            dwEnrollNumber = r?.Pin;
            dwVerifyMode = r?.VerifyMethod ?? 0;
            dwInOutMode = r?.InOutState ?? 0;
            (dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond) = (time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second);
            return ok;
        }

        public bool GetGeneralLogData(int dwMachineNumber, ref int dwTMachineNumber, ref int dwEnrollNumber, ref int dwEMachineNumber, ref int dwVerifyMode, ref int dwInOutMode, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute)
        {
            int workCode = 0;
            if (!this.SSR_GetGeneralLogData(dwMachineNumber, out string pin, out dwVerifyMode, out dwInOutMode, out dwYear, out dwMonth, out dwDay, out dwHour, out dwMinute, out _, ref workCode))
            {
                return false;
            }
            int.TryParse(pin, out dwEnrollNumber);
            dwTMachineNumber = dwEMachineNumber = dwMachineNumber;
            return true;
        }

        public bool GetAllGLogData(int dwMachineNumber, ref int dwTMachineNumber, ref int dwEnrollNumber, ref int dwEMachineNumber, ref int dwVerifyMode, ref int dwInOutMode, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute)
        {
            return this.GetGeneralLogData(dwMachineNumber, ref dwTMachineNumber, ref dwEnrollNumber, ref dwEMachineNumber, ref dwVerifyMode, ref dwInOutMode, ref dwYear, ref dwMonth, ref dwDay, ref dwHour, ref dwMinute);
        }

        public bool GetGeneralLogDataStr(int dwMachineNumber, ref int dwEnrollNumber, ref int dwVerifyMode, ref int dwInOutMode, ref string TimeStr)
        {
            int workCode = 0;
            if (!this.SSR_GetGeneralLogData(dwMachineNumber, out string pin, out dwVerifyMode, out dwInOutMode, out int year, out int month, out int day, out int hour, out int minute, out int second, ref workCode))
            {
                return false;
            }
            int.TryParse(pin, out dwEnrollNumber);
            TimeStr = new DateTime(year, month, day, hour, minute, second).ToString("yyyy-MM-dd HH:mm:ss");
            return true;
        }

        public bool ReadSuperLogData(int dwMachineNumber)
        {
            return this.Load(this.operationLog, out this.loadedOperations, ref this.operationCursor);
        }

        public bool ReadAllSLogData(int dwMachineNumber)
        {
            return this.ReadSuperLogData(dwMachineNumber);
        }

        /// <summary>
        /// Hands back the next operation: its kind as dwManipulation and the user's pin as
        /// dwSEnrollNumber; the Params are not used here.
        /// </summary>
        public bool GetSuperLogData2(int dwMachineNumber, ref int dwTMachineNumber, ref int dwSEnrollNumber, ref int Params4, ref int Params1, ref int Params2, ref int dwManipulation, ref int Params3, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecond)
        {
            if (!this.Next(this.loadedOperations, ref this.operationCursor, out OperationRecord r))
            {
                return false;
            }
            dwTMachineNumber = dwMachineNumber;
            int.TryParse(r.Pin, out dwSEnrollNumber);
            Params1 = Params2 = Params3 = Params4 = 0;
            dwManipulation = r.Kind;
            (dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond) = (r.Time.Year, r.Time.Month, r.Time.Day, r.Time.Hour, r.Time.Minute, r.Time.Second);
            return true;
        }

        public bool GetSuperLogData(int dwMachineNumber, ref int dwTMachineNumber, ref int dwSEnrollNumber, ref int Params4, ref int Params1, ref int Params2, ref int dwManipulation, ref int Params3, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute)
        {
            int dwSecond = 0;
            return this.GetSuperLogData2(dwMachineNumber, ref dwTMachineNumber, ref dwSEnrollNumber, ref Params4, ref Params1, ref Params2, ref dwManipulation, ref Params3, ref dwYear, ref dwMonth, ref dwDay, ref dwHour, ref dwMinute, ref dwSecond);
        }

        public bool GetAllSLogData(int dwMachineNumber, ref int dwTMachineNumber, ref int dwSEnrollNumber, ref int Params4, ref int Params1, ref int Params2, ref int dwManipulation, ref int Params3, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute)
        {
            return this.GetSuperLogData(dwMachineNumber, ref dwTMachineNumber, ref dwSEnrollNumber, ref Params4, ref Params1, ref Params2, ref dwManipulation, ref Params3, ref dwYear, ref dwMonth, ref dwDay, ref dwHour, ref dwMinute);
        }
    }
}
