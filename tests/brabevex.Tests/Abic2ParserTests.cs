/*
 * Checks how Abic2Parser turns a stream of LIN trace events into text lines, using hand-built
 * TraceData. Timestamps are given in microseconds, and every frame is started with a break, the
 * 0x55 sync byte and a PID. Each expected line shows start time, end time (blank for single
 * events), a name padded to 15 characters, then the fields. For PID 0xcf the frame is split into
 * commands, each with a checked checksum, while another PID is summarised as a whole once the
 * frame ends. The last test covers TraceData's own time formatting.
 */
using System;
using System.Collections.Generic;
using brabevex.LinMonitor;
using Xunit;

namespace brabevex.Tests
{
    public class Abic2ParserTests
    {
        /// <summary>
        /// TimeSpan ticks are 100 ns, so a time in microseconds is multiplied by 10; 250 us becomes
        /// 2500 ticks.
        /// </summary>
        static LinMonitor.LinMonitor.TraceData Trace(LinMonitor.LinMonitor.TraceDataType type, long us, byte data = 0)
        {
            var trace_data = new LinMonitor.LinMonitor.TraceData();
            trace_data.Type = type;
            trace_data.Timestamp = new TimeSpan(us * 10);
            trace_data.Data = data;
            return trace_data;
        }

        // Feeds data bytes 100 us apart, starting at the given time.
        static void AddBytes(Abic2Parser parser, long us, params byte[] bytes)
        {
            foreach (byte b in bytes)
            {
                parser.AddTraceData(Trace(LinMonitor.LinMonitor.TraceDataType.DATA, us, b));
                us += 100;
            }
        }

        /// <summary>
        /// Break at 100 us, sync at 200 us, PID at 300 us. The expected lists show that the sync
        /// byte gives no line of its own, while the PID gets a PID line stamped 300.
        /// </summary>
        static Abic2Parser StartFrame(byte pid)
        {
            var parser = new Abic2Parser();
            parser.AddTraceData(Trace(LinMonitor.LinMonitor.TraceDataType.BREAK, 100));
            AddBytes(parser, 200, 0x55, pid);
            return parser;
        }

        [Fact]
        public void FrameOfPidCfIsDecodedCommandByCommand()
        {
            var parser = StartFrame(0xcf);
            // The first command's sum starts with the PID: 0xcf + 0xf0 carries.
            AddBytes(parser, 400, 0xf0, 0x10, 0x01, 0x02, 0x2c);
            // Later commands start their sum without the PID. 0xb1 + 0x01 = 0xb2, which inverted
            // gives 0x4d, so the check passes; RD_CFG writes no data, hence the empty "DATA=".
            AddBytes(parser, 900, 0xb1, 0x01, 0x4d);
            // 0x20 + 0x05 = 0x25 would need checksum 0xda, so the 0x00 sent here is shown as ERR.
            AddBytes(parser, 1200, 0x20, 0x05, 0x00);
            AddBytes(parser, 1500, 0xc1, 0x0b, 0xaa, 0xbb, 0xcc);
            AddBytes(parser, 2000, 0x49, 0x07, 0x11, 0x9e, 0x22);
            // The trigger at 2500 falls between the written and the read part of WR_RD_BUF and
            // makes no line itself. 0x00 at 2600 and 0xdd at 2700 are the read part's status and
            // checksum (0x22 + 0x00 inverted is 0xdd). 0x03 at 2800 then gives WR_TAG and 0x77 at
            // 2900 gives UNKNOWN.
            parser.AddTraceData(Trace(LinMonitor.LinMonitor.TraceDataType.BUFFERED_TRIGGER, 2500));
            AddBytes(parser, 2600, 0x00, 0xdd, 0x03, 0x77);

            Assert.Equal(new List<string>
            {
                "00:00:00:000100 |                 | BREAK          |",
                "00:00:00:000300 |                 | PID            | PID=cf",
                "00:00:00:000400 | 00:00:00:000800 | WR_CFG         | ADDR=1:0 | DATA=01 02 | CHKSUM=2c (OK)",
                "00:00:00:000900 | 00:00:00:001100 | RD_CFG         | ADDR=0:1 | DATA=| CHKSUM=4d (OK)",
                "00:00:00:001200 | 00:00:00:001400 | WR_SCFG_DCON0  | DATA=05 | CHKSUM=00 (ERR)",
                "00:00:00:001500 | 00:00:00:001900 | WR_BUF         | BITCOUNT=12 | DATA=aa bb | CHKSUM=cc (OK)",
                "00:00:00:002000 | 00:00:00:002700 | WR_RD_BUF      | BITCOUNT=8 | DATA=11 | CHKSUM=9e (OK) | DATA=22 | STATUS=00 | CHKSUM=dd (OK)",
                "00:00:00:002800 |                 | WR_TAG         |",
                "00:00:00:002900 |                 | UNKNOWN (77)   |",
            }, parser.ParsedData);
        }

