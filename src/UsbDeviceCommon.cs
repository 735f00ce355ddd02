/*
 * Drives a serial device over the Windows serial API through a small state machine: ConnectAsync
 * moves from Disconnected through BusyConnecting to Idle after locating the port, opening it,
 * setting line parameters and starting a removal watcher. Every state change goes through
 * SetState, which raises InternalStateChanged with a status. The protected write helpers run only
 * from Idle and mark the device busy during a transfer. A port error, removal of the matching
 * device or an I/O exception ends in Disconnect, which detaches the handlers, releases the watcher
 * and port, and reports Disconnected.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;
using Windows.Foundation;

namespace NordeLix
{
	/// <summary>
	/// The second argument being true makes any reference to this class a compile error rather than
	/// a warning.
	/// </summary>
	[Obsolete("UsbDeviceCommon should not be used. Use ComPortDeviceCommon instead.", true)]
	internal class UsbDeviceCommon : IDeviceCommon, IInternalDeviceStateEvents
	{
		private const string LOG_PREFIX = "UsbDeviceCommon/";

		/// <summary>
		/// Upper bound on the bytes requested in one read when the caller gives no response length.
		/// </summary>
		private const uint MAX_RX_BYTE_COUNT = 1024;
		private const uint BAUD_RATE = 115200;
		private const ushort DATA_BITS = 8;
		private const SerialStopBitCount STOP_BITS = SerialStopBitCount.One;
		private const SerialParity PARITY = SerialParity.None;
		private const bool DTR_ENABLE = true;
		private const bool RTS_ENABLE = true;

		/// <summary>
		/// The connection timeout bounds opening the port. The long I/O timeout applies to reads of
		/// a known length, and the short one applies to writes and open-ended reads.
		/// </summary>
		protected const long CONNECTION_TIMEOUT_MS = 1000;
		protected const long IO_TIMEOUT_LONG_MS = 5000;
		protected const long IO_TIMEOUT_SHORT_MS = 50;

		private DeviceState _State;
		private readonly DeviceType _Type;

		protected readonly string PortName;
		private string NativeDeviceId;
		private SerialDevice NativeDevice;
		private DeviceWatcher Watcher;

		protected string _Note = string.Empty;
		protected string _SerialNumber = string.Empty;
		protected string _FirmwareVersion = string.Empty;
		protected string _HardwareVersion = string.Empty;
		protected string _SoftwareVersion = string.Empty;

		protected bool _ExtPowerState = true;

		public UsbDeviceCommon(string portName, DeviceType type)
		{
			PortName = portName;
			_Type = type;
		}

		public DeviceState State => _State;
		protected void SetState(DeviceState state, DeviceStatus status = DeviceStatus.Success)
		{
			_State = state;
			InternalStateChanged?.Invoke(this, new InternalStateChangeEventArgs(state, status));
		}

		public DeviceType Type => _Type;

		public string Note => _Note;

		public string SerialNumber => _SerialNumber;

		public DeviceVersion FirmwareVersion => new DeviceVersion(_FirmwareVersion);

		public DeviceVersion HardwareVersion => new DeviceVersion(_HardwareVersion);

		public DeviceVersion SoftwareVersion => new DeviceVersion(_SoftwareVersion);

		public ConcurrentCircularBuffer<int> BatteryQueue => null;

		public int? BatteryLevel => null;

		public bool ExtPowerState => _ExtPowerState;

		public event EventHandler<InternalStateChangeEventArgs> InternalStateChanged;
		public event EventHandler<BatteryStateEventArgs> InternalBatteryStateChanged;
		public event EventHandler<ExtPowerStateEventArgs> InternalExtPowerStateChanged;

		public virtual async Task<DeviceStatus> ConnectAsync()
		{
			// Connecting a device that is already Idle succeeds without work. Any busy state is
			// refused, so only Disconnected goes on.
			switch (State)
			{
				case DeviceState.Disconnected:
					break;
				case DeviceState.Idle:
					return DeviceStatus.Success;
				default:
					return DeviceStatus.ErrorInternal;
			}

			SetState(DeviceState.BusyConnecting);

			// Only the first device that matches the port name is used.
			var deviceCollection = await DeviceInformation.FindAllAsync(SerialDevice.GetDeviceSelector(PortName));
			if (deviceCollection.Count == 0)
			{
				Disconnect(DeviceStatus.ErrorDroppedConnection);
				return DeviceStatus.ErrorDroppedConnection;
			}

			NativeDeviceId = deviceCollection[0].Id;

			// The timeout helper yields null when opening fails or does not finish within
			// CONNECTION_TIMEOUT_MS. The null check below turns that into a dropped connection.
			NativeDevice = await WindowsUtils.AsyncOperationWithTimeout(SerialDevice.FromIdAsync(NativeDeviceId), TimeSpan.FromMilliseconds(CONNECTION_TIMEOUT_MS));
			if (NativeDevice is null)
			{
				Disconnect(DeviceStatus.ErrorDroppedConnection);
				return DeviceStatus.ErrorDroppedConnection;
			}

			// The watcher matches every device with this vendor and product id, and
			// OnDeviceRemoved narrows it to this device by NativeDeviceId.
			Watcher = DeviceInformation.CreateWatcher(SerialDevice.GetDeviceSelectorFromUsbVidPid(
				NativeDevice.UsbVendorId, NativeDevice.UsbProductId));
			Watcher.Removed += OnDeviceRemoved;
			Watcher.Start();

			NativeDevice.ErrorReceived += OnErrorReceived;

			NativeDevice.BaudRate = BAUD_RATE;
			NativeDevice.DataBits = DATA_BITS;
			NativeDevice.StopBits = STOP_BITS;
			NativeDevice.Parity = PARITY;
			NativeDevice.IsDataTerminalReadyEnabled = DTR_ENABLE;
			NativeDevice.IsRequestToSendEnabled = RTS_ENABLE;
			NativeDevice.ReadTimeout = TimeSpan.FromMilliseconds(IO_TIMEOUT_LONG_MS);
			NativeDevice.WriteTimeout = TimeSpan.FromMilliseconds(IO_TIMEOUT_SHORT_MS);

			SetState(DeviceState.Idle);

			return DeviceStatus.Success;
		}

		public virtual Task<byte?> UnlockAsync()
		{
			return null;
		}

		public void Disconnect(DeviceStatus status = DeviceStatus.Success)
		{
			// Handlers are detached before the watcher is stopped and the port is disposed, so
			// these objects no longer call back into this instance.
			if (NativeDevice != null)
			{
				NativeDevice.ErrorReceived -= OnErrorReceived;
			}
			if (Watcher != null)
			{
				Watcher.Removed -= OnDeviceRemoved;
			}

			Watcher?.Stop();
			Watcher = null;

			NativeDevice?.Dispose();
			NativeDevice = null;

			SetState(DeviceState.Disconnected, status);
		}

		private void OnErrorReceived(SerialDevice sender, ErrorReceivedEventArgs args)
		{
			// Events from a port that an earlier Disconnect already released or replaced are
			// ignored.
			if (sender != NativeDevice) return;

			Disconnect(DeviceStatus.ErrorInternal);
		}

		private void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate args)
		{
			if (sender != Watcher) return;

			if (args.Id != NativeDeviceId) return;

			Disconnect(DeviceStatus.ErrorDroppedConnection);
		}

		protected async Task<bool> WriteBufferAsync(byte[] txBytes, bool clearBusy = true)
		{
			if (NativeDevice is null) return false;

			if (State != DeviceState.Idle) return false;
			var txLen = txBytes.Length;
			if (txLen == 0) return false;
			SetState(DeviceState.BusyDataTransfer);

			try
			{
				var writtenByteCount = await NativeDevice.OutputStream.WriteAsync(txBytes.AsBuffer());

				// With clearBusy false the device stays BusyRunningCommand, so the caller can read
				// the reply before it returns to Idle. A short write, such as 3 of 4 bytes, still
				// sets the new state but reports ErrorInternal and returns false.
				var state = clearBusy ? DeviceState.Idle : DeviceState.BusyRunningCommand;
				var status = (writtenByteCount == txLen) ? DeviceStatus.Success : DeviceStatus.ErrorInternal;
				SetState(state, status);
				return (status == DeviceStatus.Success);
			}
			catch (Exception)
			{
				Disconnect(DeviceStatus.ErrorInternal);
				return false;
			}
		}

		protected async Task<byte[]> WriteBufferWithResponseAsync(byte[] txBytes, uint? knownResponseLength = null)
		{
			if (NativeDevice is null) return Array.Empty<byte>();

			if (State != DeviceState.Idle) return Array.Empty<byte>();

			var dataReader = new Windows.Storage.Streams.DataReader(NativeDevice.InputStream);
			var responseLength = knownResponseLength ?? MAX_RX_BYTE_COUNT;

			// For an unknown length, Partial lets LoadAsync return as soon as any bytes arrive, up
			// to 1024, within 50 ms. For a known length, None waits for all of the bytes for up to
			// 5000 ms.
			var timeout = knownResponseLength is null ? TimeSpan.FromMilliseconds(IO_TIMEOUT_SHORT_MS) : TimeSpan.FromMilliseconds(IO_TIMEOUT_LONG_MS);
			dataReader.InputStreamOptions = knownResponseLength is null
				? Windows.Storage.Streams.InputStreamOptions.Partial
				: Windows.Storage.Streams.InputStreamOptions.None;

			try
			{
				NativeDevice.ReadTimeout = timeout;
			}
			catch (Exception)
			{
				Disconnect(DeviceStatus.ErrorInternal);
				return Array.Empty<byte>();
			}

			// The load is started before the write, so the read is already pending when the reply
			// arrives.
			var loadTask = dataReader.LoadAsync(responseLength);
			var retTask = WriteBufferAsync(txBytes, false);
			if (!await retTask)
			{
				// The write failed but the port may still be open, so the state returns to Idle
				// to allow a retry, unless the failed write already disconnected the device.
				if (State != DeviceState.Disconnected)
				{
					SetState(DeviceState.Idle, DeviceStatus.ErrorInternal);
				}
				dataReader.Dispose();
				return Array.Empty<byte>();
			}

			try
			{
				var readByteCount = await loadTask;
				DeviceStatus status;
				byte[] ret;
				// Zero bytes means nothing arrived before the read timeout. With a known length of
				// 16, receiving 10 bytes gives ErrorInternal and an empty array.
				if (0 == readByteCount)
				{
					status = DeviceStatus.ErrorTimeout;
					ret = Array.Empty<byte>();
				}
				else if (knownResponseLength.HasValue && (readByteCount != knownResponseLength.Value))
				{
					status = DeviceStatus.ErrorInternal;
					ret = Array.Empty<byte>();
				}
				else
				{
					status = DeviceStatus.Success;
					ret = new byte[dataReader.UnconsumedBufferLength];
					dataReader.ReadBytes(ret);
				}

				SetState(DeviceState.Idle, status);
				return ret;
			}
			catch (Exception)
			{
				Disconnect(DeviceStatus.ErrorInternal);
				return Array.Empty<byte>();
			}
		}
	}
}
