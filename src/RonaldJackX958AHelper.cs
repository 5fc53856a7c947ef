/*
 * Drives an attendance device through a zkemkeeper CZKEMClass object, always addressing machine
 * number 1. It writes or deletes users, card numbers and face templates in batches of 100, reads
 * users and faces back, saves user photos, clears the real-time log and builds a text report that
 * samples each kind of device log. The bulk reads and writes disable the device first and
 * re-enable it in a finally block, so the terminal is released even when a step throws. Writes and
 * GetDataDevice reads go ahead only when StateConnect is Connected, and progress and errors go to
 * an optional reportLog callback and to the ILoger through _log. SDK attendance and verify events
 * become RTLogRecord values raised through ReceiverRTLogRecord; the other SDK events are only
 * logged.
 */
using ChamCong.Entity;
using ChamCong.InterfaceHub;
using ClassLibraryHelper;
using CsvHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SdkHelper
{
    /// <summary>
    /// Lets an implementing type report an eTable value through GetTable.
    /// </summary>
    public interface ITableMcc
    {
        eTable GetTable();
    }

    /// <summary>
    /// công ty Ronal Jack
    /// Tên máy : X958TID-A
    /// </summary>
    public partial class RonaldJackX958AHelper : IDisposable, IDataUser
    {
        /// <summary>
        /// Optional logger. _log writes nothing when it is null, so a helper built without one runs
        /// silently.
        /// </summary>
        public ILoger Log { get; set; }

        /// <summary>
        /// Created together with the helper. Every device call in this class goes through it, and
        /// only this class or a subclass can replace it.
        /// </summary>
        public zkemkeeper.CZKEMClass sdk { get; protected set; } = new zkemkeeper.CZKEMClass();

        /// <summary>
        /// Passed as the machine number to the SDK calls in this class. EnableDevice(int, bool)
        /// declares a parameter with the same name, so that method uses the caller's value instead.
        /// </summary>
        public const int dwMachineNumber = 1;

        /// <summary>
        /// Checked by save, saveIFace, GetDataDevice and Dispose. GetAllInfoUser, ClearRtLog, Get
        /// and GetLog call the SDK without looking at it.
        /// </summary>
        public eStateConnect StateConnect { get; set; }

        /// <summary>
        /// Prefixed to most progress messages, written by _log and copied into each RTLogRecord;
        /// only this class can set it.
        /// </summary>
        public string IP4 { get; private set; }
        public int PORT { get; private set; }

        /// <summary>
        /// The logger is stored before SubscribeSdkEvents runs, so any handler that fires early can
        /// already log through _log.
        /// </summary>
        public RonaldJackX958AHelper(ILoger loger = null)
        {
            this.Log = loger;
            this.SubscribeSdkEvents();
        }

        /// <summary>
        /// Uses its own dwMachineNumber parameter, not the class constant. False disables the
        /// device and true enables it again; the SDK result is returned unchanged.
        /// </summary>
        public bool EnableDevice(int dwMachineNumber, bool bFlag)
        {
            return this.sdk.EnableDevice(dwMachineNumber, bFlag);
        }

        /// <summary>
        /// Puts IP4, a tab and the class tag before the message. An exception passed as msg is
        /// written through its ToString.
        /// </summary>
        private void _log(object msg)
        {
            Log?._log($"{IP4}\tRonaldJackX958A>> {msg}");
        }
        /// <summary>
        /// This handler and the card, key, attendance and finger handlers next to it log only the
        /// event name and drop their arguments.
        /// </summary>
        private void Sdk_OnEnrollFinger(int EnrollNumber, int FingerIndex, int ActionResult, int TemplateLength)
        {
            _log($"Sdk_OnEnrollFinger");
        }

        private void Sdk_OnKeyPress(int Key)
        {
            _log($"Sdk_OnKeyPress");
        }

        private void Sdk_OnEmptyCard(int ActionResult)
        {
            _log($"Sdk_OnEmptyCard");
        }

        private void Sdk_OnWriteCard(int EnrollNumber, int ActionResult, int Length)
        {
            _log($"Sdk_OnWriteCard");
        }

        private void Sdk_OnAttTransaction(int EnrollNumber, int IsInValid, int AttState, int VerifyMethod, int Year, int Month, int Day, int Hour, int Minute, int Second)
        {
            _log($"Sdk_OnAttTransaction");
        }


        private void Sdk_OnEnrollFingerEx(string EnrollNumber, int FingerIndex, int ActionResult, int TemplateLength)
        {
            _log($"Sdk_OnEnrollFingerEx");
        }

        /// <summary>
        /// Raised by Sdk_OnAttTransactionEx and Sdk_OnVerify, with the helper as sender. Both
        /// handlers skip building a record when nobody is subscribed.
        /// </summary>
        public event EventHandler<RTLogRecord> ReceiverRTLogRecord;

        /// <summary>
        /// Turns an attendance event into a verify RTLogRecord. Data holds a readable summary, and
        /// AttState fills both EventType and Status.
        /// </summary>
        private void Sdk_OnAttTransactionEx(string EnrollNumber, int IsInValid, int AttState, int VerifyMethod, int Year, int Month, int Day, int Hour, int Minute, int Second, int WorkCode)
        {
            if (this.ReceiverRTLogRecord != null)
            {
                // Fields are joined without zero padding. For example, Month=3, Day=5, Hour=8,
                // Minute=7 and Second=9 give "-3-5 8:7:9", which DateTime.Parse below turns back
                // into Time.
                string dateTime_str = Year.ToString() + "-" + Month.ToString() + "-" + Day.ToString() + " " + Hour.ToString() + ":" + Minute.ToString() + ":" + Second.ToString();
                string strData = "Verify OK.UserID=" + EnrollNumber + " isInvalid=" + IsInValid.ToString() + " state=" + AttState.ToString() + " WorkCode=" + WorkCode.ToString() + " VerifyMethod=" + VerifyMethod.ToString() + " time=" + dateTime_str;
                // IDEmployee comes from int.Parse, so EnrollNumber has to be a decimal integer
                // string; otherwise the parse throws and the event is not raised.
                var newValue = new RTLogRecord()
                {
                    RecordType = RTLogRecord.eRTLogRecordType.verify,
                    Data = strData,
                    IDEmployee = int.Parse(EnrollNumber),
                    AlarmStatus = "",
                    CardNo = "",
                    DoorNo = 0,
                    DSS = "",
                    EventType = AttState.ToString(),
                    Ip4 = this.IP4,
                    Status = AttState.ToString(),
                    Time = DateTime.Parse(dateTime_str),
                    VerifitionMode = VerifyMethod.ToString()
                };

                this.ReceiverRTLogRecord?.Invoke(this, newValue);
            }
        }



        /// <summary>
        /// The door, alarm, card, new-user, template and feature handlers below log their arguments
        /// but raise no event.
        /// </summary>
        private void Sdk_OnDoor(int EventType)
        {
            _log($"Sdk_OnDoor EventType={EventType}");
        }

        private void Sdk_OnAlarm1(int AlarmType, int EnrollNumber, int Verified)
        {
            _log($"Sdk_OnAlarm1 AlarmType={AlarmType}, EnrollNumber={EnrollNumber}, Verified={Verified}");
        }

        private void Sdk_OnHIDNum(int CardNumber)
        {
            _log($"Sdk_OnHIDNum CardNumber={CardNumber}");
        }

        private void Sdk_OnNewUser(int EnrollNumber)
        {
            _log($"Sdk_OnNewUser EnrollNumber={EnrollNumber}");
        }

        private void Sdk_OnDeleteTemplate(int EnrollNumber, int FingerIndex)
        {
            _log($"Sdk_OnDeleteTemplate EnrollNumber={EnrollNumber}, FingerIndex={FingerIndex}");
        }

        private void Sdk_OnFingerFeature(int Score)
        {
            _log($"Sdk_OnFingerFeature Score={Score}");
        }

        /// <summary>
        /// The SDK passes only the user id here, so Data and IDEmployee both carry it.
        /// </summary>
        private void Sdk_OnVerify(int UserID)
        {
            if (this.ReceiverRTLogRecord != null)
            {
                // Time is the moment of handling because the event carries no timestamp;
                // EventType, Status and VerifitionMode stay unset.
                var newValue = new RTLogRecord()
                {
                    RecordType = RTLogRecord.eRTLogRecordType.verify,
                    Data = UserID.ToString(),
                    IDEmployee = UserID,
                    AlarmStatus = "",
                    CardNo = "",
                    DoorNo = 0,
                    DSS = "",
                    Ip4 = this.IP4,
                    Time = DateTime.Now
                };

                this.ReceiverRTLogRecord.Invoke(this, newValue);
            }
        }

        /// <summary>
        /// Formats as IP4 and PORT inside square brackets, joined by a colon.
        /// </summary>
        public override string ToString()
        {
            return $"[{this.IP4}:{this.PORT}]";
        }

        private void Sdk_OnFinger()
        {
            _log($"Sdk_OnFinger");
        }

        /// <summary>
        /// Calls Disconnect only in the Connected state; every other state leaves the device as it
        /// is.
        /// </summary>
        public void Dispose()
        {
            if (this.StateConnect == eStateConnect.Connected)
            {
                this.Disconnect();
            }
        }

        /// <summary>
        /// Asks for the real-time log records only when ReadRTLog reports success. Nothing is
        /// returned to the caller.
        /// </summary>
        public void Get()
        {
            if (this.sdk.ReadRTLog(dwMachineNumber))
            {
                this.sdk.GetRTLog(dwMachineNumber);
            }
        }

        /// <summary>
        /// Returns null when sdk is null; otherwise returns the SDK result. The class constant is
        /// the machine number and dwEMachineNumber is passed on as the third argument.
        /// </summary>
        public bool? DeleteEnrollData(int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber)
        {
            return this.sdk?.DeleteEnrollData(dwMachineNumber, dwEnrollNumber, dwEMachineNumber, dwBackupNumber);
        }

        /// <summary>
        /// Builds a diagnostic text report. Each section runs one log Read call, fetches a single
        /// record with the matching getter, prints the success flag and the fields, and then prints
        /// the time the section took. Nothing on the device is changed apart from the log buffers
        /// being read.
        /// </summary>
        public string GetLog()
        {
            string reportLog = "";
            if (this.sdk != null)
            {
                // Both real-time log results are only printed; no records are taken from them.
                reportLog += $"{Environment.NewLine}GetRTLog = {this.sdk.GetRTLog(dwMachineNumber)}";
                reportLog += $"{Environment.NewLine}ReadRTLog = {this.sdk.ReadRTLog(dwMachineNumber)}";
                // Shared error-code holder. Each GetLastError call overwrites it, and the sections
                // that print it show the value from the most recent call.
                int idwErrorCode = 0;
                this.sdk.GetLastError(ref idwErrorCode);
                reportLog += Environment.NewLine + "===================================" + Environment.NewLine;
                // One stopwatch serves every section; each section restarts it so its Elapsed
                // covers only that section.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                reportLog += $"{Environment.NewLine}ReadGeneralLogData = {this.sdk.ReadGeneralLogData(dwMachineNumber)}";
                int dwEnrollNumber = 0;
                int dwVerifyMode = 0;
                int dwInOutMode = 0;
                int dwYear = 0;
                int dwMonth = 0;
                int dwDay = 0;
                int dwHour = 0;
                int dwMinute = 0;
                int dwWorkCode = 0;

                // The SSR_ getter returns the enroll number as a string and also yields seconds in
                // dwSec, which the printed line leaves out.
                bool ret = this.sdk.SSR_GetGeneralLogData(dwMachineNumber, out string sdwEnrollNumber, out dwVerifyMode,
                                                    out dwInOutMode, out dwYear, out dwMonth, out dwDay, out dwHour, out dwMinute, out int dwSec, ref dwWorkCode);
                reportLog += $"{Environment.NewLine}SSR_GetGeneralLogData: success = {ret}, sdwEnrollNumber = {sdwEnrollNumber},   dwVerifyMode = {dwVerifyMode},   dwInOutMode = {dwInOutMode}, dwWorkCode = {dwWorkCode}, {dwYear}/{dwMonth}/{dwDay} {dwHour}:{dwMinute}";

                this.sdk.GetLastError(ref idwErrorCode);
                reportLog += $"{Environment.NewLine}...{watch.Elapsed}";

                reportLog += Environment.NewLine + "===================================" + Environment.NewLine;
                watch = System.Diagnostics.Stopwatch.StartNew();
                reportLog += $"{Environment.NewLine}ReadAllGLogData = {this.sdk.ReadAllGLogData(dwMachineNumber)}";
                // These holders, like the date fields above, are reused from section to section
                // without being reset, so a failed getter may print values left by an earlier
                // section.
                int dwTMachineNumber = 0;
                int dwEMachineNumber = 0;
                // Fetches only the first general-log record, through ref parameters that carry a
                // numeric enroll number.
                ret = this.sdk.GetAllGLogData(dwMachineNumber,
                                              ref dwTMachineNumber,
                                              ref dwEnrollNumber,
                                              ref dwEMachineNumber,
                                              ref dwVerifyMode,
                                              ref dwInOutMode,
                                              ref dwYear,
                                              ref dwMonth,
                                              ref dwDay,
                                              ref dwHour,
                                              ref dwMinute);
                reportLog += $"{Environment.NewLine}GetAllGLogData: success = {ret}, dwTMachineNumber = {dwTMachineNumber},  dwEnrollNumber = {dwEnrollNumber},  dwEMachineNumber = {dwEMachineNumber},  dwVerifyMode = {dwVerifyMode},  dwInOutMode = {dwInOutMode}, {dwYear}/{dwMonth}/{dwDay} {dwHour}:{dwMinute}";

                this.sdk.GetLastError(ref idwErrorCode);
                reportLog += $"{Environment.NewLine}...{watch.Elapsed}";

                reportLog += Environment.NewLine + "===================================" + Environment.NewLine;
                // Reset followed by Start restarts the timing for this section.
                watch.Reset();
                watch.Start();
                // Filled by GetAllSLogData and reused by both super-log getters further down, in
                // the same argument positions.
                int dwManipulation = 0;
                int dwSEnrollNumber = 0;
                int Params2 = 0;
                int Params3 = 0;
                int Params4 = 0;
                int Params1 = 0;

                reportLog += $"{Environment.NewLine}ReadAllSLogData = {this.sdk.ReadAllSLogData(dwMachineNumber)}";
                ret = this.sdk.GetAllSLogData(dwMachineNumber,
                                             ref dwTMachineNumber,
                                             ref dwSEnrollNumber,
                                             ref Params4,
                                             ref Params1,
                                             ref Params2,
                                             ref dwManipulation,
                                             ref Params3,
                                             ref dwYear,
                                             ref dwMonth,
                                             ref dwDay,
                                             ref dwHour,
                                             ref dwMinute);
                reportLog += $"{Environment.NewLine}GetAllSLogData: success = {ret}, dwMachineNumber={dwMachineNumber}, dwTMachineNumber={dwTMachineNumber}, dwSEnrollNumber={dwSEnrollNumber}, Params4={Params4}, Params1={Params1}, Params2={Params2}, dwManipulation={dwManipulation}, Params3={Params3}, {dwYear}/{dwMonth}/{dwDay} {dwHour}:{dwMinute}";

                this.sdk.GetLastError(ref idwErrorCode);
                reportLog += $"{Environment.NewLine}...{watch.Elapsed} GetLastError={idwErrorCode}";

                reportLog += Environment.NewLine + "===================================" + Environment.NewLine;
                watch.Reset();
                watch.Start();
                reportLog += $"{Environment.NewLine}ReadGeneralLogData = {this.sdk.ReadGeneralLogData(dwMachineNumber)}";
                // Older getter that fills the numeric enroll number and the date fields up to
                // minutes.
                ret = this.sdk.GetGeneralLogData(dwMachineNumber,
                                                 ref dwTMachineNumber,
                                                 ref dwEnrollNumber,
                                                 ref dwEMachineNumber,
                                                 ref dwVerifyMode,
                                                 ref dwInOutMode,
                                                 ref dwYear,
                                                 ref dwMonth,
                                                 ref dwDay,
                                                 ref dwHour,
                                                 ref dwMinute);
                reportLog += $"{Environment.NewLine}GetGeneralLogData: success = {ret},  dwTMachineNumber={dwTMachineNumber}, dwEnrollNumber={dwEnrollNumber}, dwEMachineNumber={dwEMachineNumber}, dwVerifyMode={dwVerifyMode}, dwInOutMode={dwInOutMode}, {dwYear}/{dwMonth}/{dwDay} {dwHour}:{dwMinute}";

                reportLog += $"{Environment.NewLine}...{watch.Elapsed}";

                reportLog += Environment.NewLine + "===================================" + Environment.NewLine;
                string timeStr = null;
                watch.Reset();
                watch.Start();
                reportLog += $"{Environment.NewLine}ReadGeneralLogData = {this.sdk.ReadGeneralLogData(dwMachineNumber)}";
                // Reads the same general log but returns the time as a single string in timeStr
                // instead of separate fields.
                ret = this.sdk.GetGeneralLogDataStr(dwMachineNumber,
                                                    ref dwEnrollNumber,
                                                    ref dwVerifyMode,
                                                    ref dwInOutMode,
                                                    ref timeStr);
                reportLog += $"{Environment.NewLine}GetGeneralLogDataStr: success = {ret}, dwEnrollNumber={dwEnrollNumber}, dwVerifyMode={dwVerifyMode}, dwInOutMode={dwInOutMode}, TimeStr={timeStr}";

                reportLog += $"{Environment.NewLine}...{watch.Elapsed}";

                reportLog += Environment.NewLine + "===================================" + Environment.NewLine;
                watch.Reset();
                watch.Start();

                reportLog += $"{Environment.NewLine}ReadSuperLogData = {this.sdk.ReadSuperLogData(dwMachineNumber)}";
                ret = this.sdk.GetSuperLogData(dwMachineNumber,
                                               ref dwTMachineNumber,
                                               ref dwSEnrollNumber,
                                               ref Params4,
                                               ref Params1,
                                               ref Params2,
                                               ref dwManipulation,
                                               ref Params3,
                                               ref dwYear,
                                               ref dwMonth,
                                               ref dwDay,
                                               ref dwHour,
                                               ref dwMinute);
                reportLog += $"{Environment.NewLine}GetSuperLogData: success = {ret}, dwTMachineNumber={dwTMachineNumber}, dwSEnrollNumber={dwSEnrollNumber}, Params4={Params4}, Params1={Params1}, Params2={Params2}, dwManipulation={dwManipulation}, Params3={Params3}, {dwYear}/{dwMonth}/{dwDay} {dwHour}:{dwMinute}";

                this.sdk.GetLastError(ref idwErrorCode);
                reportLog += $"{Environment.NewLine}...{watch.Elapsed} GetLastError={idwErrorCode}";

                reportLog += Environment.NewLine + "===================================" + Environment.NewLine;
                int dwSec2 = 0;
                watch.Reset();
                watch.Start();

                reportLog += $"{Environment.NewLine}ReadSuperLogData = {this.sdk.ReadSuperLogData(dwMachineNumber)}";
                // Same argument order as GetSuperLogData, plus dwSec2, which is printed as the
                // seconds field.
                ret = this.sdk.GetSuperLogData2(dwMachineNumber,
                                                ref dwTMachineNumber,
                                                ref dwSEnrollNumber,
                                                ref Params4,
                                                ref Params1,
                                                ref Params2,
                                                ref dwManipulation,
                                                ref Params3,
                                                ref dwYear,
                                                ref dwMonth,
                                                ref dwDay,
                                                ref dwHour,
                                                ref dwMinute,
                                                ref dwSec2);

                reportLog += $"{Environment.NewLine}GetSuperLogData2: success = {ret}, dwTMachineNumber={dwTMachineNumber}, dwSEnrollNumber={dwSEnrollNumber}, Params4={Params4}, Params1={Params1}, Params2={Params2}, dwManipulation={dwManipulation}, Params3={Params3}, {dwYear}/{dwMonth}/{dwDay} {dwHour}:{dwMinute}:{dwSec2}";

                this.sdk.GetLastError(ref idwErrorCode);
                reportLog += $"{Environment.NewLine}...{watch.Elapsed} GetLastError={idwErrorCode}";

                reportLog += Environment.NewLine + "===================================" + Environment.NewLine;
                // The stopwatch is stopped only after the last section.
                watch.Stop();
            }
            else
            {
                // Replaces the report, so callers get exactly "sdk null" and no device query runs.
                reportLog = "sdk null";
            }
            return reportLog;
        }

        /// <summary>
        /// Id nhân viên = cột dwEnrollNumber trong thẻ số
        /// </summary>
        /// <param name="data">Nếu đã đó trong máy chấm công rồi thì sẽ update, nếu chưa có thì thêm mới</param>
        /// <param name="action">thêm mới/xóa</param>
        /// <param name="clearAllData">
        /// clear hết thẻ trước khi ghi dữ liệu,
        /// Vui lòng dùng option này nếu ko sẽ làm chậm tốc độ xử lí, treo máy
        /// </param>
        public bool save(List<UserData> data, eSyncTB action, bool clearAllData = false, Action<string, bool> reportLog = null)
        {
            // Counts the items whose SDK calls all returned true; the return value compares it
            // with data.Count.
            int rightSuccess = 0;
            try
            {
                if (this.StateConnect == eStateConnect.Connected)
                {
                    // A failed disable is reported, but writing still goes ahead.
                    if (!this.sdk.EnableDevice(dwMachineNumber, false))
                    {
                        reportLog?.Invoke(this.IP4 + " EnableDevice=false  FAIL.", false);
                    }

                    if (clearAllData)
                    {
                        //20-04-16 Clear bảng mã thẻ trước
                        //bug: X938 bị crash treo máy, X958 thì ok.
                        if (this.sdk.ClearData(dwMachineNumber, 5))
                        {
                            reportLog?.Invoke(this.IP4 + " xóa tất cả thẻ ok", true);
                        }
                        else
                        {
                            reportLog?.Invoke(this.IP4 + " xóa tất cả thẻ FAIL", false);
                        }
                    }
                    reportLog?.Invoke($"{this.IP4} Bắt đầu ghi {data.Count} thẻ", true);

                    // Batches only set how often progress is reported; items are still written one
                    // call at a time.
                    const int batchSize = 100;
                    // For example, 250 items give Math.Ceiling(2.5) = 3 passes of 100, 100 and 50
                    // items. An empty list gives 0 passes.
                    double loop = Math.Ceiling(1.0 * data.Count / batchSize);
                    for (int i = 0; i < loop; i++)
                    {
                        // Skip and Take enumerate data again for each pass, selecting items i*100
                        // up to i*100+99.
                        foreach (var item in data.Skip(i * batchSize).Take(batchSize))
                        {
                            // The &= operator on bool evaluates both sides, so SSR_SetUserInfo
                            // still runs when SetStrCardNumber returns false, but the item is not
                            // counted.
                            bool isSuccess = true;
                            try
                            {
                                switch (action)
                                {
                                    case eSyncTB.set:
                                        // The card number is set before SSR_SetUserInfo so that
                                        // the following user write carries it.
                                        isSuccess &= sdk.SetStrCardNumber(item.CardNo);
                                        isSuccess &= sdk.SSR_SetUserInfo(dwMachineNumber, item.Pin, item.Name, item.Password, 0, true);
                                        break;
                                    case eSyncTB.delete:
                                        // Deletion uses only Pin; CardNo appears only in error
                                        // messages.
                                        isSuccess &= sdk.SSR_DeleteEnrollData(dwMachineNumber, item.Pin, 12);
                                        break;
                                    case eSyncTB.get:
                                        // The throw is caught by the per-item catch below. Each
                                        // item is then reported as an error and not counted, and
                                        // the loop moves on.
                                        throw new Exception(this.IP4 + " Tác vụ này ko đc hỗ trợ, chỉ dùng save/delete!");
                                }
                                if (isSuccess)
                                {
                                    rightSuccess++;
                                }
                            }
                            catch (Exception ex)
                            {
                                reportLog?.Invoke(this.IP4 + " Lỗi ghi thẻ mã thẻ = " + item.CardNo + ", Số sổ lương = " + item.Pin + ". " + ex.Message, false);
                            }
                        }
                        // Math.Min caps the progress count, so the last pass for 250 items reports
                        // 250/250 and not 300/250.
                        reportLog?.Invoke($"{this.IP4} đã xử lí {Math.Min(batchSize * (i + 1), data.Count)}/{data.Count} thẻ", true);
                    }
                    // RefreshData runs once, after all passes, not once per item.
                    this.sdk.RefreshData(dwMachineNumber);
                }
                else
                {
                    // Nothing is written on this path, so rightSuccess stays 0.
                    reportLog?.Invoke(this.IP4 + " Mất kết nối thiết bị", false);
                }
                reportLog?.Invoke($"{this.IP4} Lưu thành công: {rightSuccess}/{data.Count}", true);
                // True only when every item succeeded. An empty list gives 0 == 0 and returns
                // true, on the disconnected path too.
                return rightSuccess == data.Count;
            }
            catch (Exception ex)
            {
                // Exceptions raised outside the per-item try end the whole run here; the items
                // already written stay on the device.
                _log(ex);
                ex.LogToDebugAndFile();
                reportLog?.Invoke(ex.Message, false);
            }
            finally
            {
                // Re-enables the device on every path, including the disconnected one and after an
                // exception.
                this.sdk.EnableDevice(dwMachineNumber, true);
            }
            // Reached only after the outer catch. It reports the count reached so far, without the
            // IP prefix, and returns false.
            reportLog?.Invoke($"Lưu thành công: {rightSuccess}/{data.Count}", true);
            return false;
        }

        /// <summary>
        /// Disables the device, calls ClearData with code 1 and re-enables in finally. StateConnect
        /// is not checked, and exceptions are only logged, not passed on to the caller.
        /// </summary>
        public void ClearRtLog()
        {
            try
            {
                this.sdk.EnableDevice(dwMachineNumber, false);
                this.sdk.ClearData(dwMachineNumber, 1);
            }
            catch (Exception ex)
            {
                _log(ex);
            }
            finally
            {
                this.sdk.EnableDevice(dwMachineNumber, true);
            }
        }

        /// <summary>
        /// Reads every user stored on the device along with its card number and face template.
        /// Returns an empty list when the device has no users and null when an SDK call throws.
        /// </summary>
        public List<UserData> GetAllInfoUser(Action<string, bool> reportLog = null)
        {
            try
            {
                const int faceIndex = 50;
                // Declared once for the whole loop. A record takes them only when GetUserFaceStr
                // succeeds, so a user without a face keeps Face and Length unset.
                string face = "";
                int faceLen = 0;
                List<UserData> alluser = new List<UserData>();
                // Unlike GetDataDevice, this does not check StateConnect before disabling the
                // device.
                this.sdk.EnableDevice(dwMachineNumber, false);
                // ReadAllUserID loads the user list, and each SSR_GetAllUserInfo call then yields
                // the next user until it returns false.
                this.sdk.ReadAllUserID(dwMachineNumber);
                while (this.sdk.SSR_GetAllUserInfo(dwMachineNumber, out string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled))
                {
                    // Privilege is stored in Group as a decimal string.
                    UserData user = new UserData { Name = Name, Password = Password, Pin = dwEnrollNumber, Group = Convert.ToString(Privilege) };
                    if (!string.IsNullOrEmpty(user.Name))
                    {
                        // Cuts the name at its first NUL; for example "An\0\0" becomes "An". A
                        // name that starts with NUL gives index 0 and is kept as it is.
                        int index = user.Name.IndexOf('\0');
                        if (index > 0)
                        {
                            user.Name = user.Name.Substring(0, index);
                        }
                    }

                    // Called after each SSR_GetAllUserInfo, and its result is stored on the record
                    // just read.
                    if (this.sdk.GetStrCardNumber(out string cardnumber))
                    {
                        user.CardNo = cardnumber;
                    }

                    if (this.sdk.GetUserFaceStr(dwMachineNumber, dwEnrollNumber, faceIndex, ref face, ref faceLen))
                    {
                        user.Face = face;
                        user.Length = faceLen;
                    }

                    alluser.Add(user);
                }
                // The "#,##0" format groups thousands using the current culture's separator.
                reportLog?.Invoke(IP4 + " Thành công, " + alluser.Count.ToString("#,##0") + " thẻ", true);
                return alluser;
            }
            catch (Exception ex)
            {
                ex.LogToDebugAndFile();
                reportLog?.Invoke("Lỗi: " + ex.Message, false);
                return null;
            }
            finally
            {
                this.sdk.EnableDevice(dwMachineNumber, true);
            }
        }

        /// <summary>
        /// Shared wrapper for reads. When StateConnect is Connected it disables the device, runs
        /// funcGetData and re-enables in finally. It returns default(T) (false for bool, null for a
        /// list) when not connected or when funcGetData throws.
        /// </summary>
        private T GetDataDevice<T>(Func<T> funcGetData, Action<string, bool> reportLog = null)
        {
            try
            {
                if (this.StateConnect == eStateConnect.Connected)
                {
                    this.sdk?.EnableDevice(dwMachineNumber, false);
                    // Returning from inside try still runs the finally block, so the device is
                    // enabled again before the caller gets the value.
                    return funcGetData.Invoke();
                }
                else
                {
                    reportLog?.Invoke(IP4 + " chưa có kết nối với thiết bị!", false);
                }
            }
            catch (Exception ex)
            {
                ex.LogToDebugAndFile();
                reportLog?.Invoke("Lỗi. " + ex.Message, false);
            }
            finally
            {
                this.sdk?.EnableDevice(dwMachineNumber, true);
            }
            return default;
        }

        /// <summary>
        /// lưu ảnh từ mảy chấm công zk
        /// </summary>
        /// <param name="pathFolderSaveFile">đường dẫn folder chưa ảnh, VD: C:\example\</param>
        /// <param name="reportLog"></param>
        /// <returns></returns>
        public bool GetAllPhotoUser(string pathFolderSaveFile, Action<string, bool> reportLog = null)
        {
            // Creates the folder when it is missing and adds a trailing backslash when there is
            // none, so the SDK gets a folder path ending in a separator.
            return this.GetDataDevice(() =>
            {
                if (!Directory.Exists(pathFolderSaveFile))
                {
                    Directory.CreateDirectory(pathFolderSaveFile);
                }
                if (!pathFolderSaveFile.EndsWith(@"\"))
                {
                    pathFolderSaveFile += @"\";
                }
                // Gives false when sdk is null. GetDataDevice also gives false when disconnected
                // or when this block throws.
                return this.sdk?.GetAllUserPhoto(dwMachineNumber, pathFolderSaveFile) ?? false;
            }, reportLog);
        }

        /// <summary>
        /// tải danh sách thông tin khuôn mặt từ máy chấm công
        /// </summary>
        public List<UserData> GetAllFaceUser()
        {
            // Runs inside GetDataDevice without a reportLog, so a missing connection gives null
            // with no message.
            return this.GetDataDevice(() =>
            {
                List<UserData> users = new List<UserData>();
                try
                {
                    const int faceIndex = 50;
                    int faceLen = 0;
                    // Disables the device again inside the wrapper's own disable. The inner
                    // finally re-enables it first, and the wrapper's finally then enables it once
                    // more.
                    this.sdk.EnableDevice(dwMachineNumber, false);
                    this.sdk.ReadAllUserID(dwMachineNumber);
                    while (sdk.SSR_GetAllUserInfo(dwMachineNumber, out string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled))
                    {
                        string face = "";
                        // Only users whose face read succeeds are added, so users without a face
                        // template are left out of the result.
                        if (this.sdk.GetUserFaceStr(dwMachineNumber, dwEnrollNumber, faceIndex, ref face, ref faceLen))
                        {
                            users.Add(new UserData()
                            {
                                Name = Name,
                                Password = Password,
                                Group = Privilege.ToString(),
                                Face = face,
                                Pin = dwEnrollNumber,
                                Length = faceLen
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.LogToDebugAndFile();
                    // Returning null here replaces the partly filled list, so callers get either
                    // the full result or nothing.
                    users = null;
                }
                finally
                {
                    this.sdk.EnableDevice(dwMachineNumber, true);
                }
                return users;
            });
        }

        /// <summary>
        /// ghi dữ liệu khuôn mặt
        /// </summary>
        public bool saveIFace(List<UserData> data, eSyncTB action, bool clearAllData = false, Action<string, bool> reportLog = null)
        {
            // Same flow as save, but each set also writes the face template at index 50, and each
            // delete also removes it.
            int rightSuccess = 0;
            try
            {
                if (this.StateConnect == eStateConnect.Connected)
                {
                    if (!this.sdk.EnableDevice(dwMachineNumber, false))
                    {
                        // A failed disable is reported, but writing still goes ahead.
                        reportLog?.Invoke(this.IP4 + " EnableDevice=false  FAIL. (Vui lòng khởi động lại máy chấm công.)", false);
                    }
                    // The same face index that GetAllInfoUser and GetAllFaceUser read from.
                    const int faceIndex = 50;

                    if (clearAllData)
                    {
                        //20-04-16 Clear bảng mã thẻ trước
                        //bug: X938 bị crash treo máy, X958 thì ok.
                        if (this.sdk.ClearData(dwMachineNumber, 5))
                        {
                            reportLog?.Invoke(this.IP4 + " xóa tất cả thẻ ok", true);
                        }
                        else
                        {
                            reportLog?.Invoke(this.IP4 + " xóa tất cả thẻ FAIL. (Vui lòng khởi động lại máy chấm công.)", false);
                        }
                    }
                    reportLog?.Invoke($"{this.IP4} Bắt đầu ghi {data.Count} thẻ", true);

                    // Batches of 100 only pace the progress messages; for example, 250 items take
                    // 3 passes.
                    const int batchSize = 100;
                    double loop = Math.Ceiling(1.0 * data.Count / batchSize);
                    for (int i = 0; i < loop; i++)
                    {
                        foreach (var item in data.Skip(i * batchSize).Take(batchSize))
                        {
                            bool isSuccess = true;
                            bool isFaceSuccess = true;
                            try
                            {
                                switch (action)
                                {
                                    case eSyncTB.set:
                                        isSuccess &= sdk.SetStrCardNumber(item.CardNo);
                                        isSuccess &= sdk.SSR_SetUserInfo(dwMachineNumber, item.Pin, item.Name, item.Password, 0, true);
                                        // For set, the face result is folded into isSuccess, so an
                                        // item whose face write fails is not counted.
                                        isFaceSuccess = sdk.SetUserFaceStr(dwMachineNumber, item.Pin, faceIndex, item.Face, item.Length);
                                        isSuccess &= isFaceSuccess;
                                        break;
                                    case eSyncTB.delete:
                                        isSuccess &= sdk.SSR_DeleteEnrollData(dwMachineNumber, item.Pin, 12);
                                        // For delete, the face result stays separate. A failed
                                        // face delete is reported below, but the item is still
                                        // counted when the user delete succeeded.
                                        isFaceSuccess = sdk.DelUserFace(dwMachineNumber, item.Pin, faceIndex);
                                        break;
                                    case eSyncTB.get:
                                        throw new Exception(this.IP4 + " Tác vụ này ko đc hỗ trợ, chỉ dùng save/delete!");
                                }
                                if (isSuccess)
                                {
                                    rightSuccess++;
                                }
                                else
                                {
                                    // Reported for each failed item. A failed face write triggers
                                    // both this message and the face-specific one below.
                                    reportLog?.Invoke(this.IP4 + " Ghi nhân viên [mã thẻ = " + item.CardNo + ", Số sổ lương = " + item.Pin + "] thất bại.", false);
                                }
                                // The face message includes the full Face string and its Length.
                                if (!isFaceSuccess)
                                {
                                    reportLog?.Invoke($"{this.IP4} Ghi dử liệu khuôn mặt [mã thẻ = {item.CardNo}, Số sổ lương = {item.Pin}, face = {item.Face}, length = {item.Length}] thất bại.", false);
                                }
                            }
                            catch (Exception ex)
                            {
                                reportLog?.Invoke(this.IP4 + " Lỗi ghi thẻ mã thẻ = " + item.CardNo + ", Số sổ lương = " + item.Pin + ". " + ex.Message, false);
                            }
                        }
                        reportLog?.Invoke($"{this.IP4} đã xử lí {Math.Min(batchSize * (i + 1), data.Count)}/{data.Count} thẻ", true);
                    }
                    // RefreshData runs once, after all passes.
                    this.sdk.RefreshData(dwMachineNumber);
                }
                else
                {
                    reportLog?.Invoke(this.IP4 + " Mất kết nối thiết bị", false);
                }
                reportLog?.Invoke($"{this.IP4} Lưu thành công: {rightSuccess}/{data.Count}", true);
                // True only when every item succeeded. An empty list gives 0 == 0 and returns
                // true, even when disconnected.
                return rightSuccess == data.Count;
            }
            catch (Exception ex)
            {
                _log(ex);
                ex.LogToDebugAndFile();
                reportLog?.Invoke(ex.Message, false);
            }
            finally
            {
                // Re-enables the device on every path, including after an exception.
                this.sdk.EnableDevice(dwMachineNumber, true);
            }
            // Reached only after the outer catch. It reports the partial count without the IP
            // prefix and returns false.
            reportLog?.Invoke($"Lưu thành công: {rightSuccess}/{data.Count}", true);
            return false;
        }
    }
}