        [Fact]
        public void IncompleteCommandWaitsForItsNextByte()
        {
            var parser = StartFrame(0xcf);
            // 0xcf + 0x20 + 0x05 = 0xf4, sent inverted.
            AddBytes(parser, 400, 0x20, 0x05);
            // Only the BREAK and PID lines exist so far, because the command gets no line until
            // its checksum byte arrives.
            Assert.Equal(2, parser.ParsedData.Count);

            AddBytes(parser, 600, 0x0b);
            Assert.Equal("00:00:00:000400 | 00:00:00:000600 | WR_SCFG_DCON0  | DATA=05 | CHKSUM=0b (OK)", parser.ParsedData[2]);
        }

        [Fact]
        public void OtherPidIsSummarisedWhenTheFrameEnds()
        {
            // A PID other than 0xcf is not decoded. Its data bytes are gathered, and the expected
            // order shows that the wakeup is printed at once without closing the frame. The
            // overrun closes it, so the OTHER_PID summary (PID at 300 to last byte at 500, with a
            // trailing space after the data) comes just before the overrun's own line.
            var parser = StartFrame(0x3c);
            AddBytes(parser, 400, 0x01, 0x02);
            var wakeup = Trace(LinMonitor.LinMonitor.TraceDataType.WAKEUP, 600);
            wakeup.Length = new TimeSpan(1500 * 10);
            parser.AddTraceData(wakeup);
            parser.AddTraceData(Trace(LinMonitor.LinMonitor.TraceDataType.OVERRUN, 700));

            Assert.Equal(new List<string>
            {
                "00:00:00:000100 |                 | BREAK          |",
                "00:00:00:000300 |                 | PID            | PID=3c",
                "00:00:00:000600 |                 | WAKEUP         | LEN=1.500 ms",
                "00:00:00:000300 | 00:00:00:000500 | OTHER_PID      | PID=3c | DATA=01 02 ",
                "00:00:00:000700 |                 | OVERRUN        |",
            }, parser.ParsedData);
        }

        [Fact]
        public void TraceDataFormatsTimestampAndLength()
        {
            // One hour, two minutes, three seconds and 456789 us in microseconds. LengthAsString
            // is null while Length is unset.
            var trace_data = Trace(LinMonitor.LinMonitor.TraceDataType.WAKEUP, ((1 * 60 + 2) * 60 + 3) * 1000000L + 456789);
            Assert.Equal("01:02:03:456789", trace_data.TimestampAsString);
            Assert.Null(trace_data.LengthAsString);

            // Below one millisecond the length is printed in whole microseconds. 2000000 us gives
            // "2.000 s", and in the other tests 1500 us gives "1.500 ms".
            trace_data.Length = new TimeSpan(999 * 10);
            Assert.Equal("999 µs", trace_data.LengthAsString);
            trace_data.Length = new TimeSpan(2000000 * 10);
            Assert.Equal("2.000 s", trace_data.LengthAsString);
        }
    }
}
