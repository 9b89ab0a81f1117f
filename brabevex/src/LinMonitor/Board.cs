using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using brabevex.Stm32;

namespace brabevex.LinMonitor
{
    /// <summary>
    /// The "LIN Monitor" lets a computer monitor the bus activity (communication between master and slaves) 
    /// of a LIN bus. The monitor analyses all received LIN messages and transmits them in parsed form to 
    /// the computer. The communication between computer and device is realised via USB and a standard 
    /// serial port profile (CDC), which means that you can communicate with this device using standard 
    /// serial port functions. If you just need to communicate with the device, this API can provide very 
    /// fast access to its functions.
    /// </summary>
    public class Board : IDisposable
    {
        internal const string DEVICE_NAME = "ABIC 2 Analyser";

        /// <summary>
        /// Raised when the device has completed a pause request.
        /// </summary>
        public event EventHandler<EventArgs> PauseCompleted;

        /// <summary>
        /// Raised when the device displays a debug message.
        /// </summary>
        public event EventHandler<EventArgs> DebugPrint;

        Stm32.Port m_port;
        object m_event_lock = new object();

        bool m_ignore_rx_data = true;

        List<byte> m_rx_buf = new List<byte>();


        #region ReplyMessage Class
        internal class ReplyMessage
        {
            public Command m_cmd;
            public ErrorCode m_error;
            public byte[] m_data;

            public UInt16 GetData_16(int index)
            {
                // All multi-byte fields are little-endian. For example, bytes 0x34 0x12 give
                // 0x1234.
                return (UInt16)(m_data[index] | (m_data[index + 1] << 8));
            }

            public UInt32 GetData_32(int index)
            {
                // For example, bytes 78 56 34 12 give 0x12345678.
                return ((UInt32)GetData_16(index)) | (((UInt32)GetData_16(index + 2)) << 16);
            }

            public UInt64 GetData_48(int index)
            {
                // Reads 6 bytes, with the upper 16 bits of the result left zero.
                UInt64 tmp = GetData_32(index);
                tmp |= ((UInt64)GetData_16(index + 4)) << 32;

                return tmp;
            }

            public UInt64 GetData_64(int index)
            {
                UInt64 tmp = GetData_32(index);
                tmp |= ((UInt64)GetData_32(index + 4)) << 32;

                return tmp;
            }

            public String GetString(int index, int count)
            {
                String str = Encoding.ASCII.GetString(m_data, index, count);
                // The string ends at the first NUL, so zero padding from the device is dropped.
                int trim = str.IndexOf('\0');

                if (trim != -1)
                    str = str.Substring(0, trim);

                return str;
            }

            public String GetString()
            {
                return GetString(0, m_data.Length);
            }
        }

        List<ReplyMessage> m_rx_msg = new List<ReplyMessage>();
        AutoResetEvent m_new_rx_msg_event = new AutoResetEvent(false);
        #endregion
        #region SupportedFirmwareVersion Range
        Version SUPPORTED_FIRMWARE_VERSION_MIN = new Version(1, 1);
        Version SUPPORTED_FIRMWARE_VERSION_MAX = new Version(1, int.MaxValue);
        #endregion
        UInt32 m_bytes_transmitted = 0;
        UInt32 m_bytes_received = 0;

        DateTime m_timestamp_last_rx_msg = new DateTime();

        LinMonitor m_lin;
        Gpio m_gpio;

        Boolean m_bootloader_running = false;
        Version m_firmware_version = new Version();

        UInt64 m_device_snr = 0;
        UInt16 m_voltage_vcc = 0;
        UInt16 m_voltage_adc3 = 0;

        int m_async_pause_cnt = 0;

