/*
 * Base driver that gives every device capability a "not supported" default, so a concrete driver
 * overrides only what its hardware offers. Default properties return empty, null, false, NaN or
 * Unknown values. Command methods return already completed tasks with ErrorNotSupported, while
 * ConnectAsync and Disconnect(status) throw instead. The OnInternal* handlers turn internal
 * notifications into the public events, but only when something has changed. For the disconnect
 * handler, the change is a move to Disconnected. For the battery handler, it is a new battery
 * reading, and for the external power handler, a power state that differs from ExtPowerState.
 * CompareTo orders drivers by Rssi.
 */
using System;
using System.Collections.Generic;

using Tasks = System.Threading.Tasks;

namespace NordeLix.Driver {
    /// <summary>
    /// Takes both device roles: the capability surface (IDeviceCompat) and the event surface
    /// (IDeviceCompatEvents). IComparable lets driver lists be sorted by signal strength.
    /// </summary>
    internal class IDriver :
        IDeviceCompat,
        IDeviceCompatEvents,
        IComparable {

        protected const int BATTERY_LEVEL_LOW = 5;
        /// <summary>
        /// Last battery level passed on by OnInternalBatteryStateChanged; it starts as null so the
        /// first real reading always raises an event. Example trace: null then 80 raises 80, a
        /// second 80 is skipped, a null is stored silently, and a later 80 raises again.
        /// </summary>
        private int? LastBattery = null;

        // Informative
        public virtual string Id => String.Empty;
        public virtual int Rssi => int.MinValue;

        // IDeviceBasicInfo
        public virtual DeviceState State => DeviceState.Disconnected;
        public virtual DeviceType Type => DeviceType.Unknown;
        public virtual InterfaceType InterfaceType => InterfaceType.Undefined;
        public virtual string Name => String.Empty;
        public virtual string Note => String.Empty;
        public virtual string SerialNumber => String.Empty;
        /// <summary>
        /// Each read builds a fresh DeviceVersion from an empty string, so the three version
        /// properties never share an instance.
        /// </summary>
        public virtual DeviceVersion FirmwareVersion => new DeviceVersion(String.Empty);
        public virtual DeviceVersion HardwareVersion => new DeviceVersion(String.Empty);
        public virtual DeviceVersion SoftwareVersion => new DeviceVersion(String.Empty);

        // IDeviceBatteryInfo
        public virtual int? BatteryLevel => null;

        // IDevicePowerInfo
        public virtual bool PowerState => false;
        public virtual bool ExtPowerState => false;

        // IDeviceTemperatureInfo
        public virtual float? ScanTemperature => null;
        public virtual float? ReferenceTemperature => null;
        public virtual DateTime? ReferenceDate => null;

        // IDeviceScanCounter
        public virtual uint? ScanCount => null;

        // IDeviceScanModes
        public virtual string SdkId => LicenseManager.Uuid;
        public virtual IEnumerable<ScanMode> SupportedModes => new List<ScanMode>();
        public virtual bool ProvidesSpectral => false;
        public virtual bool ProvidesDensity => false;
        public virtual IEnumerable<ReferenceWhite> SupportedReferences => new List<ReferenceWhite>();

        // IDeviceCalibrationSupport
        public virtual bool SupportsFieldCalibration => false;
        public virtual bool FieldCalibrationDue => false;
        public virtual bool FieldCalibrationEnabled => false;
        /// <summary>
        /// The setter ignores writes, so without an override the getter always returns NaN.
        /// </summary>
        public virtual double FieldCalibrationMaxDelta { get => double.NaN; set { } }
        public virtual bool SupportsTemperatureCompensation => false;
        public virtual bool TemperatureCompensationEnabled => false;

        // IDeviceFeedbackSupport
        public virtual bool SupportsHapticFeedback => false;
        public virtual bool HapticFeedbackEnabled => false;
        public virtual bool SupportsRgbFeedback => false;
        public virtual bool RgbFeedbackEnabled => false;

        #region Informative
        /// <summary>
        /// A positive result means this driver's Rssi is higher. For example, -50 against -70 gives
        /// 20, so in an ascending sort this driver comes after the weaker one.
        /// </summary>
        public virtual int CompareTo(object other) {
            return Rssi - (other as IDeviceCompat).Rssi;
        }
        #endregion Informative

        #region IDeviceBasicInfo
        /// <summary>
        /// Throws instead of returning a status, so every driver that can connect must override
        /// this.
        /// </summary>
        public virtual Tasks.Task<DeviceStatus> ConnectAsync() {
            throw new NotSupportedException("IDriver/Cannot directly call ConnectAsync() on driver");
        }

        /// <summary>
        /// Convenience overload that passes DeviceStatus.Success; derived drivers override only the
        /// overload that takes a status.
        /// </summary>
        public void Disconnect() {
            Disconnect(DeviceStatus.Success);
        }

        public virtual void Disconnect(DeviceStatus status) {
            throw new NotSupportedException("IDriver/Cannot call Disconnect() on base IDriver");
        }
        #endregion IDeviceBasicInfo

        #region IDeviceCalibrationSupport
        /// <summary>
        /// This and the other command defaults complete at once with ErrorNotSupported and a null
        /// payload, so callers can await any capability without first checking the Supports* flags.
        /// </summary>
        public virtual Tasks.Task<DeviceResult> InvalidateFieldCalibrationAsync() {
            return Tasks.Task.FromResult(new DeviceResult(CommandStatus.ErrorNotSupported, null));
        }

        /// <summary>
        /// The base answers false for any input, null included, so no tile string counts as valid.
        /// </summary>
        public virtual bool? IsTileStringValid(string tileString) {
            return false;
        }

        public virtual Tasks.Task<DeviceResult> RunFieldCalibrationAsync(string tileString) {
            return Tasks.Task.FromResult(new DeviceResult(CommandStatus.ErrorNotSupported, null));
        }

        public virtual Tasks.Task<DeviceResult> SetFieldCalibrationEnabledAsync(bool enabled) {
            return Tasks.Task.FromResult(new DeviceResult(CommandStatus.ErrorNotSupported, null));
        }

        public virtual Tasks.Task<DeviceResult> SetTemperatureCompensationEnabledAsync(bool enabled) {
            return Tasks.Task.FromResult(new DeviceResult(CommandStatus.ErrorNotSupported, null));
        }
        #endregion IDeviceCalibrationSupport

        #region IDeviceFeedbackSupport
        public virtual Tasks.Task<DeviceResult> LedTestAsync() {
            return Tasks.Task.FromResult(new DeviceResult(CommandStatus.ErrorNotSupported, null));
        }

        public virtual Tasks.Task<DeviceResult> SetHapticFeedbackEnabledAsync(bool enabled) {
            return Tasks.Task.FromResult(new DeviceResult(CommandStatus.ErrorNotSupported, null));
        }

        public virtual Tasks.Task<DeviceResult> SetRgbFeedbackEnabledAsync(bool enabled) {
            return Tasks.Task.FromResult(new DeviceResult(CommandStatus.ErrorNotSupported, null));
        }
        #endregion IDeviceFeedbackSupport

        #region IDeviceScanModes
        /// <summary>
        /// The params array allows zero or more modes; the base ignores them and reports not
        /// supported.
        /// </summary>
        public virtual Tasks.Task<DeviceResult> MeasureAsync(params ScanMode[] modes) {
            return Tasks.Task.FromResult(new DeviceResult(CommandStatus.ErrorNotSupported, null));
        }
        #endregion IDeviceScanModes

        #region IDeviceCompatEvents
        /// <summary>
        /// The public events raised on behalf of the driver; they fire only from the handlers below
        /// or, for Connected, from OnConnected.
        /// </summary>
        public event EventHandler Connected;
        public event EventHandler<DeviceStatusArgs> Disconnected;
        public event EventHandler<BatteryStateEventArgs> BatteryStateChanged;
        public event EventHandler<ExtPowerStateEventArgs> ExtPowerStateChanged;

        /// <summary>
        /// Protected so that a derived driver raises Connected itself once its connection sequence
        /// succeeds.
        /// </summary>
        protected void OnConnected() {
            Connected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only the move into Disconnected is passed on, carrying the status from the internal
        /// event; every other state change is dropped here.
        /// </summary>
        public virtual void OnInternalStateChanged(object sender, InternalStateChangeEventArgs args) {
            if (args.NewState == DeviceState.Disconnected) {
                Disconnected?.Invoke(this, new DeviceStatusArgs(args.Status));
                return;
            }
        }

        /// <summary>
        /// The incoming args are ignored; the level is read again from BatteryLevel and compared
        /// with LastBattery. A change to null is stored but raises no event, because the event
        /// needs an int.
        /// </summary>
        public virtual void OnInternalBatteryStateChanged(object sender, BatteryStateEventArgs args) {
            var batteryLevel = BatteryLevel;
            if (batteryLevel == LastBattery) {
                return;
            }
            LastBattery = batteryLevel;
            if (batteryLevel != null) {
                BatteryStateChanged?.Invoke(this, new BatteryStateEventArgs((int) batteryLevel));
            }
        }

        /// <summary>
        /// Drops the event when its new state equals the current ExtPowerState. With the base value
        /// of false, only changes to true are passed on.
        /// </summary>
        public virtual void OnInternalExtPowerStateChanged(object sender, ExtPowerStateEventArgs args) {
            if (args.NewState == ExtPowerState) {
                return;
            }
            ExtPowerStateChanged?.Invoke(this, args);
        }
        #endregion IDeviceCompatEvents
    }
}
