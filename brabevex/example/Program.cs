// Opens a board, prints what it tells of itself and the LIN traffic of a few seconds.
// Usage: example PORT [BAUD_RATE] [--raw]
using System;
using System.Linq;
using System.Threading;
using brabevex.LinMonitor;

namespace Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            // The "--raw" flag is taken out before the positional arguments are read, so it may
            // stand anywhere. Without it, "COM3 10400" gives port COM3 and 10400 baud.
            bool raw_mode = args.Contains("--raw");
            string[] values = args.Where(a => a != "--raw").ToArray();
            UInt16 baud_rate = values.Length > 1 ? UInt16.Parse(values[1]) : (UInt16)19200;

            using (var board = new Board(values[0]))
            {
                board.DebugPrint += (sender, e) => Console.WriteLine("[DEBUG] {0}", e.Data);

                Console.WriteLine("Port:           {0}", board.Port);
                Console.WriteLine("Firmware:       {0}", board.FirmwareVersion);
                Console.WriteLine("Serial number:  {0:X12} [{1:X4}]", board.SerialNumber, board.UserFriendlySerialNumber);
                Console.WriteLine("Device name:    \"{0}\"", board.DeviceName);
                // The voltages reach the board object as reports sent by the device, not as
                // answers to a request. The short wait gives a first report time to arrive before
                // the values are printed.
                Thread.Sleep(200);
                Console.WriteLine("Voltages:       Vcc {0}, ADC3 {1}", board.VoltageVcc, board.VoltageAdc3);

                try
                {
                    board.LinMonitor.BaudRate = baud_rate;
                }
                catch (ArgumentException ex)
                {
                    Console.WriteLine(ex.Message);
                    return 1;
                }

                var parser = new Abic2Parser();
                board.LinMonitor.Enabled = true;

                DateTime end = DateTime.Now.AddSeconds(3);
                while (DateTime.Now < end)
                {
                    LinMonitor.TraceData trace_data = board.LinMonitor.GetTraceData();
                    if (trace_data == null)
                    {
                        Thread.Sleep(10);
                        continue;
                    }

                    if (raw_mode)
                    {
                        // The type name is padded to 16 characters so that the columns line up.
                        // Only DATA lines add the byte, and only WAKEUP lines add the length.
                        string line = string.Format("{0} | {1} |", trace_data.TimestampAsString, trace_data.Type.ToString().PadRight(16));
                        if (trace_data.Type == LinMonitor.TraceDataType.DATA)
                            line += string.Format(" {0:x2}", trace_data.Data);
                        else if (trace_data.Type == LinMonitor.TraceDataType.WAKEUP)
                            line += " LEN=" + trace_data.LengthAsString;
                        Console.WriteLine(line);
                    }
                    else
                    {
                        // The parser may hold a command back until its last byte arrives, so one
                        // trace can produce no line or several lines.
                        parser.AddTraceData(trace_data);
                        parser.ParsedData.ForEach(Console.WriteLine);
                        // Clearing after printing means each parsed line is printed once.
                        parser.ParsedData.Clear();
                    }
                }

                // Monitoring is switched off before the last voltage reading, so no further LIN
                // events are queued.
                board.LinMonitor.Enabled = false;
                Console.WriteLine("Voltages:       Vcc {0}, ADC3 {1}", board.VoltageVcc, board.VoltageAdc3);
            }

            return 0;
        }
    }
}
