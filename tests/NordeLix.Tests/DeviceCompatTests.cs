using NordeLix;
using static NordeLix.Tests.BehindTheCheck;

namespace NordeLix.Tests;

public class DeviceCompatTests
{
    [Fact]
    public async Task WithoutLicenceTheDeviceRefuses()
    {
        LicenseManager.Deactivate();
        var sim = PlugTypeA(DeviceType.Mini);
        try
        {
            var device = new DeviceCompat(sim.Address, DeviceType.Mini, -50);
            var disconnected = new TaskCompletionSource<DeviceStatus>();
            device.Disconnected += (_, args) => disconnected.TrySetResult(args.Status);

            Assert.Equal(DeviceStatus.ErrorLicense, await device.ConnectAsync());
            Assert.Equal(DeviceStatus.ErrorLicense, await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal(DeviceState.Disconnected, device.State);
            Assert.Equal(string.Empty, device.SerialNumber);
            Assert.Equal(CommandStatus.ErrorLicense, (await device.MeasureAsync())!.Status);
            Assert.Equal(CommandStatus.ErrorLicense, (await device.RunFieldCalibrationAsync("{}"))!.Status);
            Assert.Equal(CommandStatus.ErrorLicense, (await new DeviceCompat(sim.PortName!, DeviceType.Mini).MeasureAsync(ScanMode.M2))!.Status);
        }
        finally
        {
            sim.Unplug();
        }
    }

    [Fact]
    public void DevicesSortBySignalStrength()
    {
        var weak = new DeviceCompat(1UL, DeviceType.Mini, -80);
        var strong = new DeviceCompat(2UL, DeviceType.Spectro2, -40);
        var usb = new DeviceCompat("/dev/null", DeviceType.QC);
        var unknown = new DeviceCompat(3UL, DeviceType.Mini); // no reading: int.MinValue

        Assert.Equal(new[] { weak, strong, usb }, new[] { usb, strong, weak }.Order());
        Assert.Equal(new[] { unknown, usb }, new[] { usb, unknown }.Order());
        Assert.Equal("00:00:00:00:00:02", strong.Id);
        Assert.Equal(InterfaceType.UsbCdc, usb.InterfaceType);
    }
}
