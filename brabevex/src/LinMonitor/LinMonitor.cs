/*
 * Turns LIN monitor event messages from the board into TraceData records and buffers them in a
 * queue that callers drain one record at a time. It also forwards the monitor's on/off switch and
 * baud rate to the board as command messages. OnEvent and GetTraceData share m_event_lock, so
 * records can be queued on the thread that delivers events while another thread reads them in
 * arrival order. Property reads and writes each go to the board through SendReceiveMessage, and no
 * value is cached here.
 */
using System;
using System.Collections.Generic;

namespace brabevex
{
    namespace LinMonitor
    {
        /// <summary>
        /// LIN monitor of the analyzer.
        /// </summary>
        public class LinMonitor
        {
            #region TraceDataType

            /// <summary>
            /// Values for trace data types.
            /// </summary>
            public enum TraceDataType : int
            {
                /// <summary>
                /// Members take implicit values from 0 (BREAK) to 4 (DATA), and OnEvent sets one of
                /// them on each record it builds.
                /// </summary>
                BREAK,
                OVERRUN,
                WAKEUP,
                BUFFERED_TRIGGER,
                DATA
            }

            #endregion

            #region TraceData

            /// <summary>
            /// Class to attach trace data.
            /// </summary>
            public class TraceData
            {
                /// <summary>
                /// Gets the timestamp as a string.
                /// </summary>
                public string TimestampAsString
                {
                    get 
                    { 
                        // Formats as hours:minutes:seconds:microseconds. Hours is the 0–23
                        // component, so whole days are not shown. The last field is the tick
                        // remainder within the second divided by 10, since a tick is 100 ns. For
                        // example, 3723.5 s gives 01:02:03:500000.
                        return String.Format("{0:d2}:{1:d2}:{2:d2}:{3:d6}",
                                             Timestamp.Hours,
                                             Timestamp.Minutes,
                                             Timestamp.Seconds,
                                             (Timestamp.Ticks % TimeSpan.TicksPerSecond)/10); 
                    }
                }

                /// <summary>
                /// Gets the length as a string.
                /// </summary>
                public string LengthAsString
                {
                    get
                    {
                        // Null when no length was recorded; OnEvent sets Length only for wake-up
                        // events.
                        if (!this.Length.HasValue)
                            return null;

                        // Converts 100 ns ticks to microseconds and picks the unit by size: 850 µs
                        // prints as "850 µs", 2500 µs as "2.500 ms" and 1500000 µs as "1.500 s".
                        // The decimal separator follows the current culture.
                        long us = this.Length.Value.Ticks / 10;
                        if (us < 1000)
                            return String.Format("{0} µs", us);
                        else if (us < 1000000)
                            return String.Format("{0:f3} ms", us / 1000.0);
                        else
                            return String.Format("{0:f3} s", us / 1000000.0);
                    }
                }

                /// <summary>
                /// OnEvent sets these fields. Data is set only for DATA records and Length only for
                /// WAKEUP records; other records keep the defaults 0 and null.
                /// </summary>
                public LinMonitor.TraceDataType Type;
                public Byte Data;
                public TimeSpan Timestamp;
                public TimeSpan? Length;
            }

            #endregion

            #region Constants

            /// <summary>
            /// Inclusive limits, checked by the BaudRate setter before anything is sent to the
            /// board.
            /// </summary>
            public const UInt16 MIMIMUM_BAUD_RATE = 1000;
            public const UInt16 MAXIMUM_BAUD_RATE = 21000;

            #endregion

            #region Constructors / Destructors

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="board">Board to use.</param>
            internal LinMonitor(Board board)
            {
                m_board = board;
                m_event_lock = new Object();
                m_data = new Queue<LinMonitor.TraceData>();
            }

            #endregion

            #region Event handling

