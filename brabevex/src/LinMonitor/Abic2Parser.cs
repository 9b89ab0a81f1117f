using System;
using System.Collections.Generic;
using System.Text;
using static brabevex.LinMonitor.LinMonitor;

namespace brabevex.LinMonitor
{
    public class Abic2Parser
    {
        /// <summary>
        /// ABIC2 command
        /// </summary>
        private enum Command : byte
        {
            // Class 1 - Write commands
            /// <summary>
            /// Write configuration
            /// </summary>
            WR_CFG      = 0xf0,
            /// <summary>
            /// Write signal configuration DCON0
            /// </summary>
            WR_SCFG_DCON0 = 0x20,
            /// <summary>
            /// Write signal configuration DCON1
            /// </summary>
            WR_SCFG_DCON1 = 0x61,
            /// <summary>
            /// Write signal configuration LINCFG
            /// </summary>
            WR_SCFG_LINCFG = 0xe2,
            /// <summary>
            /// Write signal configuration RCON0
            /// </summary>
            WR_SCFG_RCON0 = 0xa3,
            /// <summary>
            /// Write signal configuration RCON1
            /// </summary>
            WR_SCFG_RCON1 = 0x64,
            /// <summary>
            /// Write signal configuration PHMEAS
            /// </summary>
            WR_SCFG_PHMEAS = 0x25,
            /// <summary>
            /// Write signal configuration SMPLC
            /// </summary>
            WR_SCFG_SMPLC = 0xa6,
            /// <summary>
            /// Write signal configuration TXCON
            /// </summary>
            WR_SCFG_TXCON = 0xe7,
            /// <summary>
            /// Write signal configuration DRVCON
            /// </summary>
            WR_SCFG_DRVCON = 0xa8,
            /// <summary>
            /// Write signal configuration COMCON
            /// </summary>
            WR_SCFG_COMCON = 0xe9,
            /// <summary>
            /// Write signal configuration STATUS
            /// </summary>
            WR_SCFG_STATUS = 0x6a,
            /// <summary>
            /// Write signal configuration BCDAT
            /// </summary>
            WR_SCFG_BCDAT = 0x2b,
            /// <summary>
            /// Write signal configuration CHKSUM
            /// </summary>
            WR_SCFG_CHKSUM = 0xec,
            // Class 2 - Read commands
            /// <summary>
            /// Read configuration
            /// </summary>
            RD_CFG      = 0xb1,
            /// <summary>
            /// Read signal configuration DCON0
            /// </summary>
            RD_SCFG_DCON0 = 0x50,
            /// <summary>
            /// Read signal configuration DCON1
            /// </summary>
            RD_SCFG_DCON1 = 0x11,
            /// <summary>
            /// Read signal configuration LINCFG
            /// </summary>
            RD_SCFG_LINCFG = 0x92,
            /// <summary>
            /// Read signal configuration RCON0
            /// </summary>
            RD_SCFG_RCON0 = 0xd3,
            /// <summary>
            /// Read signal configuration RCON1
            /// </summary>
            RD_SCFG_RCON1 = 0x14,
            /// <summary>
            /// Read signal configuration PHMEAS
            /// </summary>
            RD_SCFG_PHMEAS = 0x55,
            /// <summary>
            /// Read signal configuration SMPLC
            /// </summary>
            RD_SCFG_SMPLC = 0xd6,
            /// <summary>
            /// Read signal configuration TXCON
            /// </summary>
            RD_SCFG_TXCON = 0x97,
            /// <summary>
            /// Read signal configuration DRVCON
            /// </summary>
            RD_SCFG_DRVCON = 0xd8,
            /// <summary>
            /// Read signal configuration COMCON
            /// </summary>
            RD_SCFG_COMCON = 0x99,
            /// <summary>
            /// Read signal configuration STATUS
            /// </summary>
            RD_SCFG_STATUS = 0x1a,
            /// <summary>
            /// Read signal configuration BCDAT
            /// </summary>
            RD_SCFG_BCDAT = 0x5b,
            /// <summary>
            /// Read signal configuration CHKSUM
            /// </summary>
            RD_SCFG_CHKSUM = 0x9c,
            // Class 3 - Data commands
            /// <summary>
            /// Write buffer
            /// </summary>
            WR_BUF      = 0xc1,
            /// <summary>
            /// Buffered write and read back buffer
            /// </summary>
            WR_RD_BUF   = 0x49,
            /// <summary>
            /// Write tag
            /// </summary>
            WR_TAG      = 0x03,
            /// <summary>
            /// Read tag
            /// </summary>
            RD_TAG      = 0xc4,
            /// <summary>
            /// Write and read back tag
            /// </summary>
            WR_RD_TAG   = 0x85,
        };

