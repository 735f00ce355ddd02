/*
 * Drives the TypeB instrument drivers over Bluetooth and USB against simulated instruments plugged
 * by PlugTypeB, covering licensing, measurement, option setting, field calibration and error
 * paths. Each test plugs its simulators, connects a transport, wraps it in a family class through
 * Attach and ReadSettingsAsync, and then checks driver results against simulator state: its
 * spectra, its parameters keyed by ushort, and the command byte arrays it recorded. Each test
 * unplugs its simulators in a finally block, so a failed assertion still releases them.
 */
using NordeLix;
using NordeLix.Driver;
using Stubs.Simulation;
using static NordeLix.Tests.BehindTheCheck;

namespace NordeLix.Tests;

public class TypeBTests
{
    /// <summary>
    /// The 31 sample positions 400, 410, … 700 (i = 30 gives 700), one for each of the 31 float32
    /// values stored per spectrum, used to build reference SpectralData.
    /// </summary>
    private static readonly int[] Lambda = Enumerable.Range(0, 31).Select(i => 400 + 10 * i).ToArray();

    /// <summary>The stored spectrum of a measurement: 31 float32 after the 13-byte header of its Raw form.</summary>
    private static byte[] StoredSpectrum(IMeasurementData measurement) => Convert.FromBase64String(measurement.Raw)[13..];

    /// <summary>
    /// Checks a measurement three ways: its mode, its stored spectrum byte for byte against the
    /// given floats, and its D65_10 colour value against one computed independently from the given
    /// spectrum on the Lambda grid.
    /// </summary>
    private static void AssertSpectrum(float[] given, IMeasurementData measurement, ScanMode mode)
    {
        Assert.Equal(mode, measurement.Mode);
        Assert.Equal(given.AsByteArray(), StoredSpectrum(measurement));
        Assert.Equal(new SpectralData(Lambda, given).ToColorData(ReferenceWhite.D65_10).Value, measurement.ToColorData(ReferenceWhite.D65_10).Value);
    }

    /// <summary>
    /// Only exact matches count: Sent(sim, 0xC0) is false if the only recorded command is { 0xC0,
    /// 0x01 }.
    /// </summary>
    private static bool Sent(SimulatedTypeBInstrument sim, params byte[] command) => sim.Commands.Any(c => c.SequenceEqual(command));

    [Fact]
    public async Task WithoutLicenceTheTransportsRefuse()
    {
        // With the licence deactivated, both transports must refuse during ConnectAsync with
        // ErrorUnauthorized.
        LicenseManager.Deactivate();
        var sim = PlugTypeB(DeviceType.SpectroL);
        try
        {
            Assert.Equal(DeviceStatus.ErrorUnauthorized, await new BluetoothDeviceTypeB(sim.Address, DeviceType.SpectroL).ConnectAsync());
            Assert.Equal(DeviceStatus.ErrorUnauthorized, await new UsbDeviceTypeB(sim.PortName!, DeviceType.SpectroL).ConnectAsync());
        }
        finally
        {
            sim.Unplug();
        }
    }

