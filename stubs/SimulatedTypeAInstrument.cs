// Stand-in for a type A instrument (colorimeter): answers the SDK's Bluetooth LE and USB serial transports with the values it is given.
namespace Stubs.Simulation;

/// <summary>
/// A type A instrument. Plugged in, it advertises its local name at Address and answers GATT, and it is listed as a
/// USB serial device (UsbVendorId, UsbProductId) on a pseudo-terminal, PortName. A scan returns the reading for
/// the LED state last set (0xFF 5000K, 0xFE 6500K, 0x00 off: ambient); readings can change between scans.
/// An optional value that is null leaves its serial reply out, and its characteristic when null at the first Plug(),
/// as on types that lack it.
/// </summary>
public sealed class SimulatedTypeAInstrument
{
    private static readonly Guid Service = Uuid("4000"), DeviceInformation = Gatt("180a"), BatteryService = Gatt("180f");
    private static readonly Guid ScanTrigger = Uuid("4001"), ScanData = Uuid("4002"), LedControl = Uuid("4003"), ExtPower = Uuid("4004"),
        ReadyFlag = Uuid("4005"), BatteryLevel = Gatt("2a19"), FieldTemperatureData = Uuid("4018");

    private readonly SimulatedPeripheral radio;
    private PseudoTerminal? port;
    private readonly List<byte> command = [];
    private byte battery;
    private bool externalPower;
    private bool ready = true;

    public SimulatedTypeAInstrument(string localName, ulong address, ushort usbVendorId, ushort usbProductId)
    {
        this.Address = address;
        this.UsbVendorId = usbVendorId;
        this.UsbProductId = usbProductId;
        this.radio = new SimulatedPeripheral(address, localName);
    }

    public ulong Address { get; }

    public ushort UsbVendorId { get; }

    public ushort UsbProductId { get; }

    /// <summary>The serial number as stored: read as is over Bluetooth, 20 bytes (zero-padded) over serial.</summary>
    public byte[] Serial { get; set; } = new byte[20];

    /// <summary>UTF-8 text over Bluetooth, 20 bytes with leading NULs over serial; null on types without a note.</summary>
    public string? Note { get; set; } = string.Empty;

    /// <summary>"F4.2.0"-style text; over serial the three are sent as one "H…S…F…" reply.</summary>
    public string FirmwareVersion { get; set; } = "F4.2.0";

    public string HardwareVersion { get; set; } = "H1.0.0";

    public string SoftwareVersion { get; set; } = "S1.0.0";

    /// <summary>The raw battery byte; setting it notifies.</summary>
    public byte Battery
    {
        get => this.battery;
        set => this.radio.Notify(BatteryLevel, [this.battery = value]);
    }

    /// <summary>Setting it notifies.</summary>
    public bool ExternalPower
    {
        get => this.externalPower;
        set => this.radio.Notify(ExtPower, [(byte)((this.externalPower = value) ? 1 : 0)]);
    }

    /// <summary>The ready flag; setting it notifies.</summary>
    public bool Ready
    {
        get => this.ready;
        set => this.radio.Notify(ReadyFlag, [(byte)((this.ready = value) ? 1 : 0)]);
    }

    /// <summary>Calibration of slot 0 and slot 1: X, Y and Z, 10 coefficients each.</summary>
    public double[][]? Calibration0 { get; set; }

    public double[][]? Calibration1 { get; set; }

    public ushort? FactoryTemperature { get; set; }

    /// <summary>Notified with each Bluetooth scan, before the reading.</summary>
    public ushort? FieldTemperature { get; set; }

    /// <summary>Scan readings: four uint16 channels w0..w3.</summary>
    public ushort[] LedReading { get; set; } = new ushort[4];

    /// <summary>The reading under the 6500K LED; LedReading when null.</summary>
    public ushort[]? LedReading6500K { get; set; }

    public ushort[] AmbientReading { get; set; } = new ushort[4];

    /// <summary>The LED state last set, over either link.</summary>
    public byte Led { get; private set; }

    public string? PortName => this.port?.PortName;

    public void Plug()
    {
        if (this.radio.Table.Count == 0)
        {
            this.BuildGattTable();
        }
        this.radio.Plug();
        this.port ??= new PseudoTerminal(this.UsbVendorId, this.UsbProductId, this.OnSerial);
    }

    public void Unplug()
    {
        this.radio.Unplug();
        this.port?.Dispose();
        this.port = null;
        this.command.Clear();
    }

