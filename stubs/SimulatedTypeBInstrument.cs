// Stand-in for a type B instrument (spectrophotometer: Spectro2, Mini3, SpectroL): answers the SDK's Bluetooth LE and USB serial transports with the values it is given.
using System.Collections.Concurrent;

namespace Stubs.Simulation;

/// <summary>
/// A type B instrument. Plugged in, it advertises its local name at Address and answers GATT (commands written to 1f01,
/// status notified on 13ff, scan status on 11fe), and it is listed as a USB serial device (UsbVendorId, UsbProductId)
/// on a pseudo-terminal, PortName, where each command is what arrives before a short pause. A scan returns the
/// spectrum set for the mode asked; parameters are raw values by key; every command is kept in Commands.
/// </summary>
public sealed class SimulatedTypeBInstrument
{
    private static readonly Guid Service = Uuid("1000"), DeviceInformation = Gatt("180a"), BatteryService = Gatt("180f");
    private static readonly Guid ExtPower = Uuid("1001"), ScanStatusData = Uuid("11fe"), CommandStatusData = Uuid("13ff"), BatteryLevel = Gatt("2a19");
    private const byte Battery = 100;
    private const byte CommandStatus = 0x01; // the answer to the other commands (A0 over Bluetooth, A1, A2, A6, B7, C7, C8, F0, F1)
    private const string HardwareVersion = "H1.0.0", SoftwareVersion = "S1.0.0";

    private readonly SimulatedPeripheral radio;
    private readonly List<byte> command = [];
    private readonly Timer pause;
    private PseudoTerminal? port;
    private ushort selectedKey, selectedIndex;
    private byte legacyScanMode; // the mode byte of the last B0 (legacy scan): reported in the scan settings (1102, B5 byte 1)

    public SimulatedTypeBInstrument(string localName, ulong address, ushort usbVendorId, ushort usbProductId)
    {
        this.Address = address;
        this.UsbVendorId = usbVendorId;
        this.UsbProductId = usbProductId;
        this.radio = new SimulatedPeripheral(address, localName);
        this.pause = new Timer(_ => this.OnSerialCommand());
    }

    public ulong Address { get; }

    public ushort UsbVendorId { get; }

    public ushort UsbProductId { get; }

    /// <summary>Text over Bluetooth (2a25); parameter 0x2102 (20 bytes, text) and, when it is 18 hex digits, 0x2104 (9 bytes).</summary>
    public string SerialNumber { get; set; } = "000000000000000000";

    /// <summary>Parameter 0x2103 (20 bytes).</summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>"F2.0.0"-style text: 2a26-2a28 and parameters 0xC003, 0xC002, 0xC004. Over USB a Spectro2 below F2 is legacy.</summary>
    public string FirmwareVersion { get; set; } = "F2.0.0";

    /// <summary>Legacy firmware has no M0/M1/M2 spectrum characteristics (1106-1108), which is how Bluetooth tells it. Read at the first Plug().</summary>
    public bool LegacyFirmware { get; set; }

    /// <summary>
    /// Raw values by key, as set by the caller, A1 (set) or A6 (batch: 16 bytes written at offset * 16). Defaults cover
    /// what the drivers read at connect. Keys 0x2102-0x2104 and 0xC002-0xC004 fall back to the properties and constants above.
    /// </summary>
    public ConcurrentDictionary<ushort, byte[]> Parameters { get; } = new()
    {
        [0x2003] = BitConverter.GetBytes(0u), // scan count
        [0x0207] = BitConverter.GetBytes((short)400), // field temperature, Spectro2 and SpectroL: 1/16 degree
        [0x1102] = BitConverter.GetBytes((short)100), // field temperature, Mini3: 1/4 degree
        [0x2002] = BitConverter.GetBytes(0UL), // field calibration time, Unix ms; C8 sets it
        [0x2201] = [0], // motion config: scan settings byte 0
        [0x2204] = [0], // field calibration (white tile) on: scan settings 1104
        [0x2208] = [0], // temperature compensation on: scan settings 1105
        [0x210D] = [1], // haptic feedback
        [0x210E] = [1], // RGB feedback
    };