    [Fact]
    public async Task BluetoothSpectroLMeasuresAndSetsOptions()
    {
        var sim = PlugTypeB(DeviceType.SpectroL);
        var device = new BluetoothDeviceTypeB(sim.Address, DeviceType.SpectroL);
        await ConnectAsync(device);
        // Settings must be read before the serial number and option flags below are populated.
        var spectroL = await ReadSettingsAsync(Attach(new SpectroL(device), device));
        try
        {
            Assert.Equal("0102030405060708AB", spectroL.SerialNumber);
            // The default simulator firmware puts the driver in current mode, not legacy mode.
            Assert.False(device.UsesLegacyMode);

            var result = await spectroL.MeasureAsync(ScanMode.M0, ScanMode.M1, ScanMode.M2);
            Assert.Equal(CommandStatus.Success, result.Status);
            AssertSpectrum(sim.SpectrumM0, result.Measurements[ScanMode.M0], ScanMode.M0);
            AssertSpectrum(sim.SpectrumM1, result.Measurements[ScanMode.M1], ScanMode.M1);
            AssertSpectrum(sim.SpectrumM2, result.Measurements[ScanMode.M2], ScanMode.M2);
            // In current mode the driver sends the single-byte 0xC0 command during measuring.
            Assert.True(Sent(sim, 0xC0));

            Assert.Equal(CommandStatus.Success, (await spectroL.SetHapticFeedbackEnabledAsync(false)).Status);
            Assert.Equal(CommandStatus.Success, (await spectroL.SetRgbFeedbackEnabledAsync(false)).Status);
            Assert.Equal(CommandStatus.Success, (await spectroL.SetTemperatureCompensationEnabledAsync(true)).Status);
            // The first byte of each of the three keys must read 0, 0, 1, which matches the false,
            // false, true just sent by the three setters.
            Assert.Equal(new byte[] { 0, 0, 1 }, new ushort[] { 0x210D, 0x210E, 0x2208 }.Select(key => sim.Parameters[key][0]));
            Assert.False(spectroL.HapticFeedbackEnabled);
            Assert.False(spectroL.RgbFeedbackEnabled);
            Assert.True(spectroL.TemperatureCompensationEnabled);

            Assert.Equal(CommandStatus.Success, (await spectroL.LedTestAsync()).Status);
            // The LED test must send exactly { 0xF1, 0xFF }.
            Assert.True(Sent(sim, 0xF1, 0xFF));
        }
        finally
        {
            sim.Unplug();
        }
    }

    [Fact]
    public async Task SerialSpectro2InBothFirmwaresAndMini3Measure()
    {
        var legacy = PlugTypeB(DeviceType.Spectro2, "F1.9.0");
        var current = PlugTypeB(DeviceType.Spectro2);
        var mini3 = PlugTypeB(DeviceType.Mini3);
        // The chained assignment gives both Spectro2 simulators the same array, and its second
        // value, -4.5, must come back as TScan.
        legacy.Temperatures = current.Temperatures = [25, -4.5f];
        try
        {
            var device = new UsbDeviceTypeB(legacy.PortName!, DeviceType.Spectro2);
            await ConnectAsync(device);
            var spectro2 = await ReadSettingsAsync(Attach(new Spectro2(device), device));
            Assert.True(device.UsesLegacyMode);
            var result = await spectro2.MeasureAsync(ScanMode.M0, ScanMode.M1);
            Assert.Equal(CommandStatus.Success, result.Status);
            AssertSpectrum(legacy.SpectrumM0, result.Measurements[ScanMode.M0], ScanMode.M0);
            AssertSpectrum(legacy.SpectrumM1, result.Measurements[ScanMode.M1], ScanMode.M1);
            Assert.Equal(-4.5f, result.Measurements[ScanMode.M1].TScan);
            // Legacy mode refuses M2 as unsupported, and no command starting with 0xC0 is sent at
            // all.
            Assert.Equal(CommandStatus.ErrorNotSupported, (await spectro2.MeasureAsync(ScanMode.M2)).Status);
            Assert.DoesNotContain(legacy.Commands, c => c[0] == 0xC0);

            device = new UsbDeviceTypeB(current.PortName!, DeviceType.Spectro2);
            await ConnectAsync(device);
            spectro2 = await ReadSettingsAsync(Attach(new Spectro2(device), device));
            result = await spectro2.MeasureAsync(ScanMode.M2);
            AssertSpectrum(current.SpectrumM2, result.Measurements[ScanMode.M2], ScanMode.M2);
            Assert.Equal(-4.5f, result.Measurements[ScanMode.M2].TScan);
            // Current firmware sends 0xC0 and then 0xC1 followed by the mode byte, and sends
            // nothing starting with 0xB0.
            Assert.True(Sent(current, 0xC0) && Sent(current, 0xC1, (byte)ScanMode.M2));
            Assert.DoesNotContain(current.Commands, c => c[0] == 0xB0);

            device = new UsbDeviceTypeB(mini3.PortName!, DeviceType.Mini3);
            await ConnectAsync(device);
            var mini = await ReadSettingsAsync(Attach(new Mini3(device), device));
            Assert.Equal("0102030405060708AB", mini.SerialNumber);
            var statuses = new List<DeviceStatus>();
            // Records every status the transport reports, so the refused second request can be
            // shown not to raise an error status.
            device.InternalStateChanged += (_, args) => statuses.Add(args.Status);
            // Both requests start before either is awaited, so the second arrives while the first
            // is still pending.
            var first = device.GetParameterAsync(IDeviceTypeBConst.PARAMETER_NOTE);
            var second = device.GetParameterAsync(IDeviceTypeBConst.PARAMETER_FIRMWARE);
            Assert.Equal("lab 4", (await first).StringValue);
            Assert.Null(await second); // refused while the first is under way, which it leaves alone
            Assert.All(statuses, status => Assert.Equal(DeviceStatus.Success, status));
            // After the refusal the transport has returned to Idle, which the following
            // measurement relies on.
            Assert.Equal(DeviceState.Idle, device.State);
            result = await mini.MeasureAsync(ScanMode.M2);
            Assert.Equal(CommandStatus.Success, result.Status);
            AssertSpectrum(mini3.SpectrumM2, result.Measurements[ScanMode.M2], ScanMode.M2);
        }
        finally
        {
            legacy.Unplug();
            current.Unplug();
            mini3.Unplug();
        }
    }