        /// <summary>
        /// synch byte of current frame
        /// </summary>
        private TraceData m_sync;
        /// <summary>
        /// PID of current frame
        /// </summary>
        private TraceData m_pid;
        /// <summary>
        /// DATA and CHECKSUM of current frame
        /// </summary>
        private List<TraceData> m_data;
        /// <summary>
        /// Running checksum of current frame
        /// </summary>
        private byte m_checksum;
        /// <summary>
        /// parsed data, used for screen or file output
        /// </summary>
        private List<String> m_parsed_data;

        /// <summary>
        /// parser ctor
        /// </summary>
        public Abic2Parser()
        {
            // m_sync and m_checksum start at their default values of null and 0.
            this.m_pid = null;
            this.m_data = new List<TraceData>();
            this.m_parsed_data = new List<String>();
        }

        /// <summary>
        /// Adds the specified byte to the checksum (8bit, with carry)
        /// </summary>
        /// <param name="data">byte, which should be added to the checksum</param>
        void AddToChecksum(byte data)
        {
            // Ones' complement style addition: a carry out of bit 7 is added back in. For 0xF0 +
            // 0x20 the byte result is 0x10, which is smaller than 0xF0, so a carry happened and
            // the sum becomes 0x11.
            byte sum = (byte)(this.m_checksum + data);
            if (sum < this.m_checksum)
            {
                this.m_checksum = (byte)(sum + 1);
            }
            else
            {
                this.m_checksum = sum;
            }
        }

        /// <summary>
        /// Compares the calculated checksum with a received one
        /// </summary>
        /// <param name="checksum_on_bus">received checksum</param>
        /// <returns>string, if checksum was correct, this is "OK", otherwise "ERR"</returns>
        String CompareChecksum(byte checksum_on_bus)
        {
            // The byte on the bus is the inverted running sum, so the stored sum is inverted
            // before comparing.
            byte calc_checksum = (byte)(~this.m_checksum);
            if (checksum_on_bus == calc_checksum)
            {
                return "(OK)";
            }
            else
            {
                return "(ERR)";
            }
        }

        /// <summary>
        /// Parses the received data of a CFG command
        /// </summary>
        private void ParseData_CFG()
        {
            if (this.m_data.Count < 3)
            {
                return;
            }
            // The high nibble is the start address and the low nibble the end address; for 0x52
            // this gives 5 - 2 + 1 = 4 data bytes. A start below the end, such as 0x25, gives a
            // negative length that is clamped to 0, so only the checksum follows.
            int startaddress = this.m_data[1].Data >> 4;
            int endaddress = this.m_data[1].Data & 0x0f;
            int length = startaddress - endaddress + 1;
            if (length < 0)
            {
                length = 0;
            }

            // Waits until command, address byte, the data bytes and the checksum have all arrived.
            if (this.m_data.Count < 2 + length + 1)
            {
                return;
            }

            // The sum covers the command byte, the address byte and the data bytes, but not the
            // checksum byte itself.
            for (int i = 0; i < 2 + length; ++i)
            {
                this.AddToChecksum(this.m_data[i].Data);
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} | {1} | {2} | ADDR={3:x}:{4:x} | DATA=",
                this.m_data[0].TimestampAsString, this.m_data[2 + length].TimestampAsString,
                ((Command)this.m_data[0].Data).ToString().PadRight(14),
                startaddress, endaddress);
            for (int i = 0; i < length; ++i)
            {
                sb.AppendFormat("{0:x2} ", this.m_data[2 + i].Data);
            }
            sb.AppendFormat("| CHKSUM={0:x2} {1}",
                this.m_data[2 + length].Data,
                CompareChecksum(this.m_data[2 + length].Data));
            this.m_parsed_data.Add(sb.ToString());

            // Removes the consumed command from the front, so the next command in the same frame
            // starts at index 0.
            for (int i = 0; i < 2 + length + 1; ++i)
            {
                this.m_data.RemoveAt(0);
            }
            // Clears the sum so the next command is checked on its own bytes only.
            this.m_checksum = 0;
        }