    /// <summary>Reflectance spectra, 31 values each (400-700 nm), returned as float32 for C1 mode and 1106-1108.</summary>
    public float[] SpectrumM0 { get; set; } = new float[31];

    public float[] SpectrumM1 { get; set; } = new float[31];

    public float[] SpectrumM2 { get; set; } = new float[31];

    /// <summary>Degrees: the first sent in 1/4 degree, the rest in 1/16 degree (1103, B4, C4).</summary>
    public float[] Temperatures { get; set; } = [25, 25];

    /// <summary>The answer to B0 and C0 (0x01 success; 0x10 ambient light).</summary>
    public byte ScanStatus { get; set; } = 0x01;

    /// <summary>The tile key received with the last B7 or C7.</summary>
    public string? TileKey { get; private set; }

    /// <summary>The time received with the last C8.</summary>
    public ulong? FieldCalibrationTime { get; private set; }

    /// <summary>Every command received over either link, opcode first, in order.</summary>
    public ConcurrentQueue<byte[]> Commands { get; } = new();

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
        lock (this.command)
        {
            this.command.Clear();
        }
    }

    private void BuildGattTable()
    {
        var r = this.radio;
        r.Add(DeviceInformation, Gatt("2a25"), () => Text(this.SerialNumber));
        r.Add(DeviceInformation, Gatt("2a26"), () => Text(this.FirmwareVersion));
        r.Add(DeviceInformation, Gatt("2a27"), () => Text(HardwareVersion));
        r.Add(DeviceInformation, Gatt("2a28"), () => Text(SoftwareVersion));
        r.Add(BatteryService, BatteryLevel, () => [Battery], notify: true);
        r.Add(Service, ExtPower, () => [0], notify: true); // no external power
        r.Add(Service, Uuid("1101"), this.LegacyReading);
        r.Add(Service, Uuid("1102"), () => [this.legacyScanMode]);
        r.Add(Service, Uuid("1103"), this.TemperatureBytes);
        r.Add(Service, Uuid("1104"), () => [this.Flag(0x2204)]);
        r.Add(Service, Uuid("1105"), () => [this.Flag(0x2208)]);
        if (!this.LegacyFirmware)
        {
            r.Add(Service, Uuid("1106"), () => Floats(this.SpectrumM0));
            r.Add(Service, Uuid("1107"), () => Floats(this.SpectrumM1));
            r.Add(Service, Uuid("1108"), () => Floats(this.SpectrumM2));
        }
        r.Add(Service, ScanStatusData, notify: true);
        r.Add(Service, Uuid("1301"), () => BitConverter.GetBytes(this.selectedKey));
        r.Add(Service, Uuid("1302"), () => this.Value(this.selectedKey) ?? []);
        r.Add(Service, Uuid("1303"), () => BitConverter.GetBytes(this.selectedIndex));
        r.Add(Service, CommandStatusData, notify: true);
        // Scans answer on 11fe, the feedback test not at all, the rest on 13ff.
        r.Add(Service, Uuid("1f01"), write: c =>
        {
            if (this.Run(c, false) is { } reply && c[0] != 0xF1)
            {
                r.Notify(c[0] is 0xB0 or 0xC0 ? ScanStatusData : CommandStatusData, reply);
            }
        });
    }

    // Serial: each command is written at once, so it is what has arrived when the line pauses; replies have exact lengths, no echo.
    private void OnSerial(byte[] bytes)
    {
        lock (this.command)
        {
            this.command.AddRange(bytes);
        }
        this.pause.Change(5, Timeout.Infinite);
    }

    private void OnSerialCommand()
    {
        byte[] c;
        lock (this.command)
        {
            c = [.. this.command];
            this.command.Clear();
        }
        if (c.Length > 0 && this.Run(c, true) is { Length: > 0 } reply)
        {
            this.port?.Write(reply);
        }
    }

    // One command, either link; null: no reply.
    private byte[]? Run(byte[] c, bool serial)
    {
        this.Commands.Enqueue(c);
        ushort key = c.Length > 2 ? BitConverter.ToUInt16(c, 1) : (ushort)0;
        switch (c[0])
        {
            case 0xA0: // get parameter: key [index]; over Bluetooth the value is then read from 1301-1303
                var value = this.Value(key);
                if (serial)
                {
                    return value;
                }
                (this.selectedKey, this.selectedIndex) = (key, c.Length > 4 ? BitConverter.ToUInt16(c, 3) : (ushort)0);
                return [value == null ? (byte)0 : CommandStatus];
            case 0xA1: // set parameter: key index value
                this.Parameters[key] = c[5..];
                break;
            case 0xA6: // batch: key offset 16 bytes
                this.Parameters.AddOrUpdate(key, _ => Batch([], c), (_, old) => Batch(old, c));
                break;
            case 0xB0:
                this.legacyScanMode = c[1];
                return [this.ScanStatus];
            case 0xC0:
                return [this.ScanStatus];
            case 0xB1:
                return this.LegacyReading();
            case 0xC1:
                return c[1] switch { 0 => Floats(this.SpectrumM0), 1 => Floats(this.SpectrumM1), 2 => Floats(this.SpectrumM2), _ => null };
            case 0xB4 or 0xC4:
                return this.TemperatureBytes();
            case 0xB5:
                return [this.Flag(0x2201), this.legacyScanMode, this.Flag(0x2204), this.Flag(0x2208)];
            case 0xC5:
                return [this.Flag(0x2201), this.Flag(0x2204), this.Flag(0x2208)];
            case 0xB7 or 0xC7: // field calibration: ASCII tile key
                this.TileKey = System.Text.Encoding.ASCII.GetString(c, 1, c.Length - 1);
                break;
            case 0xC8: // save field calibration: 8-byte time
                this.FieldCalibrationTime = BitConverter.ToUInt64(c, 1);
                this.Parameters[0x2002] = c[1..9];
                break;
            case 0xA2 or 0xF0 or 0xF1: // sync flash [key], unlock + 20 key bytes, feedback test id
                break;
            default:
                return null;
        }
        return [CommandStatus];
    }

    private byte[]? Value(ushort key) => this.Parameters.TryGetValue(key, out var value) ? value : key switch
    {
        0x2102 => Fixed(Text(this.SerialNumber)),
        0x2103 => Fixed(Text(this.Note)),
        0x2104 when this.SerialNumber.Length == 18 && this.SerialNumber.All(char.IsAsciiHexDigit) => Convert.FromHexString(this.SerialNumber),
        0xC002 => Text(HardwareVersion),
        0xC003 => Text(this.FirmwareVersion),
        0xC004 => Text(SoftwareVersion),
        _ => null,
    };

    private byte Flag(ushort key) => this.Value(key) is { Length: > 0 } value ? value[0] : (byte)0;

    // What B1 and 1101 return: the spectrum of the last legacy scan's mode (2 M0, else M1).
    private byte[] LegacyReading() => Floats(this.legacyScanMode == 2 ? this.SpectrumM0 : this.SpectrumM1);

    private byte[] TemperatureBytes() => this.Temperatures.SelectMany((t, i) => BitConverter.GetBytes((short)Math.Round(t * (i == 0 ? 4 : 16)))).ToArray();

    private static byte[] Batch(byte[] old, byte[] c)
    {
        var value = new byte[Math.Max(old.Length, (c[3] + 1) * 16)];
        old.CopyTo(value, 0);
        Array.Copy(c, 4, value, c[3] * 16, 16);
        return value;
    }

    private static byte[] Text(string text) => System.Text.Encoding.UTF8.GetBytes(text);

    private static byte[] Floats(float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    // 20 bytes, truncated or padded with NULs after.
    private static byte[] Fixed(byte[] bytes)
    {
        var fixedBytes = new byte[20];
        Array.Copy(bytes, fixedBytes, Math.Min(bytes.Length, 20));
        return fixedBytes;
    }

    private static Guid Uuid(string id) => new($"72d5{id}-b0da-4368-952f-dd2a64db5b61");

    private static Guid Gatt(string id) => new($"0000{id}-0000-1000-8000-00805f9b34fb");
}