    /// <summary>A tile as the drivers decode it: an 8-byte version, then spectra as 16-bit fractions of the scale.</summary>
    private static string Tile(float scale, params float[][] spectra) =>
        Convert.ToBase64String(BitConverter.GetBytes(0x0103UL)
            .Concat(spectra.SelectMany(s => s.SelectMany(v => BitConverter.GetBytes((ushort)Math.Round(v / scale * 65535))))).ToArray());

    [Fact]
    public async Task FieldCalibrationOfEachFamily()
    {
        var spectro2Sim = PlugTypeB(DeviceType.Spectro2);
        var mini3Sim = PlugTypeB(DeviceType.Mini3);
        var spectroLSim = PlugTypeB(DeviceType.SpectroL);
        try
        {
            var device = new BluetoothDeviceTypeB(spectro2Sim.Address, DeviceType.Spectro2);
            await ConnectAsync(device);
            var spectro2 = await ReadSettingsAsync(Attach(new Spectro2(device), device));
            // The tile string is validated before anything is sent, so the invalid string fails
            // with ErrorInvalidArgument.
            Assert.False(spectro2.IsTileStringValid("ZZZZZ"));
            Assert.Equal(CommandStatus.ErrorInvalidArgument, (await spectro2.RunFieldCalibrationAsync("ZZZZZ")).Status);
            Assert.Equal(CommandStatus.Success, (await spectro2.RunFieldCalibrationAsync("708AB")).Status);
            Assert.Equal("708AB", spectro2Sim.TileKey);
            Assert.True(Sent(spectro2Sim, 0xA2));
            // A successful calibration moves ReferenceDate off the Unix epoch, and invalidating it
            // zeroes the 8 bytes at 0x2002 and puts the date back.
            Assert.NotEqual(DateTime.UnixEpoch, spectro2.ReferenceDate);
            Assert.Equal(CommandStatus.Success, (await spectro2.InvalidateFieldCalibrationAsync()).Status);
            Assert.Equal(new byte[8], spectro2Sim.Parameters[0x2002]);
            Assert.Equal(DateTime.UnixEpoch, spectro2.ReferenceDate);
            // Captured so that, after the failed calibration below, the feedback flags can be
            // shown to be back to their earlier values.
            var feedback = (spectro2.HapticFeedbackEnabled, spectro2.RgbFeedbackEnabled);
            spectro2Sim.SpectrumM1 = []; // the tile scans succeed but bring no M1 data
            // The tile scans succeed but bring empty M1 data, so the calibration fails with
            // ErrorScanDelta instead of succeeding.
            Assert.Equal(CommandStatus.ErrorScanDelta, (await spectro2.RunFieldCalibrationAsync("708AB")).Status);
            Assert.Equal(feedback, (spectro2.HapticFeedbackEnabled, spectro2.RgbFeedbackEnabled));

            var usb = new UsbDeviceTypeB(mini3Sim.PortName!, DeviceType.Mini3);
            await ConnectAsync(usb);
            var mini3 = await ReadSettingsAsync(Attach(new Mini3(usb), usb));
            // Tile encodes each value as round(v / scale * 65535); with scale 1, a value of 0.5
            // gives 32767.5, which Math.Round rounds to the even 32768.
            var mini3Tile = Tile(1f, mini3Sim.SpectrumM2);
            Assert.True(mini3.IsTileStringValid(mini3Tile));
            // A tile holding only the version and no spectrum is invalid.
            Assert.False(mini3.IsTileStringValid(Tile(1f)));
            Assert.Equal(CommandStatus.Success, (await mini3.RunFieldCalibrationAsync(mini3Tile)).Status);
            // 0x1105 stores the tile version, and 0x1104 stores the decoded spectrum with index 1
            // at byte offset 4. The 16-bit quantisation error, at most about 1.5e-5 of the scale,
            // fits the 4-decimal comparison.
            Assert.Equal(0x0103UL, BitConverter.ToUInt64(mini3Sim.Parameters[0x1105]));
            Assert.Equal(mini3Sim.SpectrumM2[1], BitConverter.ToSingle(mini3Sim.Parameters[0x1104], 4), 4);
            Assert.NotNull(mini3Sim.FieldCalibrationTime);

            var spectroLDevice = new BluetoothDeviceTypeB(spectroLSim.Address, DeviceType.SpectroL);
            await ConnectAsync(spectroLDevice);
            var spectroL = await ReadSettingsAsync(Attach(new SpectroL(spectroLDevice), spectroLDevice));
            // The single-spectrum Mini3 tile is rejected by SpectroL.
            Assert.Equal(CommandStatus.ErrorInvalidArgument, (await spectroL.RunFieldCalibrationAsync(mini3Tile)).Status);
            // The SpectroL tile carries three spectra, in the order M2, M0, M1, at scale 1.2, so a
            // value of 0.6 encodes as 32768.
            var result = await spectroL.RunFieldCalibrationAsync(Tile(1.2f, spectroLSim.SpectrumM2, spectroLSim.SpectrumM0, spectroLSim.SpectrumM1));
            Assert.Equal(CommandStatus.Success, result.Status);
            // Each key holds 128 bytes, which is room for 32 float32 values, one more than the 31
            // in a spectrum. The index-1 float of 0x1107 matching SpectrumM0 places M0 there.
            Assert.All(new ushort[] { 0x1104, 0x1107, 0x1108 }, key => Assert.Equal(128, spectroLSim.Parameters[key].Length));
            Assert.Equal(spectroLSim.SpectrumM0[1], BitConverter.ToSingle(spectroLSim.Parameters[0x1107], 4), 4);
            Assert.NotNull(spectroLSim.FieldCalibrationTime);
        }
        finally
        {
            spectro2Sim.Unplug();
            mini3Sim.Unplug();
            spectroLSim.Unplug();
        }
    }

    [Fact]
    public async Task DriverErrorPaths()
    {
        var sim = PlugTypeB(DeviceType.Mini3);
        var device = new BluetoothDeviceTypeB(sim.Address, DeviceType.Mini3);
        var mini3 = Attach(new Mini3(device), device);
        try
        {
            // Measuring before ConnectAsync fails with ErrorNotReady rather than throwing.
            Assert.Equal(CommandStatus.ErrorNotReady, (await mini3.MeasureAsync(ScanMode.M2)).Status);

            await ConnectAsync(device);
            await ReadSettingsAsync(mini3);
            // With the simulator's scan status set to 0x02, the measurement fails with
            // ErrorInternal, and a null or empty measurement set are both accepted.
            sim.ScanStatus = 0x02;
            var result = await mini3.MeasureAsync(ScanMode.M2);
            Assert.Equal(CommandStatus.ErrorInternal, result.Status);
            Assert.True(result.Measurements == null || result.Measurements.Count == 0);
            // Mini3 does not support M0.
            Assert.Equal(CommandStatus.ErrorNotSupported, (await mini3.MeasureAsync(ScanMode.M0)).Status);
        }
        finally
        {
            sim.Unplug();
        }
    }
}
