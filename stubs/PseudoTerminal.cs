// Stand-in for the USB serial link of an instrument: a pseudo-terminal whose slave end is the port that SerialPort opens.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;

namespace Stubs.Simulation;

/// <summary>
/// A pseudo-terminal pair: PortName is the slave path; what the port sends reaches the received handler
/// (on a reader thread) and Write answers it. While open it is listed as a USB serial device with the given
/// VID/PID; Dispose unplugs it: started watchers see it removed, then the port loses its other end.
/// </summary>
public sealed class PseudoTerminal : IDisposable
{
    internal static readonly ConcurrentDictionary<string, PseudoTerminal> Plugged = new();

    private const int O_RDWR = 2, O_NOCTTY = 0x100;
    private const short POLLIN = 1;
    private readonly int master;
    private readonly int slave;
    private readonly Thread reader;
    private volatile bool running = true;

    public PseudoTerminal(ushort usbVendorId, ushort usbProductId, Action<byte[]> received)
    {
        var name = new byte[64];
        this.master = posix_openpt(O_RDWR | O_NOCTTY);
        if (this.master < 0 || grantpt(this.master) != 0 || unlockpt(this.master) != 0 || ptsname_r(this.master, name, name.Length) != 0)
        {
            throw new IOException($"No pseudo-terminal (errno {Marshal.GetLastPInvokeError()})");
        }
        this.PortName = Encoding.ASCII.GetString(name).TrimEnd('\0');
        // Held open here as well, so that the master never hangs up between clients; raw, like a serial line.
        this.slave = open(this.PortName, O_RDWR | O_NOCTTY);
        var termios = new byte[256];
        tcgetattr(this.slave, termios);
        cfmakeraw(termios);
        tcsetattr(this.slave, 0, termios);

        this.UsbVendorId = usbVendorId;
        this.UsbProductId = usbProductId;
        this.Id = $@"\\?\USB#VID_{usbVendorId:X4}&PID_{usbProductId:X4}#{Path.GetFileName(this.PortName)}#{{86e0d1e0-8089-11d0-9ce4-08003e301f73}}";
        this.reader = new Thread(() => this.Read(received)) { IsBackground = true };
        this.reader.Start();
        Plugged[this.Id] = this;
    }

    public string PortName { get; }

    public ushort UsbVendorId { get; }

    public ushort UsbProductId { get; }

    /// <summary>The device id that DeviceInformation and SerialDevice.FromIdAsync use.</summary>
    public string Id { get; }

    public void Write(byte[] bytes) => write(this.master, bytes, bytes.Length);

    public void Dispose()
    {
        if (!Plugged.TryRemove(this.Id, out _))
        {
            return;
        }
        DeviceWatcher.OnRemoved(this);
        this.running = false;
        this.reader.Join();
        close(this.slave);
        close(this.master);
    }

    internal bool Matches(string aqsFilter)
    {
        string[] conditions =
        [
            SerialDevice.InterfaceClass,
            $"System.DeviceInterface.Serial.PortName:=\"{this.PortName}\"",
            $"System.DeviceInterface.Serial.UsbVendorId:={this.UsbVendorId}",
            $"System.DeviceInterface.Serial.UsbProductId:={this.UsbProductId}",
        ];
        return aqsFilter.Split(" AND ").All(conditions.Contains);
    }

    private void Read(Action<byte[]> received)
    {
        var buffer = new byte[4096];
        while (this.running)
        {
            var fd = new PollFd { Fd = this.master, Events = POLLIN };
            if (poll(ref fd, 1, 100) > 0 && (fd.Revents & POLLIN) != 0)
            {
                int count = (int)read(this.master, buffer, buffer.Length);
                if (count > 0)
                {
                    received(buffer[..count]);
                }
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int fd);

    [DllImport("libc")]
    private static extern int ptsname_r(int fd, byte[] buf, nint buflen);

    [DllImport("libc")]
    private static extern int open(string path, int flags);

    [DllImport("libc")]
    private static extern int tcgetattr(int fd, byte[] termios);

    [DllImport("libc")]
    private static extern void cfmakeraw(byte[] termios);

    [DllImport("libc")]
    private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

    [DllImport("libc")]
    private static extern int poll(ref PollFd fds, nuint nfds, int timeout);

    [DllImport("libc")]
    private static extern nint read(int fd, byte[] buf, nint count);

    [DllImport("libc")]
    private static extern nint write(int fd, byte[] buf, nint count);

    [DllImport("libc")]
    private static extern int close(int fd);
}
