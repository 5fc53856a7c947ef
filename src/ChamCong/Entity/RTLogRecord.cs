/*
 * Plain data holder with settable properties only. The helper fills one for each real-time event
 * and hands it to subscribers of ReceiverRTLogRecord, as the tests show.
 */
using System;

namespace ChamCong.Entity
{
    /// <summary>
    /// One real-time event from a terminal, as handed to the attendance program.
    /// </summary>
    public class RTLogRecord
    {
        /// <summary>
        /// verify is the only kind defined.
        /// </summary>
        public enum eRTLogRecordType
        {
            verify
        }

        public eRTLogRecordType RecordType { get; set; }

        public string Data { get; set; }

        public int IDEmployee { get; set; }

        public string AlarmStatus { get; set; }

        public string CardNo { get; set; }

        public int DoorNo { get; set; }

        public string DSS { get; set; }

        public string EventType { get; set; }

        public string Ip4 { get; set; }

        public string Status { get; set; }

        public DateTime Time { get; set; }

        /// <summary>
        /// In the tests the verify method arrives as its number in text, such as "15". Some
        /// delivered records leave this null.
        /// </summary>
        public string VerifitionMode { get; set; }
    }
}
