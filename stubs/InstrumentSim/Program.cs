// Starts the instrument stand-in of Simulator.cs on 127.0.0.1 and keeps it running until the
// process is ended.
using System;
using System.Globalization;
using System.Threading;

namespace InstrumentSim
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            double offset = 10;
            double limit = 20;
            int analyserPort = 56002;
            int attenuatorPort = 56003;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--offset":
                        offset = double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "--limit":
                        limit = double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "--analyser-port":
                        analyserPort = int.Parse(value);
                        break;
                    case "--attenuator-port":
                        attenuatorPort = int.Parse(value);
                        break;
                    default:
                        Console.Error.WriteLine("Options: --offset dB --limit dB --analyser-port n --attenuator-port n");
                        return;
                }
            }
            new Simulator(offset, limit).Start(analyserPort, attenuatorPort);
            Console.WriteLine("OSNR = " + offset + " dB + attenuation; FEC limit " + limit + " dB");
            Console.WriteLine("MS9740B: TCPIP0::127.0.0.1::" + analyserPort + "::SOCKET");
            Console.WriteLine("VOA:     TCPIP0::127.0.0.1::" + attenuatorPort + "::SOCKET");
            Console.WriteLine("MT1040:  127.0.0.1 (port " + Simulator.TesterPort + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