        /// <summary>
        /// Parses the received data of a SCFG command
        /// </summary>
        private void ParseData_SCFG()
        {
            // A signal configuration command is always three bytes: command, one data byte and the
            // checksum.
            if (this.m_data.Count < 3)
            {
                return;
            }
            // The sum covers only the command and its data byte.
            for (int i = 0; i < 2; ++i)
            {
                this.AddToChecksum(this.m_data[i].Data);
            }

            this.m_parsed_data.Add(String.Format("{0} | {1} | {2} | DATA={3:x2} | CHKSUM={4:x2} {5}",
                this.m_data[0].TimestampAsString, this.m_data[2].TimestampAsString,
                ((Command)this.m_data[0].Data).ToString().PadRight(14),
                this.m_data[1].Data,
                this.m_data[2].Data,
                CompareChecksum(this.m_data[2].Data)));

            for (int i = 0; i < 3; ++i)
            {
                this.m_data.RemoveAt(0);
            }
            this.m_checksum = 0;
        }

        /// <summary>
        /// Parses the received data of a WR_BUF command
        /// </summary>
        private void ParseData_WR_BUF()
        {
            if (this.m_data.Count < 3)
            {
                return;
            }
            // The byte holds the bit count minus one, and the data is that many bits rounded up to
            // whole bytes; 0x0B means 12 bits, which is 2 bytes.
            int bytecount = ((this.m_data[1].Data + 1) + 7) / 8;
            // Waits for command, count byte, the data bytes and the checksum.
            if (this.m_data.Count < 2 + bytecount + 1)
            {
                return;
            }

            for (int i = 0; i < 2 + bytecount; ++i)
            {
                this.AddToChecksum(this.m_data[i].Data);
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} | {1} | WR_BUF         | BITCOUNT={2} | DATA=",
                this.m_data[0].TimestampAsString, this.m_data[2 + bytecount].TimestampAsString,
                (this.m_data[1].Data + 1));
            for (int i = 0; i < bytecount; ++i)
            {
                sb.AppendFormat("{0:x2} ", this.m_data[2 + i].Data);
            }
            sb.AppendFormat("| CHKSUM={0:x2} {1}",
                this.m_data[2 + bytecount].Data,
                CompareChecksum(this.m_data[2 + bytecount].Data));
            this.m_parsed_data.Add(sb.ToString());

