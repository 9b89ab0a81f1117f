// Stand-in for the ABIC 2 Analyser board, which is not on these machines. It makes a
// pseudo-terminal that the library opens as its serial port, answers the board's commands on it
// and sends its events. It has no bootloader and no flash commands.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using brabevex.LinMonitor;

namespace Stubs
{
    public class Abic2Device : IDisposable
    {
        /// <summary>
        /// Reported by GET_INFO: "LIN" for the application, "BOOTLIN" for the bootloader.
        /// </summary>
        public string BoardType = "LIN";
        public Version FirmwareVersion = new Version(1, 2);
        public UInt64 SerialNumber = 0x0000123456789ABC;
        /// <summary>
        /// Lines played each time LIN monitoring is enabled.
        /// </summary>
        public string[] Script = new string[0];

        // Pin 0 is an input only, pin 1 an output only, pins 2 and 3 can be both.
        static readonly byte[] ALLOWED_DIRECTIONS = { 0, 1, 2, 2 };

        int m_master;
        int m_slave;
        string m_port_name;
        object m_lock = new object();
        object m_write_lock = new object();
        bool m_disposed = false;

        UInt32 m_brabevex_snr = 0x00A3;
        byte[] m_device_name = new byte[17];
        UInt16 m_voltages_period = 0;
        UInt16 m_voltage_vcc = 5000;
        UInt16 m_voltage_adc3 = 12000;
        UInt16 m_gpio_directions = 0x0004;
        byte m_gpio_outputs = 0;
        byte m_gpio_inputs = 0;
        bool m_gpio_input_reporting = false;
        bool m_lin_monitoring = false;
        UInt16 m_lin_baud_rate = 19200;

        public Abic2Device()
        {
            m_master = posix_openpt(O_RDWR | O_NOCTTY);
            if (m_master < 0 || grantpt(m_master) != 0 || unlockpt(m_master) != 0)
                throw new InvalidOperationException("Cannot create a pseudo-terminal.");

            m_port_name = Marshal.PtrToStringAnsi(ptsname(m_master));

            // The slave side stays open, so the master reads no end of file between the
            // library's opens; raw mode passes every byte through unchanged.
            m_slave = open(m_port_name, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(m_slave, termios);
            cfmakeraw(termios);
            tcsetattr(m_slave, 0, termios);

            new Thread(ReadRequests) { IsBackground = true }.Start();
            new Thread(ReportVoltages) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The path that the library opens as its serial port, such as /dev/pts/3.
        /// </summary>
        public string PortName
        {
            get { return m_port_name; }
        }

        public void Dispose()
        {
            m_disposed = true;
            // With the last slave closed, the master read fails and the reading thread closes it.
            close(m_slave);
        }

        /// <summary>
        /// Plays script lines: "break T", "data T XX", "wakeup T LENGTH", "overrun T", "trigger T"
        /// (T and LENGTH in microseconds, XX in hex), "print TEXT", "inputs XX" and
        /// "voltages VCC ADC3". LIN lines are sent only while monitoring is enabled.
        /// </summary>
        public void Play(params string[] lines)
        {
            foreach (string line in lines)
            {
                string[] words = line.Trim().Split(' ', 2);
                string[] args = words.Length > 1 ? words[1].Split(' ', StringSplitOptions.RemoveEmptyEntries) : new string[0];

                switch (words[0])
                {
                    case "break": SendLinEvent(Command.EVENT_LIN_BREAK, args, 0); break;
                    case "overrun": SendLinEvent(Command.EVENT_LIN_OVERRUN, args, 0); break;
                    case "trigger": SendLinEvent(Command.EVENT_LIN_BUFFERED_TRIGGER, args, 0); break;
                    case "data": SendLinEvent(Command.EVENT_LIN_DATA, args, 1); break;
                    case "wakeup": SendLinEvent(Command.EVENT_LIN_WAKEUP, args, 4); break;
                    case "print":
                        Send(Command.EVENT_DEBUG_PRINT, ErrorCode.OK, Encoding.ASCII.GetBytes(words[1]));
                        break;
                    case "inputs":
                        SetInputs(byte.Parse(args[0], NumberStyles.HexNumber));
                        break;
                    case "voltages":
                        lock (m_lock)
                        {
                            m_voltage_vcc = UInt16.Parse(args[0]);
                            m_voltage_adc3 = UInt16.Parse(args[1]);
                        }
                        break;
                    case "":
                    case "#":
                        break;
                    default:
                        throw new ArgumentException("Unknown script line: " + line);
                }
            }
        }

        void SendLinEvent(Command cmd, string[] args, int extra_length)
        {
            if (!m_lin_monitoring)
                return;

            byte[] data = new byte[8 + 4];
            BinaryPrimitives.WriteUInt64LittleEndian(data, UInt64.Parse(args[0]));
            if (cmd == Command.EVENT_LIN_DATA)
                data[6] = byte.Parse(args[1], NumberStyles.HexNumber);
            else if (cmd == Command.EVENT_LIN_WAKEUP)
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(6), UInt32.Parse(args[1]));

            Send(cmd, ErrorCode.OK, data.AsSpan(0, 6 + extra_length).ToArray());
        }

        void SetInputs(byte inputs)
        {
            bool report;
            lock (m_lock)
            {
                report = m_gpio_input_reporting && inputs != m_gpio_inputs;
                m_gpio_inputs = inputs;
                Monitor.PulseAll(m_lock);
            }

            if (report)
                Send(Command.EVENT_GPIO_INPUT_REPORT, ErrorCode.OK, new byte[] { inputs });
        }

        void ReportVoltages()
        {
            while (!m_disposed)
            {
                UInt16 period = m_voltages_period;
                Thread.Sleep(period == 0 ? 10 : period);

                byte[] data = new byte[4];
                lock (m_lock)
                {
                    if (m_voltages_period == 0)
                        continue;

                    BinaryPrimitives.WriteUInt16LittleEndian(data, m_voltage_vcc);
                    BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), m_voltage_adc3);
                }
                Send(Command.EVENT_EXTERNAL_VOLTAGES, ErrorCode.OK, data);
            }
        }

