// Stand-in for the NI-VISA .NET library (NationalInstruments.Visa with the Ivi.Visa types), which no
// package registry serves here. It holds only what ZR/ZR+ Test calls, and opens VISA
// "TCPIP0::host::port::SOCKET" resources as message-based sessions over a plain TCP connection.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Ivi.Visa
{
    /// <summary>
    /// A session opened by a resource manager.
    /// </summary>
    public interface IVisaSession : IDisposable
    {
    }

    /// <summary>
    /// Raw reads and writes of a message-based session.
    /// </summary>
    public interface IMessageBasedRawIO
    {
        void Write(string data);

        string ReadString();
    }
}

namespace NationalInstruments.Visa
{
    using Ivi.Visa;

    public class ResourceManager
    {
        /// <summary>
        /// Opens a TCPIP SOCKET resource; other kinds of resource are not supported.
        /// </summary>
        public IVisaSession Open(string resourceName)
        {
            Match match = Regex.Match(resourceName.Trim(), @"^TCPIP\d*::([^:]+)::(\d+)::SOCKET$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ArgumentException("Only TCPIP SOCKET resources (TCPIP0::host::port::SOCKET) can be opened: " + resourceName);
            }
            return new MessageBasedSession(new TcpClient(match.Groups[1].Value, int.Parse(match.Groups[2].Value)));
        }
    }

    public class MessageBasedSession : IVisaSession
    {
        private readonly TcpClient client;

        internal MessageBasedSession(TcpClient tcpClient)
        {
            client = tcpClient;
            RawIO = new SocketRawIO(tcpClient.GetStream());
            TimeoutMilliseconds = 2000;
        }

        public int TimeoutMilliseconds
        {
            get { return client.ReceiveTimeout; }
            set { client.ReceiveTimeout = value; }
        }

        public IMessageBasedRawIO RawIO { get; }

        public void Dispose()
        {
            client.Close();
        }
    }

    internal class SocketRawIO : IMessageBasedRawIO
    {
        private readonly Stream stream;

        internal SocketRawIO(Stream socketStream)
        {
            stream = socketStream;
        }

        public void Write(string data)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(data);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads one message, up to and including its "\n" terminator.
        /// </summary>
        public string ReadString()
        {
            StringBuilder message = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                message.Append((char)b);
                if (b == '\n')
                {
                    break;
                }
            }
            return message.ToString();
        }
    }
}
