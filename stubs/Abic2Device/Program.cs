// Starts the stand-in ABIC 2 Analyser and prints the path of its port as its first line.
// Usage: Abic2Device [--firmware MAJOR.MINOR] [--board TYPE] [SCRIPT]
using System;
using System.IO;
using System.Threading;

namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            var device = new Abic2Device();

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--firmware")
                    device.FirmwareVersion = Version.Parse(args[++i]);
                else if (args[i] == "--board")
                    device.BoardType = args[++i];
                else
                    device.Script = File.ReadAllLines(args[i]);
            }

            Console.WriteLine(device.PortName);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
