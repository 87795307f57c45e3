// Stand-in for the three instruments that ZR/ZR+ Test drives, which are devices not here: the
// optical spectrum analyser (MS9740B), the variable optical attenuator (the commands of its NM9610B,
// VOA1002 and YourVOA models) and the two-module transport tester (MT1040). It is no model of those
// devices: it listens on loopback TCP ports, one line a command, and computes every reply from the
// commands it was sent and one simulated link, in which the attenuator attenuates the noise loaded
// onto the signal. Commands without "?" get no reply; neither does a query it cannot answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InstrumentSim
{
    /// <summary>
    /// The three instruments behind one link. The OSNR is offset + attenuation; under the FEC limit
    /// uncorrected frames count up while a measurement runs, and LinkMargin dB under it the link is
    /// down.
    /// </summary>
    public class Simulator
    {
        public const int TesterPort = 56001;
        private const double LinkMargin = 3.0;
        private const double PathLoss = 5.0;

        private readonly double offset;
        private readonly double limit;
        private readonly object sync = new object();
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly Dictionary<string, string> analyserSettings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> attenuatorSettings = new Dictionary<string, string>();
        private readonly TesterModule[] modules = { new TesterModule(), new TesterModule() };
        private readonly Queue<string> testerErrors = new Queue<string>();
        private double attenuation;
        private double attenuatorWavelength = 1550;
        private int sweeps;
        private int nextApplicationId = 1;

        public Simulator(double offset, double limit)
        {
            this.offset = offset;
            this.limit = limit;
        }

        public void Start(int analyserPort, int attenuatorPort)
        {
            Listen(analyserPort, () => Analyser);
            Listen(attenuatorPort, () => Attenuator);
            Listen(TesterPort, () =>
            {
                TesterModule attached = null;
                return line => Tester(line, ref attached);
            });
        }

        public void Stop()
        {
            lock (sync)
            {
                listeners.ForEach(listener => listener.Stop());
                clients.ForEach(client => client.Close());
            }
        }

        /// <summary>
        /// Accepts connections on a loopback port; each gets its own handler from newConnection.
        /// </summary>
        private void Listen(int port, Func<Func<string, string>> newConnection)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            listeners.Add(listener);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        lock (sync)
                        {
                            clients.Add(client);
                        }
                        Func<string, string> handle = newConnection();
                        new Thread(() => Serve(client, handle)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // Stop ends the listener.
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client, Func<string, string> handle)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string command = line.Trim();
                    string reply = null;
                    lock (sync)
                    {
                        try
                        {
                            reply = command == "" ? null : handle(command);
                        }
                        catch (Exception)
                        {
                            // A command whose argument cannot be read is not answered.
                        }
                    }
                    if (reply != null)
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(reply + "\n");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed.
            }
            client.Close();
        }

        private double Osnr()
        {
            return offset + attenuation;
        }

        private bool LinkUp()
        {
            return Osnr() >= limit - LinkMargin;
        }

        /// <summary>
        /// Uncorrected frames a second: none at or over the FEC limit, more the further under it.
        /// </summary>
        private double FrameErrorRate()
        {
            return LinkUp() && Osnr() < limit ? 1000 * (limit - Osnr()) : 0;
        }

        /// <summary>
        /// The ratio of bits the FEC corrects: 1E-2 at the limit, ten times less for each 5 dB over.
        /// </summary>
        private double CorrectedBitRatio()
        {
            return Math.Pow(10, -2 - (Osnr() - limit) / 5);
        }

        /// <summary>
        /// A module's launch power in dBm, by the module type written to it.
        /// </summary>
        private static double LaunchPower(TesterModule module)
        {
            string type;
            return module.Settings.TryGetValue("ETH:PORT1:QSFPDD", out type) && type == "ZRP" ? 1.0 : -9.0;
        }

        /// <summary>
        /// The signal level at the receiver and the analyser: the front module's launch power less
        /// the path loss.
        /// </summary>
        private double SignalLevel()
        {
            return LaunchPower(modules[0]) - PathLoss;
        }

        private string Analyser(string line)
        {
            string argument;
            string header = Header(line, out argument);
            switch (header)
            {
                case "*IDN?":
                    return "InstrumentSim,MS9740B stand-in,0,1.0";
                case "*OPC?":
                    return "1";
                case "SSI":
                case "SRT":
                    sweeps++;
                    return null;
                case "APR?":
                    return argument.ToUpperInvariant() == "LDSNR" ? SignalToNoise() : null;
            }
            return Setting(analyserSettings, header, argument);
        }

        /// <summary>
        /// The APR? LDSNR reply: peak wavelength and level, the noise either side 0.4 nm off the
        /// peak, the noise level, resolution, sweeps taken, then the OSNR, peak level and peak
        /// wavelength at fields 9, 10 and 11. The peak is at the wavelength of the last CNT.
        /// </summary>
        private string SignalToNoise()
        {
            string centre;
            double wavelength = analyserSettings.TryGetValue("CNT", out centre) ? Number(centre) : 1550;
            string resolution;
            analyserSettings.TryGetValue("RES", out resolution);
            double peak = SignalLevel();
            double noise = peak - Osnr();
            return string.Join(",", Text(wavelength, "F3"), Text(peak), Text(wavelength - 0.4, "F3"), Text(noise),
                Text(wavelength + 0.4, "F3"), Text(noise), Text(noise), resolution ?? "0.1", sweeps,
                Text(Osnr()), Text(peak), Text(wavelength, "F3"));
        }

        private string Attenuator(string line)
        {
            string argument;
            string header = Header(line, out argument).TrimStart(':');
            switch (header)
            {
                case "*IDN?":
                    return "InstrumentSim,VOA stand-in,0,1.0";
                case "ATT":
                case "INP:ATT":
                case "SOUR:ATT":
                    double value = Number(argument);
                    foreach (TesterModule module in modules)
                    {
                        module.Count(FrameErrorRate());
                    }
                    attenuation = value;
                    return null;
                case "ATT?":
                case "INP:ATT?":
                case "SOUR:ATT?":
                    return Text(attenuation);
                case "WVL":
                case "INP:WAV":
                case "SOUR:WAV":
                    attenuatorWavelength = Number(argument);
                    return null;
                case "WVL?":
                case "INP:WAV?":
                case "SOUR:WAV?":
                    return Text(attenuatorWavelength);
            }
            return Setting(attenuatorSettings, header, argument);
        }

        /// <summary>
        /// One tester connection; attached is the module it is connected to, by INST:STAR or
        /// INST:CONN. Errors go to the queue that SYST:ERR? reads.
        /// </summary>
        private string Tester(string line, ref TesterModule attached)
        {
            string argument;
            string header = Header(line, out argument);
            switch (header)
            {
                case "*IDN?":
                    return "InstrumentSim,MT1040 stand-in," + (attached == null ? "0" : attached.ApplicationId) + ",1.0";
                case "*OPC?":
                    return "1";
                case "SYST:ERR?":
                    return testerErrors.Count == 0 ? "0,\"No error\"" : testerErrors.Dequeue();
                case "INST:CAT?":
                    // One "(id,application,slot-port)" group for each running module.
                    List<string> running = modules.Where(module => module.ApplicationId != null)
                        .Select(module => "(" + module.ApplicationId + "," + module.Application + ")").ToList();
                    return running.Count == 0 ? "-1" : string.Join(",", running);
                case "INST:STAR":
                    // The argument is "application,slot-port", for example "TP-BERT-ETH,2-PORT1".
                    TesterModule started = modules[int.Parse(argument.Split(',')[1].Split('-')[0]) - 1];
                    if (started.ApplicationId == null)
                    {
                        started.ApplicationId = (nextApplicationId++).ToString();
                        started.Application = argument;
                    }
                    attached = started;
                    return null;
                case "INST:CONN":
                    TesterModule found = modules.FirstOrDefault(module => module.ApplicationId == argument);
                    if (found == null)
                    {
                        testerErrors.Enqueue("-222,\"No such module: " + argument + "\"");
                        return null;
                    }
                    attached = found;
                    return null;
            }
            if (attached == null)
            {
                testerErrors.Enqueue("-221,\"No module connected\"");
                return null;
            }
            attached.Count(FrameErrorRate());
            switch (header)
            {
                case "INST?":
                    return attached.ApplicationId;
                case "ETH:STAT:PORT1:LINK?":
                    return LinkUp() ? "1" : "0";
                case "ETHERNET:PORT1:IFETCH?":
                    string item = argument.Trim('(', ')').ToUpperInvariant();
                    switch (item)
                    {
                        case "TRMEDFRAMESUNCORRERR":
                            return "(" + attached.UncorrectedFrames + ")";
                        case "TRMEDOSNR":
                            // The module's own estimate reads 0.5 dB under the analyser's.
                            return "(" + item + "," + Text(Osnr() - 0.5) + ")";
                        case "TRMEDCORRBITS":
                            return "(" + item + "," + CorrectedBitRatio().ToString("0.00E+00", CultureInfo.InvariantCulture) + ")";
                    }
                    break;
                case "PMOD:STAT:PORT1:TPOW?":
                    return Text(LaunchPower(attached));
                case "PMOD:STAT:PORT1:RPOW?":
                    return Text(SignalLevel());
                case "MEAS:START":
                    attached.StartMeasurement();
                    return null;
                case "MEAS:STOP":
                    attached.StopMeasurement();
                    return null;
            }
            string reply = Setting(attached.Settings, header, argument);
            if (reply == null && header.EndsWith("?"))
            {
                testerErrors.Enqueue("-113,\"Undefined header: " + header + "\"");
            }
            return reply;
        }

        /// <summary>
        /// Any other command stores its argument; the same header with "?" reads it back.
        /// </summary>
        private static string Setting(Dictionary<string, string> settings, string header, string argument)
        {
            if (!header.EndsWith("?"))
            {
                settings[header] = argument;
                return null;
            }
            string value;
            return settings.TryGetValue(header.TrimEnd('?'), out value) ? value : null;
        }

        /// <summary>
        /// Splits a command line at its first space into the header, in capitals, and the argument.
        /// </summary>
        private static string Header(string line, out string argument)
        {
            int space = line.IndexOf(' ');
            argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            return (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
        }

        /// <summary>
        /// Reads a number that may carry a unit, such as "12.50DB" or "1550.12NM".
        /// </summary>
        private static double Number(string text)
        {
            return double.Parse(text.ToUpperInvariant().Replace("DB", "").Replace("NM", ""), CultureInfo.InvariantCulture);
        }

        private static string Text(double value, string format = "F2")
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
