using NordeLix;
using NordeLix.Driver;
using Stubs.Simulation;
using Windows.Devices.Bluetooth;
using static NordeLix.Tests.BehindTheCheck;

namespace NordeLix.Tests;

public class TypeATests
{
    private static int[] Raw(ushort[] reading) => [reading[1], reading[3], reading[2]];

    private static CalibrationCoefficients Coefficients(double[][] slot) => new(slot[0], slot[1], slot[2]);

    [Fact]
    public async Task WithoutLicenceTheTransportsRefuse()
    {
        LicenseManager.Deactivate();
        var sim = PlugTypeA(DeviceType.Pro2);
        try
        {
            foreach (IDeviceCommon device in new IDeviceCommon[] { new BluetoothDeviceTypeA(sim.Address, DeviceType.Pro2), new UsbDeviceTypeA(sim.PortName!, DeviceType.Pro2) })
            {
                var changes = new List<InternalStateChangeEventArgs>();
                device.InternalStateChanged += (_, args) => changes.Add(args);

                Assert.Equal(DeviceStatus.ErrorUnauthorized, await device.ConnectAsync());
                Assert.Equal(DeviceState.Disconnected, changes.Last().NewState);
                Assert.Equal(DeviceStatus.ErrorUnauthorized, changes.Last().Status);
            }
        }
        finally
        {
            sim.Unplug();
        }
    }

