using NordeLix;
using static NordeLix.Tests.BehindTheCheck;

namespace NordeLix.Tests;

public class DeviceScannerTests
{
    /// <summary>A scanner past its licence check: the adapter step that follows the check.</summary>
    private static async Task<DeviceScanner> ReadyScannerAsync()
    {
        var scanner = new DeviceScanner();
        await (Task)Call(scanner, "InitializeAdapterAsync")!;
        Assert.Equal(DeviceScannerState.Idle, scanner.State);
        return scanner;
    }

    [Fact]
    public async Task WithoutLicenceTheScannerRefuses()
    {
        LicenseManager.Deactivate();
        var sim = PlugTypeA(DeviceType.Mini);
        var scanner = new DeviceScanner();
        var events = new List<object>();
        scanner.ScannerCreated += (_, args) => events.Add(args.State);
        scanner.ScannerStarted += (_, args) => events.Add(args);
        scanner.ScanResult += (_, args) => events.Add(args.Device);

        Assert.Equal(DeviceScannerState.ErrorLicense, await scanner.InitializeAsync());
        scanner.Start(300);
        await Task.Delay(500);
        sim.Unplug();

        Assert.Equal(new object[] { DeviceScannerState.ErrorLicense }, events);
        Assert.Null(await scanner.SearchForIdAsync(sim.Address.AsAddressString(), 300));
    }

    [Fact]
    public async Task ScanFindsEachBluetoothInstrumentOnce()
    {
        var sim = PlugTypeA(DeviceType.Pro2);
        var scanner = await ReadyScannerAsync();
        var found = new List<IDeviceCompat>();
        var stopped = new TaskCompletionSource();
        scanner.ScanResult += (_, args) => { lock (found) { found.Add(args.Device); } };
        scanner.ScannerStopped += (_, _) => stopped.TrySetResult();
        try
        {
            scanner.Start(600);
            Assert.Equal(DeviceScannerState.Scanning, scanner.State);
            await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));

            var device = Assert.Single(found, d => d.Id == sim.Address.AsAddressString());
            Assert.Equal(DeviceType.Pro2, device.Type);
            Assert.Equal(InterfaceType.Ble, device.InterfaceType);
            Assert.Equal(-60, device.Rssi); // as the simulated radio advertises
            Assert.Equal(DeviceScannerState.Idle, scanner.State);

            var searched = await scanner.SearchForIdAsync(device.Id, 2000);
            Assert.Equal(device.Id, searched.Id);
            Assert.Null(await scanner.SearchForIdAsync("00:00:00:00:00:01", 300));
        }
        finally
        {
            sim.Unplug();
        }
    }

    [Fact]
    public async Task UsbListingKeepsKnownProducts()
    {
        var known = PlugTypeA(DeviceType.QC);
        var unknown = new Stubs.Simulation.SimulatedTypeAInstrument("other", NewAddress(), DeviceTypeExtensions.NIX_USBD_VID, 0xFFF0);
        unknown.Plug();
        try
        {
            var devices = (await new DeviceScanner().ListUsbDevicesAsync()).ToList();

            var device = Assert.Single(devices);
            Assert.Equal(known.PortName, device.Id);
            Assert.Equal(DeviceType.QC, device.Type);
            Assert.Equal(InterfaceType.UsbCdc, device.InterfaceType);
        }
        finally
        {
            known.Unplug();
            unknown.Unplug();
        }
    }
}
