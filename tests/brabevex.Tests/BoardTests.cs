using System;
using System.Diagnostics;
using System.Threading;
using brabevex.LinMonitor;
using Stubs;
using Xunit;
using Level = brabevex.LinMonitor.Gpio.Level;
using Direction = brabevex.LinMonitor.Gpio.Direction;

namespace brabevex.Tests
{
    // Each test opens a Board on its own stand-in device.
    public class BoardTests
    {
        /// <summary>
        /// Polls every 10 ms and fails the test once 5 s have passed without the condition becoming
        /// true.
        /// </summary>
        static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "Timed out.");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void OpenGivesIdentityAndKeepsNameAndSerialNumber()
        {
            using var device = new Abic2Device();
            using var board = new Board(device.PortName);

            Assert.Equal(new Version(1, 2), board.FirmwareVersion);
            Assert.Equal(0x0000123456789ABCUL, board.SerialNumber);
            Assert.Equal(device.PortName, board.Port);

            board.DeviceName = "Bench 4";
            board.UserFriendlySerialNumber = 0x1234;
            Assert.Equal("Bench 4", board.DeviceName);
            Assert.Equal(0x1234u, board.UserFriendlySerialNumber);

            // Board refuses both values with ArgumentException, whether in its own checks or from
            // the device's answer.
            Assert.Throws<ArgumentException>(() => board.DeviceName = new string('x', 17));
            Assert.Throws<ArgumentException>(() => board.UserFriendlySerialNumber = 0);
        }

        [Fact]
        public void OpenIsRefusedForOldFirmwareBootloaderAndOtherBoards()
        {
            using var device = new Abic2Device();

            device.FirmwareVersion = new Version(1, 0);
            Assert.Throws<FirmwareVersionException>(() => new Board(device.PortName));
            device.FirmwareVersion = new Version(1, 1);
            device.BoardType = "BOOTLIN";
            Assert.Throws<FirmwareVersionException>(() => new Board(device.PortName));
            device.BoardType = "CAN";
            Assert.Equal("Device is not a ABIC 2 Analyser.", Assert.Throws<Exception>(() => new Board(device.PortName)).Message);

            device.BoardType = "LIN";
            using var board = new Board(device.PortName);
            Assert.Equal(new Version(1, 1), board.FirmwareVersion);
        }

        [Fact]
        public void PingIsEchoed()
        {
            using var device = new Abic2Device();
            using var board = new Board(device.PortName);

            // The device echoes the ping data. The test passes as long as neither call throws,
            // with bytes or with none.
            board.Ping(new byte[] { 1, 2, 3 });
            board.Ping();
        }

        [Fact]
        public void LinMonitorPassesTheTrafficOnlyWhileEnabled()
        {
            using var device = new Abic2Device();
            using var board = new Board(device.PortName);

            // 10400 is accepted and read back, while 21001 is refused.
            board.LinMonitor.BaudRate = 10400;
            Assert.Equal(10400, board.LinMonitor.BaudRate);
            Assert.Throws<ArgumentException>(() => board.LinMonitor.BaudRate = 21001);

            board.LinMonitor.Enabled = true;
            Assert.True(board.LinMonitor.Enabled);
            device.Play("break 1000", "data 1100 55", "data 1200 3c", "wakeup 4294967296 1500", "overrun 3000", "trigger 4000");

            var trace = new LinMonitor.LinMonitor.TraceData[6];
            var parser = new Abic2Parser();
            for (int i = 0; i < trace.Length; i++)
            {
                // WaitUntil runs the lambda at once, inside this pass of the loop, so using i in
                // it picks the right slot.
                WaitUntil(() => (trace[i] = board.LinMonitor.GetTraceData()) != null);
                parser.AddTraceData(trace[i]);
            }

            Assert.Equal(new[] { LinMonitor.LinMonitor.TraceDataType.BREAK, LinMonitor.LinMonitor.TraceDataType.DATA, LinMonitor.LinMonitor.TraceDataType.DATA,
                                 LinMonitor.LinMonitor.TraceDataType.WAKEUP, LinMonitor.LinMonitor.TraceDataType.OVERRUN, LinMonitor.LinMonitor.TraceDataType.BUFFERED_TRIGGER },
                         Array.ConvertAll(trace, t => t.Type));
            Assert.Equal(new TimeSpan(1200 * 10), trace[2].Timestamp);
            Assert.Equal(0x3c, trace[2].Data);
            Assert.Equal("01:11:34:967296", trace[3].TimestampAsString);
            Assert.Equal("1.500 ms", trace[3].LengthAsString);
            // Index 3 is the summary of the frame with PID 0x3c. It follows the BREAK, PID and
            // WAKEUP lines, and with no data bytes its start and end are both 1200.
            Assert.Equal("00:00:00:001200 | 00:00:00:001200 | OTHER_PID      | PID=3c | DATA=", parser.ParsedData[3]);

            board.LinMonitor.Enabled = false;
            Assert.False(board.LinMonitor.Enabled);
            // With monitoring off, the device drops LIN events, so after 200 ms nothing has
            // reached the queue.
            device.Play("break 5000");
            Thread.Sleep(200);
            Assert.Null(board.LinMonitor.GetTraceData());
        }

