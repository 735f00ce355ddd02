// Stand-in for the Windows Runtime API (Windows.Devices.Enumeration, Windows.Devices.SerialCommunication): a Windows-only system component that cannot run here.
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Stubs.Simulation;
using Windows.Devices.SerialCommunication;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Enumeration
{
    /// <summary>A USB serial device of a plugged-in simulated instrument (its pseudo-terminal).</summary>
    public sealed class DeviceInformation
    {
        private DeviceInformation(PseudoTerminal port)
        {
            this.Id = port.Id;
        }

        public string Id { get; }

        /// <summary>The plugged-in devices that match every condition of a selector from SerialDevice.</summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter) => AsyncOperation.Run(() =>
            new DeviceInformationCollection(PseudoTerminal.Plugged.Values.Where(port => port.Matches(aqsFilter)).Select(port => new DeviceInformation(port)).ToList()));

        public static DeviceWatcher CreateWatcher(string aqsFilter) => new(aqsFilter);
    }

    public sealed class DeviceInformationCollection : ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> list) : base(list)
        {
        }
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id) => this.Id = id;

        public string Id { get; }
    }

    /// <summary>Raises Removed, while started, when a matching simulated instrument is unplugged.</summary>
    public sealed class DeviceWatcher
    {
        private static readonly ConcurrentDictionary<DeviceWatcher, bool> Started = new();
        private readonly string aqsFilter;

        internal DeviceWatcher(string aqsFilter) => this.aqsFilter = aqsFilter;

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;

        public void Start() => Started[this] = true;

        public void Stop() => Started.TryRemove(this, out _);

        internal static void OnRemoved(PseudoTerminal port)
        {
            foreach (var watcher in Started.Keys.Where(watcher => port.Matches(watcher.aqsFilter)))
            {
                watcher.Removed?.Invoke(watcher, new DeviceInformationUpdate(port.Id));
            }
        }
    }
}

namespace Windows.Devices.SerialCommunication
{
    public enum SerialStopBitCount
    {
        One = 0,
    }

    public enum SerialParity
    {
        None = 0,
    }

    public sealed class ErrorReceivedEventArgs
    {
    }

    /// <summary>
    /// A plugged-in simulated instrument's serial port: PortName is its pseudo-terminal. Selectors are
    /// conditions joined by " AND ", in the real API's query syntax.
    /// </summary>
    public sealed class SerialDevice : IDisposable
    {
        internal const string InterfaceClass = "System.Devices.InterfaceClassGuid:=\"{86E0D1E0-8089-11D0-9CE4-08003E301F73}\"";

        private SerialDevice(PseudoTerminal port)
        {
            this.PortName = port.PortName;
            this.UsbVendorId = port.UsbVendorId;
            this.UsbProductId = port.UsbProductId;
        }

        public static string GetDeviceSelector() => InterfaceClass;

        public static string GetDeviceSelector(string portName) => $"{InterfaceClass} AND System.DeviceInterface.Serial.PortName:=\"{portName}\"";

        public static string GetDeviceSelectorFromUsbVidPid(ushort vendorId, ushort productId) =>
            $"{InterfaceClass} AND System.DeviceInterface.Serial.UsbVendorId:={vendorId} AND System.DeviceInterface.Serial.UsbProductId:={productId}";

        /// <summary>Null when no plugged-in simulated instrument has this id.</summary>
        public static IAsyncOperation<SerialDevice> FromIdAsync(string deviceId) => AsyncOperation.Run(() =>
            PseudoTerminal.Plugged.TryGetValue(deviceId, out var port) ? new SerialDevice(port) : null!);

        public string PortName { get; }

        public ushort UsbVendorId { get; }

        public ushort UsbProductId { get; }

        public void Dispose()
        {
        }

        // Port settings and streams: only the obsolete UsbDeviceCommon names them, and nothing runs that class.
        public uint BaudRate { get; set; }

        public ushort DataBits { get; set; }

        public SerialStopBitCount StopBits { get; set; }

        public SerialParity Parity { get; set; }

        public bool IsDataTerminalReadyEnabled { get; set; }

        public bool IsRequestToSendEnabled { get; set; }

        public TimeSpan ReadTimeout { get; set; }

        public TimeSpan WriteTimeout { get; set; }

        public IInputStream InputStream => throw new NotSupportedException();

        public IOutputStream OutputStream => throw new NotSupportedException();

        public event TypedEventHandler<SerialDevice, ErrorReceivedEventArgs> ErrorReceived
        {
            add { }
            remove { }
        }
    }
}
