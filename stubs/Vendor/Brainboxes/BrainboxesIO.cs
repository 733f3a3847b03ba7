// Stand-in for the Brainboxes.IO library (TCPConnection, EDDevice, IOLine, IOChangeTypes), which is not
// served: it carries the module's ASCII commands over TCP, one command and one reply per line (CR).
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Brainboxes.IO
{
    public enum IOChangeTypes { NotSet, RisingEdge, FallingEdge }

    public class IOLine
    {
        public int IONumber { get; set; }
    }

    public interface IConnection : IDisposable
    {
        void Connect();
        void Disconnect();
        bool IsConnected { get; }
        string SendCommand(string command);
    }

    public class TCPConnection : IConnection
    {
        private readonly string _address;
        private readonly int _port;
        private readonly int _timeout;
        private TcpClient _client;
        private NetworkStream _stream;

        /// <summary>timeout (ms) bounds the connect and each reply; keepAlive is kept as given.</summary>
        public TCPConnection(string address, int port, int timeout, int keepAlive)
        {
            _address = address;
            _port = port;
            _timeout = timeout;
        }

        public bool IsConnected => _client != null && _client.Connected;

        public void Connect()
        {
            var client = new TcpClient();
            if (!client.ConnectAsync(_address, _port).Wait(_timeout))
            {
                client.Close();
                throw new TimeoutException("No module answers at " + _address + ":" + _port);
            }
            client.ReceiveTimeout = client.SendTimeout = _timeout;
            _client = client;
            _stream = client.GetStream();
        }

        public void Disconnect()
        {
            _client?.Close();
            _client = null;
            _stream = null;
        }

        public string SendCommand(string command)
        {
            if (_stream == null)
                throw new IOException("Not connected");
            byte[] cmd = Encoding.ASCII.GetBytes(command + "\r");
            var reply = new StringBuilder();
            try
            {
                _stream.Write(cmd, 0, cmd.Length);
                int b;
                while ((b = _stream.ReadByte()) != '\r')
                {
                    if (b < 0)
                        throw new IOException("Connection closed by the module");
                    reply.Append((char)b);
                }
            }
            catch (IOException e) when (e.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
            {
                throw new TimeoutException("No reply to " + command, e);
            }
            return reply.ToString();
        }

        public void Dispose() => Disconnect();
    }

    /// <summary>
    /// Only forwards connection calls and SendCommand to its connection, whereas Brainboxes.IO's
    /// EDDevice also offers Inputs and Outputs collections of IOLine, which are absent here.
    /// </summary>
    public class EDDevice : IDisposable
    {
        private readonly IConnection _connection;

        public EDDevice(IConnection connection)
        {
            _connection = connection;
        }

        public string Label { get; set; }
        public bool IsConnected => _connection.IsConnected;
        public void Connect() => _connection.Connect();
        public void Disconnect() => _connection.Disconnect();
        public string SendCommand(string command) => _connection.SendCommand(command);
        public void Dispose() => _connection.Dispose();
    }
}