        [Fact]
        public void GpioDirectionsOutputsAndInputs()
        {
            using var device = new Abic2Device();
            using var board = new Board(device.PortName);
            var gpio = board.Gpio;

            Assert.Equal(new[] { Gpio.AllowedDirection.INPUT, Gpio.AllowedDirection.OUTPUT, Gpio.AllowedDirection.INPUT_OUTPUT, Gpio.AllowedDirection.INPUT_OUTPUT }, gpio.AllowedDirections);
            Assert.Throws<ArgumentException>(() => gpio.SetDirection(0, Direction.OUTPUT_PUSH_PULL));
            Assert.Throws<ArgumentException>(() => gpio.SetDirection(1, Direction.INPUT));

            gpio.SetDirection(2, Direction.OUTPUT_OPEN_DRAIN);
            Assert.Equal(new[] { Direction.INPUT, Direction.OUTPUT_PUSH_PULL, Direction.OUTPUT_OPEN_DRAIN, Direction.INPUT }, gpio.Directions);

            gpio.SetOutput(2, Level.HIGH);
            Assert.Equal(new[] { Level.DONT_CARE, Level.LOW, Level.HIGH, Level.DONT_CARE }, gpio.Outputs);
            Assert.Throws<ArgumentException>(() => gpio.SetOutput(0, Level.HIGH));

            device.Play("inputs 09");
            // 0x09 sets bits 0 and 3, so pins 0 and 3 read HIGH. Pins 1 and 2 are outputs at this
            // point and read DONT_CARE.
            Assert.Equal(new[] { Level.HIGH, Level.DONT_CARE, Level.DONT_CARE, Level.HIGH }, gpio.Inputs);
        }

        [Fact]
        public void GpioReportsChangesAndWaitsForInputs()
        {
            using var device = new Abic2Device();
            using var board = new Board(device.PortName);
            var gpio = board.Gpio;
            Level[] changed = null;
            ErrorCode? output_completed = null;
            ErrorCode? wait_completed = null;
            // The handlers run on another thread, so they only store what they receive, and the
            // test polls those locals with WaitUntil.
            gpio.InputChanged += (sender, e) => changed = (Level[])e.Data;
            gpio.OutputCompleted += (sender, e) => output_completed = e.Error;
            gpio.InputWaitCompleted += (sender, e) => wait_completed = e.Error;

            Assert.False(gpio.InputReporting);
            gpio.InputReporting = true;
            Assert.True(gpio.InputReporting);
            device.Play("inputs 01");
            WaitUntil(() => changed != null);
            // 0x01 makes pin 0 HIGH. Pins 2 and 3 are inputs here and read LOW, and pin 1 is
            // output-only. The change from 0 is reported because reporting was switched on first.
            Assert.Equal(new[] { Level.HIGH, Level.DONT_CARE, Level.LOW, Level.LOW }, changed);

            // Pin 0 is already HIGH, so this wait returns at once. The next wait needs pins 0 and
            // 2 both HIGH, but pin 2 stays LOW, so after 50 ms the device answers TIMEOUT and the
            // call throws DeviceException. Pin 1 is output-only, so waiting on it is refused.
            gpio.InputWait(1000, 0, Level.HIGH);
            var ex = Assert.Throws<DeviceException>(() => gpio.InputWait(50, new[] { Level.HIGH, Level.DONT_CARE, Level.HIGH, Level.DONT_CARE }, true));
            Assert.Equal(ErrorCode.TIMEOUT, ex.ErrorCode);
            Assert.Equal(Board.ErrorToMessage(ErrorCode.TIMEOUT), ex.Message);
            Assert.Throws<ArgumentException>(() => gpio.InputWait(50, 1, Level.HIGH));

            gpio.SetOutputAsync(1, Level.HIGH);
            WaitUntil(() => output_completed == ErrorCode.OK);
            Assert.Equal(Level.HIGH, gpio.Outputs[1]);

            // A time of 0 makes the device wait with no limit. "inputs 08" then raises pin 3 and
            // completes the wait.
            gpio.InputWaitAsync(0, 3, Level.HIGH);
            device.Play("inputs 08");
            WaitUntil(() => wait_completed == ErrorCode.OK);
        }

        [Fact]
        public void PauseBlocksAndPauseAsyncCompletes()
        {
            using var device = new Abic2Device();
            using var board = new Board(device.PortName);
            bool completed = false;
            board.PauseCompleted += (sender, e) => completed = true;

            var watch = Stopwatch.StartNew();
            // The device sleeps for the pause before it answers, so the blocking call takes at
            // least 200 ms.
            board.Pause(200);
            Assert.True(watch.ElapsedMilliseconds >= 200);

            board.PauseAsync(50);
            WaitUntil(() => completed);
        }

        [Fact]
        public void VoltagesAndDebugPrintComeFromTheDevice()
        {
            using var device = new Abic2Device();
            using var board = new Board(device.PortName);
            object printed = null;
            board.DebugPrint += (sender, e) => printed = e.Data;

            // The new voltages reach the board only through the device's periodic voltage events,
            // and the debug text comes as an event too, hence the two waits.
            device.Play("voltages 4800 11000", "print self test passed");
            WaitUntil(() => board.VoltageVcc == 4800);
            Assert.Equal(11000, board.VoltageAdc3);
            WaitUntil(() => printed != null);
            Assert.Equal("self test passed", printed);
        }
    }
}