        /// <summary>
        /// The LIN bus monitor class provides all functions to read out the bus activity on a LIN bus.
        /// </summary>
        /// <param name="port">The serial port where the board is connected (e.g. "COM1").</param>
        /// <param name="firmware_updating">Do only basic initialisation that is required for firmware updating and do not start the device.</param>
        Board(string port, bool firmware_updating)
        {
            m_port = new UsbSerialPort(port);
            m_port.DataReceived += m_port_DataReceived;
            try
            {
                if (!firmware_updating)
                {
                    // Check the connection and check the version of the device.
                    GetInfo(true);
                }
                else
                {
                    // Still check the connection (e.g. check for the "DeviceSetupGuid"),
                    // but do not check the version of the device (we want to update the firmware).
                    GetInfo(false);
                }

                // With the bootloader running, a normal open fails. An open for firmware updating
                // returns here without sending Reset.
                if (m_bootloader_running)
                {
                    if (!firmware_updating)
                        throw new FirmwareVersionException("No application firmware is running on the " + DEVICE_NAME + ".");

                    // No additional initialisation under normal circumstances.
                    return;
                }

                // Start up device (e.g. disable self test).
                Reset();

                // No additional initialisation when we are just updating the firmware.
                if (firmware_updating)
                    return;

                ExternalVoltagesReporting = 100;

                m_lin = new LinMonitor(this);
                m_gpio = new Gpio(this);
            }
            catch
            {
                // Closing the port on any constructor failure keeps the serial port free, so the
                // same port can be opened again.
                if (m_port != null)
                {
                    m_port.Dispose();
                    m_port = null;
                }

                throw;
            }
        }

        /// <summary>
        /// The LIN bus monitor class provides all functions to read out the bus activity on a LIN bus.
        /// </summary>
        /// <param name="port">The serial port where the board is connected (e.g. "COM1").</param>
        public Board(string port) : this(port, false) { }