        /// <summary>
        /// A request is command, length low, length high and data.
        /// </summary>
        void ReadRequests()
        {
            byte[] buf = new byte[1024];
            List<byte> rx_buf = new List<byte>();

            while (true)
            {
                int rx_data = (int)read(m_master, buf, (IntPtr)buf.Length);
                if (rx_data <= 0)
                    break;

                for (int i = 0; i < rx_data; i++)
                    rx_buf.Add(buf[i]);

                while (rx_buf.Count >= 3 && rx_buf.Count >= 3 + (rx_buf[1] | (rx_buf[2] << 8)))
                {
                    byte[] data = rx_buf.GetRange(3, rx_buf[1] | (rx_buf[2] << 8)).ToArray();
                    Command cmd = (Command)rx_buf[0];
                    rx_buf.RemoveRange(0, 3 + data.Length);

                    Answer(cmd, data);
                }
            }

            close(m_master);
        }

        void Answer(Command cmd, byte[] data)
        {
            int length = 0;
            switch (cmd)
            {
                case Command.PING:
                    length = data.Length;
                    break;
                case Command.SET_BRABEVEX_SNR:
                    length = 4;
                    break;
                case Command.SET_DEVICE_NAME:
                    length = 17;
                    break;
                case Command.SET_EXTERNAL_VOLTAGES_REPORTING:
                case Command.PAUSE:
                case Command.SET_GPIO_DIRECTIONS:
                case Command.SET_GPIO_OUTPUTS:
                case Command.SET_LIN_BAUD_RATE:
                    length = 2;
                    break;
                case Command.SET_GPIO_INPUT_REPORTING:
                case Command.SET_LIN_MONITORING:
                    length = 1;
                    break;
                case Command.WAIT_GPIO_INPUTS:
                    length = 5;
                    break;
            }

            if (data.Length != length)
            {
                Send(cmd, ErrorCode.INVALID_LENGTH, new byte[0]);
                return;
            }

            byte[] reply = new byte[0];
            ErrorCode error = ErrorCode.OK;

            // The device takes no further command until the pause is over.
            if (cmd == Command.PAUSE)
                Thread.Sleep(BinaryPrimitives.ReadUInt16LittleEndian(data));

            lock (m_lock)
            {
                switch (cmd)
                {
                    case Command.GET_INFO:
                        reply = new byte[18];
                        Encoding.ASCII.GetBytes(BoardType).CopyTo(reply, 0);
                        reply[8] = (byte)FirmwareVersion.Major;
                        reply[9] = (byte)FirmwareVersion.Minor;
                        BinaryPrimitives.WriteUInt64LittleEndian(reply.AsSpan(10), SerialNumber);
                        break;
                    case Command.RESET:
                        m_voltages_period = 0;
                        m_gpio_input_reporting = false;
                        m_lin_monitoring = false;
                        break;
                    case Command.PAUSE:
                        break;
                    case Command.PING:
                        reply = data;
                        break;
                    case Command.GET_BRABEVEX_SNR:
                        reply = BitConverter.GetBytes(m_brabevex_snr);
                        break;
                    case Command.SET_BRABEVEX_SNR:
                        m_brabevex_snr = BinaryPrimitives.ReadUInt32LittleEndian(data);
                        break;
                    case Command.GET_DEVICE_NAME:
                        reply = m_device_name;
                        break;
                    case Command.SET_DEVICE_NAME:
                        m_device_name = data;
                        break;
                    case Command.GET_EXTERNAL_VOLTAGES_REPORTING:
                        reply = BitConverter.GetBytes(m_voltages_period);
                        break;
                    case Command.SET_EXTERNAL_VOLTAGES_REPORTING:
                        m_voltages_period = BinaryPrimitives.ReadUInt16LittleEndian(data);
                        break;
                    case Command.GET_GPIO_INFO:
                        reply = new byte[1 + ALLOWED_DIRECTIONS.Length];
                        reply[0] = (byte)ALLOWED_DIRECTIONS.Length;
                        ALLOWED_DIRECTIONS.CopyTo(reply, 1);
                        break;
                    case Command.GET_GPIO_DIRECTIONS:
                        reply = BitConverter.GetBytes(m_gpio_directions);
                        break;
                    case Command.SET_GPIO_DIRECTIONS:
                        m_gpio_directions = BinaryPrimitives.ReadUInt16LittleEndian(data);
                        break;
                    case Command.GET_GPIO_OUTPUTS:
                        reply = new byte[] { m_gpio_outputs };
                        break;
                    case Command.SET_GPIO_OUTPUTS:
                        // The first byte selects the pins to drive, the second holds their levels.
                        m_gpio_outputs = (byte)((m_gpio_outputs & ~data[0]) | (data[1] & data[0]));
                        break;
                    case Command.GET_GPIO_INPUTS:
                        reply = new byte[] { m_gpio_inputs };
                        break;
                    case Command.GET_GPIO_INPUT_REPORTING:
                        reply = new byte[] { (byte)(m_gpio_input_reporting ? 1 : 0) };
                        break;
                    case Command.SET_GPIO_INPUT_REPORTING:
                        m_gpio_input_reporting = data[0] == 1;
                        break;
                    case Command.WAIT_GPIO_INPUTS:
                        error = WaitInputs(data);
                        break;
                    case Command.GET_LIN_MONITORING:
                        reply = new byte[] { (byte)(m_lin_monitoring ? 1 : 0) };
                        break;
                    case Command.SET_LIN_MONITORING:
                        m_lin_monitoring = data[0] == 1;
                        break;
                    case Command.GET_LIN_BAUD_RATE:
                        reply = BitConverter.GetBytes(m_lin_baud_rate);
                        break;
                    case Command.SET_LIN_BAUD_RATE:
                        m_lin_baud_rate = BinaryPrimitives.ReadUInt16LittleEndian(data);
                        break;
                    default:
                        error = ErrorCode.UNKNOWN_CMD;
                        break;
                }
            }

            Send(cmd, error, reply);

            if (cmd == Command.SET_LIN_MONITORING && m_lin_monitoring)
                new Thread(() => Play(Script)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Waits, under m_lock, until the masked inputs match: all of them, or any one of them.
        /// A time of 0 waits for ever.
        /// </summary>
        ErrorCode WaitInputs(byte[] data)
        {
            UInt16 time = BinaryPrimitives.ReadUInt16LittleEndian(data);
            byte mask = data[2];
            DateTime end = DateTime.Now.AddMilliseconds(time);

            while (true)
            {
                byte matching = (byte)(~(m_gpio_inputs ^ data[3]) & mask);
                if (data[4] == 1 ? matching == mask : matching != 0)
                    return ErrorCode.OK;

                TimeSpan left = end - DateTime.Now;
                if (time != 0 && left <= TimeSpan.Zero)
                    return ErrorCode.TIMEOUT;

                Monitor.Wait(m_lock, time == 0 ? Timeout.InfiniteTimeSpan : left);
            }
        }

        /// <summary>
        /// A reply or event is command, error code, length low, length high and data.
        /// </summary>
        void Send(Command cmd, ErrorCode error, byte[] data)
        {
            byte[] tx_buf = new byte[4 + data.Length];
            tx_buf[0] = (byte)cmd;
            tx_buf[1] = (byte)error;
            BinaryPrimitives.WriteUInt16LittleEndian(tx_buf.AsSpan(2), (UInt16)data.Length);
            data.CopyTo(tx_buf, 4);

            lock (m_write_lock)
            {
                write(m_master, tx_buf, (IntPtr)tx_buf.Length);
            }
        }

        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int optional_actions, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
    }
}