    private void BuildGattTable()
    {
        var r = this.radio;
        r.Add(Service, Uuid("400e"), () => this.Serial);
        if (this.Note != null)
        {
            r.Add(Service, Uuid("401a"), () => Text(this.Note ?? string.Empty));
        }
        r.Add(Service, ReadyFlag, () => [(byte)(this.Ready ? 1 : 0)], notify: true);
        r.Add(DeviceInformation, Gatt("2a26"), () => Text(this.FirmwareVersion));
        r.Add(DeviceInformation, Gatt("2a27"), () => Text(this.HardwareVersion));
        r.Add(DeviceInformation, Gatt("2a28"), () => Text(this.SoftwareVersion));
        r.Add(BatteryService, BatteryLevel, () => [this.Battery], notify: true);
        r.Add(Service, ExtPower, () => [(byte)(this.ExternalPower ? 1 : 0)], notify: true);
        void AddCalibration(int first, Func<double[][]?> calibration)
        {
            for (int channel = 0; channel < 3 && calibration() != null; channel++)
            {
                int c = channel;
                r.Add(Service, Uuid($"{first + c:x4}"), () => Doubles(calibration()![c]));
            }
        }
        AddCalibration(0x400b, () => this.Calibration0);
        AddCalibration(0x400f, () => this.Calibration1);
        if (this.FactoryTemperature != null)
        {
            r.Add(Service, Uuid("4019"), () => BitConverter.GetBytes(this.FactoryTemperature ?? 0));
        }
        if (this.FieldTemperature != null)
        {
            r.Add(Service, FieldTemperatureData, () => BitConverter.GetBytes(this.FieldTemperature ?? 0), notify: true);
        }
        r.Add(Service, LedControl, write: value => this.Led = value[0]);
        r.Add(Service, ScanTrigger, write: value =>
        {
            if (value[0] == 0xFF)
            {
                if (this.FieldTemperature is ushort temperature)
                {
                    r.Notify(FieldTemperatureData, BitConverter.GetBytes(temperature));
                }
                r.Notify(ScanData, this.Scan());
            }
        });
        r.Add(Service, ScanData, notify: true);
    }

    // Serial: 21-byte commands, command byte first; replies of exact length, no echo.
    private void OnSerial(byte[] bytes)
    {
        this.command.AddRange(bytes);
        while (this.command.Count >= 21)
        {
            byte[] c = [.. this.command.Take(21)];
            this.command.RemoveRange(0, 21);
            byte[]? reply = c[0] switch
            {
                0x01 => this.SetLed(c[1]),
                0x02 => this.Scan(),
                0x05 => this.Calibration0?.SelectMany(Doubles).ToArray(),
                0x13 => Fixed(this.Serial, false),
                0x19 => Text(this.HardwareVersion + this.SoftwareVersion + this.FirmwareVersion),
                0x20 => this.FieldTemperature is ushort field ? BitConverter.GetBytes(field) : null,
                0x22 => this.FactoryTemperature is ushort factory ? BitConverter.GetBytes(factory) : null,
                0x25 => this.Note is string note ? Fixed(Text(note), true) : null,
                0x30 => this.Calibration1?.SelectMany(Doubles).ToArray(),
                _ => null, // 0x23 unlock and anything unknown: no reply
            };
            if (reply is { Length: > 0 })
            {
                this.port?.Write(reply);
            }
        }
    }

    private byte[]? SetLed(byte led)
    {
        this.Led = led;
        return null;
    }

    private byte[] Scan()
    {
        var reading = this.Led switch
        {
            0x00 => this.AmbientReading,
            0xFE => this.LedReading6500K ?? this.LedReading,
            _ => this.LedReading,
        };
        return reading.SelectMany(BitConverter.GetBytes).ToArray();
    }

    private static byte[] Text(string text) => System.Text.Encoding.UTF8.GetBytes(text);

    private static byte[] Doubles(double[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    // 20 bytes: truncated, or padded with NULs after (serial number) or before (note).
    private static byte[] Fixed(byte[] bytes, bool padBefore)
    {
        var fixedBytes = new byte[20];
        int count = Math.Min(bytes.Length, 20);
        Array.Copy(bytes, 0, fixedBytes, padBefore ? 20 - count : 0, count);
        return fixedBytes;
    }

    private static Guid Uuid(string id) => new($"bebc{id}-c4ba-e4a6-4422-dbb176d3a537");

    private static Guid Gatt(string id) => new($"0000{id}-0000-1000-8000-00805f9b34fb");
}
