using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Rendalor.Examples.ZrTest
{
    /// <summary>
    /// A line-based TCP client for one connection to the tester. After Close, the next write
    /// connects again.
    /// </summary>
    public class SimpleClientSocket
    {
        private readonly string remoteHost;
        private readonly int remotePort;
        private TcpClient client;
        private StreamReader reader;

        public SimpleClientSocket(string host, int port)
        {
            remoteHost = host;
            remotePort = port;
            Connect();
        }

        private void Connect()
        {
            client = new TcpClient(remoteHost, remotePort);
            client.ReceiveTimeout = 10000;
            reader = new StreamReader(client.GetStream(), Encoding.ASCII);
        }

        /// <summary>
        /// Sends one command line; "\n" is added where the command does not end with it.
        /// </summary>
        public void WriteString(string command)
        {
            if (client == null)
            {
                Connect();
            }
            if (!command.EndsWith("\n"))
            {
                command += "\n";
            }
            byte[] bytes = Encoding.ASCII.GetBytes(command);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads one reply line, without its line ending.
        /// </summary>
        public string ReadLine()
        {
            return reader.ReadLine();
        }

        public void Close()
        {
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }
    }
}