            /// <summary>
            /// Evaluates a LIN event. 
            /// </summary>
            /// <param name="msg">Message to evaluate.</param>
            /// <returns>True if a LIN event was handled, otherwise false.</returns>
            internal bool OnEvent(Board.ReplyMessage msg)
            {
                TraceData data;

                switch (msg.m_cmd)
                {
                    case Command.EVENT_LIN_BREAK:
                        data = new TraceData();
                        data.Type = TraceDataType.BREAK;
                        // The board's timestamp is multiplied by 10 to get 100 ns ticks, so it is
                        // read as microseconds: a raw 1500 becomes 1.5 ms.
                        data.Timestamp = new TimeSpan((Int64)msg.GetData_48(0) * 10);
                        break;
                    
                    case Command.EVENT_LIN_OVERRUN:
                        data = new TraceData();
                        data.Type = TraceDataType.OVERRUN;
                        data.Timestamp = new TimeSpan((Int64)msg.GetData_48(0) * 10);
                        break;
                    
                    case Command.EVENT_LIN_WAKEUP:
                        data = new TraceData();
                        data.Type = TraceDataType.WAKEUP;
                        data.Timestamp = new TimeSpan((Int64)msg.GetData_48(0) * 10);
                        // The 32-bit wake-up length at offset 6, just past the 48-bit timestamp
                        // read from offset 0, is likewise treated as microseconds and scaled to
                        // ticks.
                        data.Length = new TimeSpan(msg.GetData_32(6) * 10);
                        break;
                    
                    case Command.EVENT_LIN_BUFFERED_TRIGGER:
                        data = new TraceData();
                        data.Type = TraceDataType.BUFFERED_TRIGGER;
                        data.Timestamp = new TimeSpan((Int64)msg.GetData_48(0) * 10);
                        break;
                    
                    case Command.EVENT_LIN_DATA:
                        data = new TraceData();
                        data.Type = TraceDataType.DATA;
                        data.Timestamp = new TimeSpan((Int64)msg.GetData_48(0) * 10);
                        // The received byte sits at offset 6, after the six timestamp bytes.
                        data.Data = msg.m_data[6];
                        break;
                    
                    // Commands that are not LIN events return false and leave the queue unchanged.
                    default:
                        return false;
                }

                // Only the enqueue is locked. The record is built beforehand and is not visible to
                // other threads until it is queued.
                lock (m_event_lock)
                {
                    m_data.Enqueue(data);
                }

                return true;
            }

            #endregion

            #region Properties

            /// <summary>
            /// Gets or sets whether the LIN monitor is enabled.
            /// </summary>
            public bool Enabled
            {
                get
                {
                    Board.ReplyMessage reply_msg;

                    reply_msg = m_board.SendReceiveMessage(Command.GET_LIN_MONITORING, new byte[0], 1);

                    // Only a reply byte of exactly 1 counts as enabled; any other value reads as
                    // false.
                    if (reply_msg.m_data[0] == 1)
                        return true;
                    else
                        return false;
                }
                set
                {
                    Byte[] data = new Byte[1];
                    
                    if (value == true)
                        data[0] = 1;
                    else
                        data[0] = 0;
                    
                    m_board.SendReceiveMessage(Command.SET_LIN_MONITORING, data, 0);
                }
            }

            /// <summary>
            /// Gets or sets the LIN baud rate.
            /// </summary>
            public UInt16 BaudRate
            {
                get
                {
                    Board.ReplyMessage reply_msg;

                    reply_msg = m_board.SendReceiveMessage(Command.GET_LIN_BAUD_RATE, new byte[0], 2);

                    return reply_msg.GetData_16(0);
                }
                set
                {
                    // Rejects values outside 1000..21000 with ArgumentException before contacting
                    // the board.
                    if ((value < MIMIMUM_BAUD_RATE) || (value > MAXIMUM_BAUD_RATE))
                        throw new ArgumentException(String.Format("The baud rate must be in the range {0}..{1}.", MIMIMUM_BAUD_RATE, MAXIMUM_BAUD_RATE));
                    
                    byte[] data = new byte[2];
                    // Sent low byte first: 19200 (0x4B00) goes out as 0x00, 0x4B.
                    data[0] = (byte)value;
                    data[1] = (byte)(value >> 8);
                    
                    m_board.SendReceiveMessage(Command.SET_LIN_BAUD_RATE, data, 0);
                }
            }

            #endregion

            #region Functions

            /// <summary>
            /// Removes and returns the oldest buffered record, or null when the queue is empty, so
            /// callers can poll until null. Sharing m_event_lock with OnEvent makes the count check
            /// and the dequeue one step.
            /// </summary>
            public TraceData GetTraceData()
            {
                lock (m_event_lock)
                {
                    if (m_data.Count == 0)
                        return null;

                    return m_data.Dequeue();
                }
            }

            #endregion

            private Board m_board;
            private object m_event_lock;                    // Lock for events.
            /// <summary>
            /// Grows with each handled event until GetTraceData removes entries; nothing in this
            /// class bounds its size.
            /// </summary>
            private Queue<TraceData> m_data;                // Data.
        }
    }
}