    [Fact]
    public async Task BluetoothMiniConnectsMeasuresAndDrops()
    {
        var sim = PlugTypeA(DeviceType.Mini);
        var device = new BluetoothDeviceTypeA(sim.Address, DeviceType.Mini);
        await ConnectAsync(device);
        var mini = Attach(new Mini(device), device);

        Assert.Equal("303132333435363738393A3B3C3D3E3F40414243", mini.SerialNumber);
        Assert.Equal("lab 3", mini.Note);
        Assert.Equal(4, mini.FirmwareVersion.Major);
        Assert.Equal(new[] { ReferenceWhite.D50_2, ReferenceWhite.D65_10 }, device.CoefficientMap.Keys.Order());
        Assert.Equal(100, mini.BatteryLevel);

        Assert.Equal(CommandStatus.Success, (await mini.LedTestAsync()).Status);
        Assert.Equal(0, sim.Led);

        var result = await mini.MeasureAsync(ScanMode.M2);
        Assert.Equal(CommandStatus.Success, result.Status);
        var measurement = Assert.Single(result.Measurements).Value;
        Assert.Equal(ScanMode.M2, measurement.Mode);
        Assert.Equal(Coefficients(Calibration0).ApplyToRaw(Raw(sim.LedReading)), measurement.ToColorData(ReferenceWhite.D50_2).Value);

        sim.AmbientReading = [0, 3, 51, 5];
        result = await mini.MeasureAsync(ScanMode.M2);
        Assert.Equal(CommandStatus.ErrorAmbientLight, result.Status);
        Assert.NotNull(result.Measurements[ScanMode.M2].ToColorData());

        int? levelAtEvent = null;
        device.InternalBatteryStateChanged += (_, _) => levelAtEvent = device.BatteryLevel;
        sim.Battery = 150;
        sim.Ready = false;
        await Task.Delay(300);
        Assert.Equal(150, levelAtEvent);
        Assert.False(device.IsReady);

        var powerEvents = new List<bool>();
        mini.ExtPowerStateChanged += (_, args) => powerEvents.Add(args.NewState);
        sim.ExternalPower = true;
        sim.ExternalPower = false;
        await Task.Delay(300);
        Assert.Equal(new[] { true, false }, powerEvents);

        var dropped = new TaskCompletionSource<DeviceStatus>();
        mini.Disconnected += (_, args) => dropped.TrySetResult(args.Status);
        sim.Unplug();
        Assert.Equal(DeviceStatus.ErrorDroppedConnection, await dropped.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(DeviceState.Disconnected, mini.State);
    }

    [Fact]
    public async Task SerialPro2MeasuresBothWhitesWithTemperatureCompensation()
    {
        var sim = PlugTypeA(DeviceType.Pro2);
        sim.FieldTemperature = 3400;
        sim.FirmwareVersion = "F5.0.0"; // newer than 4.2, so not legacy: both slots are read
        var device = new UsbDeviceTypeA(sim.PortName!, DeviceType.Pro2);
        await ConnectAsync(device);
        var pro2 = Attach(new Pro2(device), device);
        try
        {
            Assert.Equal("lab 3", pro2.Note);
            Assert.Equal("S2.1.0", pro2.SoftwareVersion.String);

            await pro2.SetTemperatureCompensationEnabledAsync(false);
            var plain = (await pro2.MeasureAsync(ScanMode.M2)).Measurements[ScanMode.M2];
            Assert.Equal(Coefficients(Calibration0).ApplyToRaw(Raw(sim.LedReading)), plain.ToColorData(ReferenceWhite.D50_2).Value);
            Assert.Equal(Coefficients(Calibration1).ApplyToRaw(Raw(sim.LedReading6500K!)), plain.ToColorData(ReferenceWhite.D65_10).Value);
            Assert.Equal(3400, plain.TScan);

            await pro2.SetTemperatureCompensationEnabledAsync(true);
            var compensated = (await pro2.MeasureAsync(ScanMode.M2)).Measurements[ScanMode.M2];
            Assert.NotEqual(plain.ToColorData(ReferenceWhite.D50_2).Value, compensated.ToColorData(ReferenceWhite.D50_2).Value);
            Assert.True(compensated.TCompEnabled);
        }
        finally
        {
            sim.Unplug();
        }
    }

    [Fact]
    public async Task CharacteristicReadsThatFailGiveNull()
    {
        Guid service = new("bebc4000-c4ba-e4a6-4422-dbb176d3a537"), refused = new("bebc400e-c4ba-e4a6-4422-dbb176d3a537"), failing = new("bebc401a-c4ba-e4a6-4422-dbb176d3a537");
        var peripheral = new SimulatedPeripheral(NewAddress(), "Mini");
        peripheral.Add(service, refused, write: _ => { });
        peripheral.Add(service, failing, read: () => throw new IOException("link lost"));
        peripheral.Plug();
        var device = new BluetoothDeviceTypeA(peripheral.Address, DeviceType.Mini);
        try
        {
            Assert.Equal(DeviceStatus.Success, await BaseConnectAsync<BluetoothDeviceCommon>(device));
            Assert.Null(await CallAsync<byte[]?>(device, "ReadCharacteristicValueAsync", refused, BluetoothCacheMode.Uncached));
            Assert.Null(await CallAsync<byte[]?>(device, "ReadCharacteristicValueAsync", failing, BluetoothCacheMode.Uncached));
        }
        finally
        {
            peripheral.Unplug();
        }
    }

    private static string Tile(string serial, ushort[] d50, ushort[] d65, int scanTemp = 2900) =>
        $"{{\"serial\":\"{serial}\",\"scanTemp\":{scanTemp},\"xD50\":{d50[1]},\"yD50\":{d50[3]},\"zD50\":{d50[2]},\"xD65\":{d65[1]},\"yD65\":{d65[3]},\"zD65\":{d65[2]}}}";

    [Fact]
    public async Task QcFieldCalibrationIsStored()
    {
        var sim = PlugTypeA(DeviceType.QC);
        var device = new BluetoothDeviceTypeA(sim.Address, DeviceType.QC);
        await ConnectAsync(device);
        var qc = Attach(new QC(device), device);
        try
        {
            Assert.True(qc.IsTileStringValid("") != true);
            var foreign = Tile("0000", sim.LedReading, sim.LedReading6500K!);
            Assert.False(qc.IsTileStringValid(foreign));
            Assert.Equal(CommandStatus.ErrorInvalidArgument, (await qc.RunFieldCalibrationAsync(foreign)).Status);
            Assert.True(QC.CalibrationRecord.LoadForDevice(device).IsExpired());

            var result = await qc.RunFieldCalibrationAsync(Tile(qc.SerialNumber, sim.LedReading, sim.LedReading6500K!));
            Assert.Equal(CommandStatus.Success, result.Status);
            Assert.Equal(0, result.Measurements[ScanMode.M2].TileDelta!.Value, 6);
            Assert.False(qc.FieldCalibrationDue);
            var stored = QC.CalibrationRecord.LoadForDevice(device);
            Assert.False(stored.IsExpired());
            Assert.Equal(new double[] { 1, 1, 1 }, stored.GainCh1);

            Assert.Equal(CommandStatus.Success, (await qc.InvalidateFieldCalibrationAsync()).Status);
            Assert.True(qc.FieldCalibrationDue);

            // a tile scanned warmer: the record keeps the device's temperature, not the tile's
            Assert.Equal(CommandStatus.Success, (await qc.RunFieldCalibrationAsync(Tile(qc.SerialNumber, sim.LedReading, sim.LedReading6500K!, 3000))).Status);
            Assert.Equal(2900, QC.CalibrationRecord.LoadForDevice(device).ScanTemp);
        }
        finally
        {
            sim.Unplug();
        }
    }

    [Fact]
    public async Task DriverErrorPaths()
    {
        var sim = PlugTypeA(DeviceType.Mini);
        var device = new BluetoothDeviceTypeA(sim.Address, DeviceType.Mini);
        var mini = Attach(new Mini(device), device);
        Assert.Equal(CommandStatus.ErrorNotReady, (await mini.MeasureAsync(ScanMode.M2)).Status);
        Assert.Equal(CommandStatus.ErrorNotReady, (await mini.LedTestAsync()).Status);

        await ConnectAsync(device);
        Assert.Equal(CommandStatus.ErrorNotSupported, (await mini.MeasureAsync(ScanMode.M0)).Status);
        Assert.Equal(CommandStatus.ErrorInvalidArgument, (await mini.MeasureAsync()).Status);
        Assert.Equal(CommandStatus.ErrorNotSupported, (await mini.RunFieldCalibrationAsync("{}")).Status);

        for (int i = 0; i < 10; i++)
        {
            sim.Battery = 20; // the driver averages the last ten readings
        }
        await Task.Delay(300);
        Assert.Equal(0, mini.BatteryLevel);
        Assert.Equal(CommandStatus.ErrorLowPower, (await mini.MeasureAsync(ScanMode.M2)).Status);
        sim.Unplug();
    }
}
