// Stand-in for the serial cable and port of a device: a pseudo-terminal whose slave side is linked
// at the port name the driver opens (a name such as COM3 is a path relative to the working
// directory under Mono). The device side reads what the driver writes and answers through the
// master side.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BelteVik.Stubs.Devices
{
    public abstract class PtyDevice : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buf, UIntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buf, UIntPtr count);
        [DllImport("libc")] private static extern int poll([In, Out] PollFd[] fds, UIntPtr nfds, int timeout);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string link);
        [DllImport("libc")] private static extern int unlink(string path);
        [DllImport("libc")] private static extern IntPtr readlink(string path, byte[] buf, UIntPtr size);

        private readonly int _master, _slave;
        private readonly string _slaveName;
        private readonly Thread _reader;
        private volatile bool _stop;
        private bool _closed;

        /// <summary>The link the driver opens, pointing at the pty slave.</summary>
        public string Link { get; }

        /// <summary>While false the device is off: what arrives is dropped and nothing is answered.</summary>
        public bool PoweredOn { get; set; } = true;

        protected PtyDevice(string link)
        {
            Link = link;
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("no pseudo-terminal for " + link);
            _slaveName = Marshal.PtrToStringAnsi(ptsname(_master));
            // The slave stays open here too, so the master never reads EIO while no driver has it
            // open, and its raw settings are kept between driver connections.
            _slave = open(_slaveName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);
            unlink(link);
            if (symlink(_slaveName, link) != 0)
                throw new IOException("cannot link " + link + " to " + _slaveName);
            _reader = new Thread(Run) { IsBackground = true, Name = GetType().Name };
            _reader.Start();
        }

        private void Run()
        {
            var buf = new byte[256];
            var fds = new[] { new PollFd { fd = _master, events = POLLIN } };
            while (!_stop)
            {
                if (poll(fds, (UIntPtr)1, 100) <= 0)
                    continue;
                int n = (int)read(_master, buf, (UIntPtr)buf.Length);
                if (n <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                if (!PoweredOn)
                    continue;
                lock (this)
                {
                    for (int i = 0; i < n; i++)
                        Receive(buf[i]);
                }
            }
        }

        /// <summary>One byte from the driver, in order.</summary>
        protected abstract void Receive(byte b);

        protected void Send(byte[] data)
        {
            lock (_reader)
            {
                if (!_closed)
                    write(_master, data, (UIntPtr)data.Length);
            }
        }

        protected void Send(string text)
        {
            Send(Encoding.ASCII.GetBytes(text));
        }

        /// <summary>Whether the link still points at this device's pty (a later device may have taken the name).</summary>
        public bool OwnsLink
        {
            get
            {
                var target = new byte[256];
                int n = (int)readlink(Link, target, (UIntPtr)target.Length);
                return n > 0 && Encoding.ASCII.GetString(target, 0, n) == _slaveName;
            }
        }

        public void Dispose()
        {
            _stop = true;
            _reader.Join();
            if (OwnsLink)
                unlink(Link);
            lock (_reader)
            {
                // A reply still due (a move ending later) is dropped from here on.
                _closed = true;
                close(_slave);
                close(_master);
            }
        }
    }

    /// <summary>A device whose commands end with a carriage return.</summary>
    public abstract class LineDevice : PtyDevice
    {
        private readonly StringBuilder _line = new StringBuilder();

        protected LineDevice(string link) : base(link) { }

        protected override void Receive(byte b)
        {
            if (b == '\r')
            {
                string line = _line.ToString().Trim('\n');
                _line.Clear();
                if (line.Length > 0)
                    Line(line);
            }
            else
                _line.Append((char)b);
        }

        protected abstract void Line(string line);
    }
}
