// Stand-in for a Brainboxes ED network IO module (16 digital lines, 8 analog inputs) answering its ASCII
// commands on 127.0.0.1. Output commands set its lines; a test drives the inputs and analog channels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Brainboxes.IO
{
    public class SimulatedEDModule : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Thread _acceptThread;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly object _lock = new object();
        private ushort _lines;
        private readonly float[] _analog = new float[8];
        private readonly string[] _typeCodes = Enumerable.Repeat("08", 8).ToArray();

        public SimulatedEDModule(int port = 9500)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "EDModule" };
            _acceptThread.Start();
        }

        /// <summary>Drives digital line (0-15) from outside.</summary>
        public void SetLine(int line, bool on)
        {
            lock (_lock)
                _lines = (ushort)(on ? _lines | (1 << line) : _lines & ~(1 << line));
        }

        public bool GetLine(int line)
        {
            lock (_lock)
                return (_lines & (1 << line)) != 0;
        }

        public void SetAnalog(int channel, float value)
        {
            lock (_lock)
                _analog[channel] = value;
        }

        /// <summary>The answer of the module to one command line (without its CR).</summary>
        private string Answer(string cmd)
        {
            lock (_lock)
            {
                if (cmd == "@01")
                    return ">" + _lines.ToString("X4");
                if (cmd == "$019")
                    return "!010000"; // no output overloaded
                if (cmd == "#01")
                    return ">" + string.Concat(_analog.Select(v => v.ToString("+00.000;-00.000", CultureInfo.InvariantCulture)));
                if (cmd.Length == 7 && cmd.StartsWith("#01") && (cmd[3] == 'A' || cmd[3] == 'B') && char.IsDigit(cmd[4]))
                {
                    SetLine((cmd[3] == 'A' ? 0 : 8) + (cmd[4] - '0'), cmd.Substring(5) != "00");
                    return ">";
                }
                if (cmd.StartsWith("$018C") && int.TryParse(cmd.Substring(5), out int ch) && ch >= 0 && ch < 8)
                    return "!01C" + ch + "R" + _typeCodes[ch];
                if (cmd.StartsWith("$017C") && cmd.Length == 9 && cmd[6] == 'R' && char.IsDigit(cmd[5]) && cmd[5] < '8')
                {
                    _typeCodes[cmd[5] - '0'] = cmd.Substring(7);
                    return "!01";
                }
                if (cmd == "~010")
                    return "!0100"; // module status: watchdog not tripped
                if (cmd == "~011")
                    return "!01";
                return "?01";
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "EDModuleClient" }.Start();
                }
            }
            catch (SocketException) { } // listener stopped
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var line = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    if (b != '\r')
                    {
                        line.Append((char)b);
                        continue;
                    }
                    byte[] reply = Encoding.ASCII.GetBytes(Answer(line.ToString()) + "\r");
                    stream.Write(reply, 0, reply.Length);
                    line.Clear();
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                client.Close();
                lock (_clients)
                    _clients.Remove(client);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _acceptThread.Join();
            lock (_clients)
                foreach (TcpClient c in _clients.ToArray())
                    c.Close();
        }
    }
}