        public void Dispose()
        {
            // m_port is cleared below, so a second Dispose does nothing. Reset errors are
            // swallowed so the port is still closed when the device no longer answers.
            if (m_port != null)
            {
                try
                {
                    Reset();
                }
                catch { }

                m_port.Dispose();
                m_port = null;

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Returns all port names of available devices.
        /// </summary>
        public static String[] AvailableUsbPorts
        {
            get
            {
                return UsbCdcPorts.GetNameOfAvailableUsbCdcPorts(3334u, 906u).ToArray();
            }
        }

        /// <summary>
        /// Returns true when the specified string is one of the port names from AvailableUsbPorts.
        /// </summary>
        static bool IsUsbPort(string port)
        {
            return UsbCdcPorts.GetNameOfAvailableUsbCdcPorts(3334u, 906u).Contains(port);
        }

        /// <summary>
        /// Returns the port name that was specified in the constructor.
        /// </summary>
        public String Port
        {
            get
            {
                return m_port.PortName;
            }
        }

        void m_port_DataReceived(object sender, System.EventArgs e)
        {
            int rx_data;
            int rx_data_to_read;

            byte[] rx_buf = new byte[1280];

            do
            {
                rx_data = m_port.Read(rx_buf);
                rx_data_to_read = m_port.BytesToRead;

                // Until the first SendMessage, all incoming bytes are thrown away and nothing is
                // parsed, so leftovers from an earlier session never reach the reply queue.
                if (m_ignore_rx_data)
                {
                    // Ignore the data that might be inherited from the last session.
                    return;
                }

                m_bytes_received += (UInt32)rx_data;

                for (int i = 0; i < rx_data; i++)
                    m_rx_buf.Add(rx_buf[i]);
            }
            while (rx_data_to_read != 0);

            ParseReplyMessages();
        }

        void ParseReplyMessages()
        {
            while (true)
            {
                // A reply header is 4 bytes: command, error code, and payload length as a
                // little-endian 16-bit value.
                if (m_rx_buf.Count < 4)
                    // Message header is not complete yet.
                    return;

                // Read remaining header info.
                int len = m_rx_buf[2] | (m_rx_buf[3] << 8);
                // For example, a header with length bytes 0x04 0x00 needs 8 bytes in the buffer
                // before the message can be taken out.
                if (m_rx_buf.Count < 4 + len)
                    // Message is not complete yet.
                    return;

                // Copy data to message structure.
                ReplyMessage this_msg = new ReplyMessage();

                this_msg.m_cmd = (Command)m_rx_buf[0];
                this_msg.m_error = (ErrorCode)m_rx_buf[1];
                this_msg.m_data = new byte[len];

                // Get received bytes and remove them from receive buffer.
                m_rx_buf.RemoveRange(0, 4);

                for (int i = 0; i < this_msg.m_data.Length; i++)
                    this_msg.m_data[i] = m_rx_buf[i];

                m_rx_buf.RemoveRange(0, this_msg.m_data.Length);

                // This is stamped for every complete message before dispatch, so events handled
                // below also keep ReceiveMessage's timeout alive.
                m_timestamp_last_rx_msg = DateTime.Now;

                // Dispatch order is Board events, then LinMonitor, then Gpio. Anything left over
                // is queued for ReceiveMessage. During construction m_lin and m_gpio are still
                // null, so the replies to GetInfo and Reset always reach the queue.
                if (OnEvent(this_msg))
                    continue;

                if (m_lin != null)
                {
                    if (m_lin.OnEvent(this_msg))
                        continue;
                }

                if (m_gpio != null)
                {
                    if (m_gpio.OnEvent(this_msg))
                        continue;
                }

                // The queue is filled on the serial receive thread and drained by the calling
                // thread in ReceiveMessage, so both sides lock it.
                lock (m_rx_msg)
                {
                    m_rx_msg.Add(this_msg);
                }
                m_new_rx_msg_event.Set();
            }
        }

        bool OnEvent(ReplyMessage msg)
        {
            EventHandler<EventArgs> h = null;

            lock (m_event_lock)
            {
                switch (msg.m_cmd)
                {
                    case Command.PAUSE:
                        // PAUSE replies are taken as async completions only while PauseAsync
                        // requests are outstanding. Otherwise this returns false, so the reply is
                        // queued for a blocking Pause.
                        if (m_async_pause_cnt == 0)
                            return false;

                        h = PauseCompleted;
                        --m_async_pause_cnt;
                        break;

                    case Command.EVENT_DEBUG_PRINT:
                        h = DebugPrint;
                        break;

                    // No handler is set here, so this case always returns true. The cached
                    // voltages change only when the event is OK and carries exactly 4 bytes.
                    case Command.EVENT_EXTERNAL_VOLTAGES:
                        if ((msg.m_error == ErrorCode.OK) && (msg.m_data.Length == 4))
                        {
                            m_voltage_vcc = msg.GetData_16(0);
                            m_voltage_adc3 = msg.GetData_16(2);
                        }
                        break;

                    default:
                        // Not one of our events.
                        return false;
                }
            }

            // The handler is invoked after the lock is released, so a handler may call PauseAsync
            // without blocking on m_event_lock.
            if (h == null)
                // Event is handled, but there are no listeners.
                return true;

            EventArgs e = new EventArgs();
            e.Error = msg.m_error;

            switch (msg.m_cmd)
            {
                case Command.EVENT_DEBUG_PRINT:
                    if (msg.m_error == ErrorCode.OK)
                        e.Data = msg.GetString();
                    break;
            }

            h(this, e);
            return true;
        }

        internal void SendMessage(Command cmd, byte[] data)
        {
            if (data.Length > 258)
                throw new ArgumentException("Cannot send a message with more than 258 data bytes to the device.");

            // The flag is cleared before writing, so a reply that arrives right after the write is
            // buffered and not dropped as leftover data.
            m_ignore_rx_data = false;

            // Requests use a 3-byte header (command, length low, length high) with no error byte,
            // so they are one byte shorter than the 4-byte reply header parsed in
            // ParseReplyMessages.
            byte[] tx_buf = new byte[data.Length + 3];

            tx_buf[0] = (byte)cmd;
            tx_buf[1] = (byte)(data.Length);
            tx_buf[2] = (byte)(data.Length >> 8);

            for (int i = 0; i < data.Length; i++)
                tx_buf[3 + i] = data[i];

            try
            {
                m_port.Write(tx_buf);
            }
            catch (System.IO.IOException ex)
            {
                throw new System.IO.IOException("The " + DEVICE_NAME + " has been disconnected.", ex);
            }
            catch (InvalidOperationException ex)
            {
                throw new System.IO.IOException("The " + DEVICE_NAME + " has been disconnected.", ex);
            }

            m_bytes_transmitted += (UInt32)tx_buf.Length;
        }

        internal ReplyMessage ReceiveMessage(Command cmd)
        {
            DateTime last_rx_msg = DateTime.Now;
            DateTime last_timestamp_last_rx_msg = m_timestamp_last_rx_msg;

            while (true)
            {
                if (!m_port.IsOpen)
                    throw new System.IO.IOException("The " + DEVICE_NAME + " has been disconnected.");

                // The 10 ms wait is only a wake-up hint. The queue and the timestamp are checked
                // on every pass whether or not the event was set.
                m_new_rx_msg_event.WaitOne(10);

                // The 70 s limit counts from the last message of any kind. A device that keeps
                // sending events is never timed out here.
                if (m_timestamp_last_rx_msg > last_timestamp_last_rx_msg)
                {
                    last_timestamp_last_rx_msg = m_timestamp_last_rx_msg;

                    // Got a new message since we last checked.
                    // Reset the timeout so that we do not run into a timeout while receiving messages from the device.
                    last_rx_msg = DateTime.Now;
                }

                TimeSpan time_since_last_msg = DateTime.Now - last_rx_msg;
                if (time_since_last_msg.TotalSeconds > 70)
                {
                    throw new TimeoutException("The " + DEVICE_NAME + " does not respond.");
                }

                lock (m_rx_msg)
                {
                    while (m_rx_msg.Count > 0)
                    {
                        var msg = m_rx_msg[0];
                        m_rx_msg.RemoveAt(0);

                        // Replies for other commands are removed and lost. Only the first queued
                        // reply whose command matches is returned.
                        if (msg.m_cmd != cmd)
                        {
                            // Discard this message.
                            continue;
                        }

                        // Found correct message.
                        return msg;
                    }
                }
            }
        }

        // Checks the error code of a received message and 
        // returns the corresponding string (or null if the error code is "ok.").
        public static String ErrorToMessage(ErrorCode error)
        {
            switch (error)
            {
                // OK maps to null, so callers can test for null to detect success.
                case ErrorCode.OK: return null;
                case ErrorCode.UNKNOWN_CMD: return "The " + DEVICE_NAME + " reports an \"unknown command\" error.";
                case ErrorCode.INVALID_LENGTH: return "The " + DEVICE_NAME + " reports an \"invalid length\" error.";
                case ErrorCode.INVALID_ARGUMENT: return "The " + DEVICE_NAME + " reports an \"invalid argument\" error.";
                case ErrorCode.VOLTAGE_TOO_LOW: return "The " + DEVICE_NAME + " reports a \"voltage too low\" error.";
                case ErrorCode.ALREADY_SET: return "The " + DEVICE_NAME + " reports an \"already set\" error.";
                case ErrorCode.NOT_SET: return "The " + DEVICE_NAME + " reports a \"not set\" error.";
                case ErrorCode.TIMEOUT: return "The " + DEVICE_NAME + " reports a \"timeout\" error.";

                default: return "The " + DEVICE_NAME + " reports an unknown error.";
            }
        }

        void ErrorToException(ErrorCode error)
        {
            if (error == ErrorCode.OK)
                return;

            throw new DeviceException(error);
        }

        internal void CheckReplyMessageLength(ReplyMessage msg, int min_length, int max_length)
        {
            if ((msg.m_data.Length < min_length) || (msg.m_data.Length > max_length))
                throw new Exception("Reply received from " + DEVICE_NAME + " is invalid.");
        }

        internal ReplyMessage SendReceiveMessage(Command cmd, byte[] data, int min_length, int max_length)
        {
            SendMessage(cmd, data);

            ReplyMessage reply = ReceiveMessage(cmd);

            // The error code is checked before the length, so an error reply of any length raises
            // DeviceException and not the invalid-reply exception.
            ErrorToException(reply.m_error);
            CheckReplyMessageLength(reply, min_length, max_length);

            return reply;
        }

        internal ReplyMessage SendReceiveMessage(Command cmd, byte[] data, int length)
        {
            return SendReceiveMessage(cmd, data, length, length);
        }

        /// <summary>
        /// Returns an instance of the LIN bus monitor class. The returned instance
        /// provides functions to monitor a LIN bus.
        /// </summary>
        public LinMonitor LinMonitor
        {
            get
            {
                return m_lin;
            }
        }

        /// <summary>
        /// Returns an instance of the digital GPIO class. The returned instance
        /// can be directly used to set and toggle the state of the digital GPIO pins.
        /// </summary>
        public Gpio Gpio
        {
            get
            {
                return m_gpio;
            }
        }

        /// <summary>
        /// Sends the passed data to the LIN analyser and checks the received (echoed) data.
        /// </summary>
        /// <param name="data">Data to be sent to the device.</param>
        public void Ping(byte[] data)
        {
            if (data.Length > 256)
                throw new ArgumentException("Cannot send a ping with more than 256 bytes.");

            // The echo must have exactly the sent length, so each byte can be compared with its
            // counterpart.
            var reply = SendReceiveMessage(Command.PING, data, data.Length);

            // Check whether the device sent back the ping correctly.
            for (int i = 0; i < reply.m_data.Length; i++)
            {
                if (reply.m_data[i] != data[i])
                    throw new Exception("Reply received from " + DEVICE_NAME + " is invalid.");
            }
        }

        /// <summary>
        /// Sends a dummy ping message.
        /// </summary>
        public void Ping()
        {
            Ping(new byte[0]);
        }

        void GetInfo(bool check_firmware_version)
        {
            // The reply must be exactly 18 bytes: an 8-byte ASCII board type, major and minor
            // version bytes, then a 64-bit little-endian serial number.
            var reply = SendReceiveMessage(Command.GET_INFO, new byte[0], 8 + 2 + 8);
            
            // Board type
            string map_target = reply.GetString(0, 8);

            // Board firmware version
            m_firmware_version = new Version(reply.m_data[8], reply.m_data[9]);

            m_device_snr = reply.GetData_64(8 + 2);

            // Only "BOOTLIN" and "LIN" are accepted. Any other board type fails the open.
            if (map_target == "BOOTLIN")
            {
                // Bootloader is running
                m_bootloader_running = true;
                // Handled outside
            }
            else if (map_target == "LIN")
            {
                // Application is running
                m_bootloader_running = false;

                // OK
                // But check the version
                if (check_firmware_version)
                {
                    // The upper bound of (1, int.MaxValue) accepts every 1.x release from 1.1
                    // upward.
                    if ((m_firmware_version < SUPPORTED_FIRMWARE_VERSION_MIN) || (m_firmware_version > SUPPORTED_FIRMWARE_VERSION_MAX))
                        throw new FirmwareVersionException("The API supports only " + DEVICE_NAME + " with firmware version \"" + SUPPORTED_FIRMWARE_VERSION_MIN + "\"-\"" + SUPPORTED_FIRMWARE_VERSION_MAX + "\", but the " + DEVICE_NAME + " uses version \"" + m_firmware_version + "\".");
                }
            }
            else
            {
                m_bootloader_running = false;
                throw new Exception("Device is not a " + DEVICE_NAME + ".");
            }
        }

        void ClearApplicationFirmware()
        {
            SendReceiveMessage(Command.CLEAR_APPLICATION_FIRMWARE, new byte[0], 0);
        }

        /// <summary>
        /// The specified device will not work without valid firmware. Use this function as
        /// a low-level function to allow firmware updates to the device.
        /// </summary>
        public static void ClearFirmware(string port)
        {
            if (!IsUsbPort(port))
                throw new ArgumentException("Cannot open this " + DEVICE_NAME + " for clearing the firmware. Either the specified port does not exist or it is not an USB port.");

            Board board = new Board(port, true);
            try
            {
                // Only sent, with no wait for a reply. The device is then reopened after the pause
                // below, and must report the bootloader.
                board.SendMessage(Command.START_BOOTLOADER_FIRMWARE, new byte[0]);
            }
            finally
            {
                board.Dispose();
            }

            // The device requires a break before plugging in again (don't know why,
            // Windows keeps saying "USB device no longer connected" whenever we attempt to clear the firmware
            // before waiting).
            Thread.Sleep(1000);

            board = new Board(port, true);
            try
            {
                // The reopened device must identify as "BOOTLIN". Otherwise nothing is cleared.
                if (!board.m_bootloader_running)
                    throw new ArgumentException("Failed to switch " + DEVICE_NAME + " into firmware updating mode.");

                board.ClearApplicationFirmware();
            }
            finally
            {
                board.Dispose();
            }
        }

        void WriteFlashPage(byte[] data)
        {
            if (data.Length != Firmware.FLASH_PAGE_SIZE)
                throw new ArgumentException("Invalid number of data bytes (should be " + Firmware.FLASH_PAGE_SIZE + ").");

            int ofs = 0;

            while (ofs < data.Length)
            {
                byte[] buf;

                // The 2054 bytes go out in 255-byte slices, each prefixed with one flag byte. That
                // makes 8 messages of 256 bytes and a final one of 15 bytes (14 data bytes plus
                // the flag).
                if ((data.Length - ofs) >= 255)
                    buf = new byte[256];
                else
                    buf = new byte[data.Length - ofs + 1];

                // Only the first slice of a page carries flag 1. Every later slice carries 0.
                if (ofs == 0)
                    buf[0] = 1; // First message, e.g. send information about complete payload
                else
                    buf[0] = 0; // Intermediate page

                for (int i = 1; i < buf.Length; i++)
                    buf[i] = data[ofs++];

                SendReceiveMessage(Command.WRITE_FLASH_PAGE, buf, 0);
            }
        }

        /// <summary>
        /// Updates the current firmware on the device with the firmware that was passed as argument.
        /// </summary>
        /// <param name="port">The port where the device is connected.</param>
        /// <param name="firmware">Binary firmware for the device.</param>
        public static void UpdateFirmware(string port, Firmware firmware)
        {
            if (!IsUsbPort(port))
                throw new ArgumentException("Cannot open this " + DEVICE_NAME + " for firmware updating. Either the specified port does not exist or it is not an USB port.");

            if (firmware.ProductId != "LIN")
                throw new ArgumentException("This firmware cannot be used to update the " + DEVICE_NAME + ".");

            Board board = new Board(port, true);
            try
            {
                board.SendMessage(Command.START_BOOTLOADER_FIRMWARE, new byte[0]);
            }
            finally
            {
                board.Dispose();
            }

            // The LIN analyser requires a break before plugging in again (don't know why,
            // Windows keeps saying "USB device no longer connected" whenever we attempt to clear the firmware
            // before waiting).
            Thread.Sleep(1000);

            board = new Board(port, true);
            try
            {
                if (!board.m_bootloader_running)
                    throw new ArgumentException("Failed to switch " + DEVICE_NAME + " into firmware updating mode.");

                // Pages 1 to FlashPageCount-1 are written first and page 0 only after them.
                for (int i = 1; i < firmware.FlashPageCount; i++)
                    board.WriteFlashPage(firmware.GetFlashPage(i));

                board.WriteFlashPage(firmware.GetFlashPage(0));

                // Only sent. No reply is awaited for the switch to the application.
                board.SendMessage(Command.START_APPLICATION_FIRMWARE, new byte[0]);
            }
            finally
            {
                board.Dispose();
            }

            Thread.Sleep(1000);
        }

        /// <summary>
        /// A device always reports its current firmware version (major and minor number).
        /// </summary>
        public Version FirmwareVersion
        {
            get
            {
                return m_firmware_version;
            }
        }

        /// <summary>
        /// Returns the serial number of the device. This serial number is unique for every device.
        /// </summary>
        public UInt64 SerialNumber
        {
            get
            {
                return m_device_snr;
            }
        }

        void Reset()
        {
            SendReceiveMessage(Command.RESET, new byte[0], 0);
        }

        /// <summary>
        /// Gets or sets the user-friendly serial number of the device (the manufacturer prints this number on the case lid).
        /// </summary>
        public UInt32 UserFriendlySerialNumber
        {
            get
            {
                var reply = SendReceiveMessage(Command.GET_BRABEVEX_SNR, new byte[0], 4);
                
                return reply.GetData_32(0);
            }
            set
            {
                // Zero is rejected before anything is sent. The value goes out as 4 little-endian
                // bytes.
                if (value == 0)
                    throw new ArgumentException("The specified serial number is not valid.");

                byte[] data = new byte[4];
                
                data[0] = (byte)value;
                data[1] = (byte)(value >> 8);
                data[2] = (byte)(value >> 16);
                data[3] = (byte)(value >> 24);

                SendReceiveMessage(Command.SET_BRABEVEX_SNR, data, 0);
            }
        }

        /// <summary>
        /// Gets or sets the device name that was written to the device.
        /// </summary>
        public String DeviceName
        {
            get
            {
                // GetString stops at the first NUL, so the zero padding written by the setter is
                // not returned.
                var reply = SendReceiveMessage(Command.GET_DEVICE_NAME, new byte[0], 17);
                
                return reply.GetString();
            }
            set
            {
                // ASCII encoding gives one byte per character, so 16 characters fit the 17-byte
                // buffer with at least one trailing NUL.
                if (value.Length > 16)
                    throw new ArgumentException("The device name cannot contain more than 16 characters.");

                var data = Encoding.ASCII.GetBytes(value);

                byte[] buffer = new byte[17];    // Pad with 0s
                data.CopyTo(buffer, 0);

                SendReceiveMessage(Command.SET_DEVICE_NAME, buffer, 0);
            }
        }

        UInt16 ExternalVoltagesReporting
        {
            get
            {
                var reply = SendReceiveMessage(Command.GET_EXTERNAL_VOLTAGES_REPORTING, new byte[0], 2);

                return reply.GetData_16(0);
            }
            set
            {
                byte[] data = new byte[2];

                data[0] = (byte)(value);
                data[1] = (byte)(value >> 8);

                SendReceiveMessage(Command.SET_EXTERNAL_VOLTAGES_REPORTING, data, 0);
            }
        }

        /// <summary>
        /// Returns the voltage applied to the board.
        /// </summary>
        public UInt16 VoltageVcc
        {
            get
            {
                return m_voltage_vcc;
            }
        }

        /// <summary>
        /// Returns the voltage applied to the external power socket.
        /// </summary>
        public UInt16 VoltageAdc3
        {
            get
            {
                return m_voltage_adc3;
            }
        }

        /// <summary>
        /// Pauses the device for the specified number of milliseconds.
        /// This function blocks until the device is back in normal operation.
        /// </summary>
        /// <param name="time">Number of milliseconds to pause.</param>
        public void Pause(UInt16 time)
        {
            byte[] data = new byte[2];

            data[0] = (byte)(time);
            // Time is sent as 16-bit little-endian. The longest pause, 65535 ms, stays below the
            // 70 s reply timeout in ReceiveMessage.
            data[1] = (byte)(time >> 8);

            SendReceiveMessage(Command.PAUSE, data, 0);
        }

        /// <summary>
        /// Pauses the device for the specified number of milliseconds.
        /// This function does not block until the device is back in normal operation.
        /// You can register a callback function that will be called as soon as the
        /// board is done with processing all commands that were received before it
        /// was told to pause.
        /// </summary>
        /// <param name="time">Number of milliseconds to pause.</param>
        public void PauseAsync(UInt16 time)
        {
            byte[] data = new byte[2];

            data[0] = (byte)(time);
            data[1] = (byte)(time >> 8);

            lock (m_event_lock)
            {
                // The counter is raised before the message is sent. Otherwise the PAUSE reply
                // could arrive while the count is still 0 and be queued rather than raise
                // PauseCompleted.
                ++m_async_pause_cnt;
            }

            SendMessage(Command.PAUSE, data);
        }

        /// <summary>
        /// This function returns an array of all SVN revisions of the source-code files
        /// that were in use to build the Board class instance.
        /// </summary>
        public static object SvnRevisions
        {
            get
            {
                return Stm32.SvnAttribute.AllParsedSvnIds;
            }
        }
    }
}