            for (int i = 0; i < 2 + bytecount + 1; ++i)
            {
                this.m_data.RemoveAt(0);
            }
            this.m_checksum = 0;
        }

        /// <summary>
        /// Parses the received data of a WR_RD_BUF command
        /// </summary>
        private void ParseData_WR_RD_BUF()
        {
            int buffertrigger_index = -1;
            // Six entries is the least that can hold command, count, one data byte, checksum, one
            // read-back byte and the trigger.
            if (this.m_data.Count < 6)
            {
                return;
            }
            int bytecount = ((this.m_data[1].Data + 1) + 7) / 8;
            // The search starts after the command, the count byte, the data, the checksum and one
            // more byte, so a trigger is only accepted after at least one read-back byte.
            for (int i = 2 + 1 + 1 + bytecount; i < this.m_data.Count; ++i)
            {
                if (this.m_data[i].Type == TraceDataType.BUFFERED_TRIGGER)
                {
                    buffertrigger_index = i;
                    break;
                }
            }
            if (buffertrigger_index == -1)
            {
                return;
            }

            // A status byte and a checksum must follow the trigger before the command can be
            // printed.
            if (this.m_data.Count <= buffertrigger_index + 2)
            {
                return;
            }

            for (int i = 0; i < 2 + bytecount; ++i)
            {
                this.AddToChecksum(this.m_data[i].Data);
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} | {1} | WR_RD_BUF      | BITCOUNT={2} | DATA=",
                this.m_data[0].TimestampAsString, this.m_data[buffertrigger_index+2].TimestampAsString,
                (this.m_data[1].Data + 1));
            for (int i = 0; i < bytecount; ++i)
            {
                sb.AppendFormat("{0:x2} ", this.m_data[2 + i].Data);
            }
            sb.AppendFormat("| CHKSUM={0:x2} {1} | DATA=",
                this.m_data[2 + bytecount].Data,
                CompareChecksum(this.m_data[2 + bytecount].Data));
            // The read-back part has its own checksum. The write-part sum is cleared so it does
            // not leak into it.
            this.m_checksum = 0;
            // The second checksum covers the read-back bytes and the status byte, and skips the
            // trigger marker between them.
            for (int i = 2 + 1 + bytecount; i < buffertrigger_index; ++i)
            {
                this.AddToChecksum(this.m_data[i].Data);
            }
            this.AddToChecksum(this.m_data[buffertrigger_index+1].Data);
            for (int i = 2 + 1 + bytecount; i < buffertrigger_index; ++i)
            {
                sb.AppendFormat("{0:x2} ", this.m_data[i].Data);
            }
            sb.AppendFormat("| STATUS={0:x2} | CHKSUM={1:x2} {2}",
                this.m_data[buffertrigger_index+1].Data,
                this.m_data[buffertrigger_index+2].Data,
                CompareChecksum(this.m_data[buffertrigger_index + 2].Data));
            this.m_parsed_data.Add(sb.ToString());

            // Consumes everything up to and including the read-back checksum, so the next command
            // starts at index 0.
            for (int i = 0; i < buffertrigger_index + 2 + 1; ++i)
            {
                this.m_data.RemoveAt(0);
            }
            this.m_checksum = 0;
        }

        /// <summary>
        /// Parses the received data of a TAG command
        /// </summary>
        private void ParseData_TAG()
        {
            // Tag commands are shown as a single byte. No payload or checksum is read for them.
            if (this.m_data.Count < 1)
            {
                return;
            }
            this.m_parsed_data.Add(String.Format("{0} |                 | {1} |",
                this.m_data[0].TimestampAsString,
                ((Command)this.m_data[0].Data).ToString().PadRight(14)));
            this.m_data.RemoveAt(0);
            this.m_checksum = 0;
        }

        /// <summary>
        /// Parses the received data of an unknown command
        /// </summary>
        private void ParseData_Unknown()
        {
            // Drops only the unrecognised byte, so decoding resynchronises on the byte after it.
            if (this.m_data.Count < 1)
            {
                return;
            }
            this.m_parsed_data.Add(String.Format("{0} |                 | UNKNOWN ({1:x2})   |",
                this.m_data[0].TimestampAsString,
                this.m_data[0].Data));
            this.m_data.RemoveAt(0);
            this.m_checksum = 0;
        }

        /// <summary>
        /// Parses the received data to the respective command
        /// </summary>
        private void ParseData()
        {
            if (this.m_data.Count == 0)
            {
                return;
            }
            // Any byte value not named in the enum falls through to the default branch.
            switch ((Command)this.m_data[0].Data)
            {
                // Class 1 - Write commands
                case Command.WR_CFG:
                    this.ParseData_CFG();
                    break;
                case Command.WR_SCFG_DCON0:
                case Command.WR_SCFG_DCON1:
                case Command.WR_SCFG_LINCFG:
                case Command.WR_SCFG_RCON0:
                case Command.WR_SCFG_RCON1:
                case Command.WR_SCFG_PHMEAS:
                case Command.WR_SCFG_SMPLC:
                case Command.WR_SCFG_TXCON:
                case Command.WR_SCFG_DRVCON:
                case Command.WR_SCFG_COMCON:
                case Command.WR_SCFG_STATUS:
                case Command.WR_SCFG_BCDAT:
                case Command.WR_SCFG_CHKSUM:
                    this.ParseData_SCFG();
                    break;
                // Class 2 - Read commands
                case Command.RD_CFG:
                    this.ParseData_CFG();
                    break;
                case Command.RD_SCFG_DCON0:
                case Command.RD_SCFG_DCON1:
                case Command.RD_SCFG_LINCFG:
                case Command.RD_SCFG_RCON0:
                case Command.RD_SCFG_RCON1:
                case Command.RD_SCFG_PHMEAS:
                case Command.RD_SCFG_SMPLC:
                case Command.RD_SCFG_TXCON:
                case Command.RD_SCFG_DRVCON:
                case Command.RD_SCFG_COMCON:
                case Command.RD_SCFG_STATUS:
                case Command.RD_SCFG_BCDAT:
                case Command.RD_SCFG_CHKSUM:
                    this.ParseData_SCFG();
                    break;
                // Class 3 - Data commands
                case Command.WR_BUF:
                    this.ParseData_WR_BUF();
                    break;
                case Command.WR_RD_BUF:
                    this.ParseData_WR_RD_BUF();
                    break;
                case Command.WR_TAG:
                case Command.RD_TAG:
                case Command.WR_RD_TAG:
                    this.ParseData_TAG();
                    break;
                default:
                    this.ParseData_Unknown();
                    break;
            }
        }

        /// <summary>
        /// Parses received data which refers to no ABIC2 command
        /// </summary>
        private void ParseDataOfOtherPid()
        {
            // Called at a break or overrun. With no PID seen, there is no frame to summarise.
            if (this.m_pid == null)
            {
                return;
            }
            // PID 0xcf frames are already decoded by ParseData, so printing them here would list
            // their bytes twice.
            if (this.m_pid.Data == 0xcf)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            String timestamp_end;
            // A frame with no bytes after the PID takes its end time from the PID itself.
            if (this.m_data.Count == 0)
            {
                timestamp_end = this.m_pid.TimestampAsString;
            }
            else
            {
                timestamp_end = this.m_data[this.m_data.Count - 1].TimestampAsString;
            }
            sb.AppendFormat("{0} | {1} | OTHER_PID      | PID={2:x2} | DATA=",
                this.m_pid.TimestampAsString, timestamp_end,
                this.m_pid.Data);
            foreach (TraceData d in this.m_data)
            {
                sb.AppendFormat("{0:x2} ", d.Data);
            }
            this.m_parsed_data.Add(sb.ToString());
        }

        /// <summary>
        /// resets the inner state of the parser
        /// </summary>
        public void Reset()
        {
            // The current frame and all output collected so far are discarded.
            this.m_sync = null;
            this.m_pid = null;
            this.m_data.Clear();
            this.m_checksum = 0;
            this.m_parsed_data.Clear();
        }
        /// <summary>
        /// adds a new data byte to the parser
        /// </summary>
        /// <param name="data">data byte to be parsed by the parser</param>
        public void AddTraceData(TraceData data)
        {
            // Frame layout after a break: the first data byte is taken as the sync byte, the
            // second as the PID, and the rest are collected in m_data.
            switch (data.Type)
            {
                case TraceDataType.DATA:
                    if (this.m_sync == null)
                    {
                        this.m_sync = data;
                        return;
                    }
                    if (this.m_pid == null)
                    {
                        this.m_pid = data;
                        // The PID starts the running checksum, so the first command of a frame is
                        // checked over PID, command and payload. Each command parser resets the
                        // sum to 0, so later commands in the same frame are summed without the
                        // PID.
                        this.AddToChecksum(this.m_pid.Data);
                        this.m_parsed_data.Add(String.Format("{0} |                 | PID            | PID={1:x2}",
                            data.TimestampAsString, data.Data));
                        return;
                    }
                    this.m_data.Add(data);
                    break;
                case TraceDataType.BUFFERED_TRIGGER:
                    // A trigger marker is only meaningful inside a frame, so one that arrives
                    // before the PID is dropped.
                    if (this.m_pid == null)
                    {
                        return;
                    }
                    this.m_data.Add(data);
                    break;
                case TraceDataType.BREAK:
                    // The finished frame of another PID is summarised before the state is cleared.
                    // Bytes left unparsed from a 0xcf frame are discarded here.
                    this.ParseDataOfOtherPid();
                    this.m_sync = null;
                    this.m_pid = null;
                    this.m_data.Clear();
                    this.m_checksum = 0;
                    this.m_parsed_data.Add(String.Format("{0} |                 | BREAK          |",
                        data.TimestampAsString));
                    break;
                case TraceDataType.OVERRUN:
                    // An overrun ends the frame the same way as a break.
                    this.ParseDataOfOtherPid();
                    this.m_sync = null;
                    this.m_pid = null;
                    this.m_data.Clear();
                    this.m_checksum = 0;
                    this.m_parsed_data.Add(String.Format("{0} |                 | OVERRUN        |",
                        data.TimestampAsString));
                    break;
                case TraceDataType.WAKEUP:
                    // A wakeup is only logged and does not end the current frame.
                    this.m_parsed_data.Add(String.Format("{0} |                 | WAKEUP         | LEN={1}",
                        data.TimestampAsString, data.LengthAsString));
                    break;
            }
            // Only frames with PID 0xcf are decoded command by command. The parser is called after
            // every event, and each call handles at most one command. An incomplete command
            // returns without consuming anything and is retried when the next byte arrives.
            if (this.m_pid != null && this.m_pid.Data == 0xcf)
            {
                this.ParseData();
            }
        }

        /// <summary>
        /// Getter of already parsed data
        /// </summary>
        public List<String> ParsedData
        {
            get
            {
                return this.m_parsed_data;
            }
        }
    }
}
