using System.Timers;
using System.IO.Ports;
using System.Diagnostics;
using System.Collections.Concurrent;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;

namespace NordeLix
{
    /// <summary>
    /// internal for the SDK
    /// </summary>
    internal class ComPortDeviceCommon : IDeviceCommon, IInternalDeviceStateEvents
    {
        // Private vars ==============================================================================
        private const string LOG_PREFIX = "ComPortDeviceCommon/";
        private DeviceState _State;
        private readonly DeviceType _Type;
        private SerialPort? Port; // serial port for wired operation
        private DeviceWatcher? Watcher; // disconnect watcher

        // Protected vars=============================================================================
        protected string _Note = string.Empty;
        protected string _SerialNumber = string.Empty;
        protected string _FirmwareVersion = string.Empty;
        protected string _HardwareVersion = string.Empty;
        protected string _SoftwareVersion = string.Empty;
        /// <summary>
        /// With no power data from this device, ExtPowerState reports true.
        /// </summary>
        protected bool _ExtPowerState = true; // assume externally powered

        // Consts ============================================================
        private const uint MAX_RX_BYTE_COUNT = 1024;
        private const int BAUD_RATE = 115200;
        private const int DATA_BITS = 8;
        private const StopBits STOP_BITS = StopBits.One;
        private const Parity PARITY = Parity.None;
        private const bool DTR_ENABLE = true;
        private const bool RTS_ENABLE = true;
        protected const long CONNECTION_TIMEOUT_MS = 1000;
        protected const int IO_TIMEOUT_LONG_MS = 5000;
        protected const int IO_TIMEOUT_SHORT_MS = 50;

        // Protected properties=================================================================
        protected readonly string PortName;

        // Device Base Constructor =============================================================
        public ComPortDeviceCommon(string portName, DeviceType type)
        {
            PortName = portName;
            _Type = type;
        }

        // Device Interface Properties =========================================================
        public DeviceState State => _State;
        /// <summary>
        /// The field is updated before the event fires, so handlers reading State see the new
        /// value.
        /// </summary>
        protected void SetState(DeviceState state, DeviceStatus status = DeviceStatus.Success)
        {
            _State = state;
            InternalStateChanged?.Invoke(this, new InternalStateChangeEventArgs(state, status));
        }

        public DeviceType Type => _Type;
        public string Note => _Note;
        public string SerialNumber => _SerialNumber;
        public DeviceVersion FirmwareVersion => new(_FirmwareVersion);
        public DeviceVersion HardwareVersion => new(_HardwareVersion);
        public DeviceVersion SoftwareVersion => new(_SoftwareVersion);

        // Battery Status
#pragma warning disable CS8603 // Possible null reference return.
        public ConcurrentCircularBuffer<int> BatteryQueue => null;
#pragma warning restore CS8603 // Possible null reference return.
        public int? BatteryLevel => null;

        // External Power
        public bool ExtPowerState => _ExtPowerState;

        // Common internal events
        public event EventHandler<InternalStateChangeEventArgs>? InternalStateChanged;
#pragma warning disable 0067
        public event EventHandler<BatteryStateEventArgs>? InternalBatteryStateChanged;
        public event EventHandler<ExtPowerStateEventArgs>? InternalExtPowerStateChanged;
#pragma warning restore 0067

        // Connection to device management =======================================================
        public virtual Task<DeviceStatus> ConnectAsync()
        {
            // A connect is attempted only from Disconnected, the state before the first connect
            // and after every disconnect.
            if (State == DeviceState.Disconnected)
            {
                // Leftover handles from an earlier attempt are released first so the old watcher
                // and port events stop firing.
                if (Port != null)
                    Close();

                SetState(DeviceState.BusyConnecting);

                try
                {
                    // Open the serial port
                    Port = new SerialPort()
                    {
                        PortName = PortName,
                        BaudRate = BAUD_RATE,
                        DataBits = DATA_BITS,
                        StopBits = STOP_BITS,
                        Parity = PARITY,
                        DtrEnable = DTR_ENABLE,
                        RtsEnable = RTS_ENABLE,
                        ReadTimeout = IO_TIMEOUT_LONG_MS,
                        WriteTimeout = IO_TIMEOUT_SHORT_MS
                    };

                    // Watch for device removal
                    Watcher = DeviceInformation.CreateWatcher(SerialDevice.GetDeviceSelector(PortName));
                    // Removal is watched before the port opens, so an unplug during Open still
                    // leads to Disconnect.
                    Watcher.Removed += OnDeviceRemoved;
                    Watcher.Start();

                    // Attach the port event hooks
                    Port.ErrorReceived += OnErrorReceived;
                    Port.DataReceived += OnDataReceived;

                    // open port
                    Port.Open();

                    SetState(DeviceState.Idle);
                    return Task.FromResult(DeviceStatus.Success);
                }
                catch (IOException) // comm port was dropped, probably cord was unplugged
                {
                    // Disconnect runs Close, which releases the watcher created just above before
                    // the state becomes Disconnected.
                    Disconnect(DeviceStatus.ErrorDroppedConnection);
                    return Task.FromResult(DeviceStatus.ErrorDroppedConnection);
                }
                catch (Exception)
                {
                    Disconnect(DeviceStatus.ErrorInternal);
                    return Task.FromResult(DeviceStatus.ErrorInternal);
                }
            }
            else
            {
                // if in the idle state, its already connected
                if (State == DeviceState.Idle)
                {
                    return Task.FromResult(DeviceStatus.Success);
                }

                return Task.FromResult(DeviceStatus.ErrorInternal);
            }
        }

        public virtual Task<byte?> UnlockAsync()
        {
            return null!;
        }

        public void Disconnect(DeviceStatus status = DeviceStatus.Success)
        {
            Close();
            SetState(DeviceState.Disconnected, status);
        }

        private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs args)
        {
            // Events from a port replaced by a newer connect are ignored, so they cannot
            // disconnect the current one.
            if (sender != Port)
            {
                return;
            }

            Disconnect(DeviceStatus.ErrorInternal);
        }

#pragma warning disable CA1822 // Mark members as static
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs args)
#pragma warning restore CA1822 // Mark members as static
        {
            if (sender != Port)
            {
                return;
            }
        }

        private void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            if (sender != Watcher)
            {
                return;
            }
            Disconnect(DeviceStatus.ErrorDroppedConnection);
        }

        /// <summary>
        /// Handlers are removed before Stop and Close so no event from the closing objects triggers
        /// a second Disconnect. Exceptions are swallowed, and Port and Watcher still end up null
        /// only if nothing threw first.
        /// </summary>
        private void Close()
        {
            try
            {
                if (Port != null)
                {
                    Port.ErrorReceived -= OnErrorReceived;
                    Port.DataReceived -= OnDataReceived;
                }
                if (Watcher != null)
                {
                    Watcher.Removed -= OnDeviceRemoved;
                }
                Watcher?.Stop();
                Watcher = null;
                Port?.Close();
                Port = null;
            }
            catch (Exception)
            {
            }
        }

        protected async Task<bool> WriteBufferAsync(byte[] txBytes, bool clearBusy = true)
        {
            if (Port == null)
            {
                return false;
            }

            // Writes are refused unless Idle. This also blocks writes during connecting or after
            // disconnect.
            if (State != DeviceState.Idle)
            {
                return false;
            }

            if (txBytes.Length == 0)
            {
                return false;
            }

            Debug.WriteLine($"{LOG_PREFIX} Tx: {BitConverter.ToString(txBytes)}"); // log the tx bytes for debug purposes

            // The state turns BusyDataTransfer at once, in one step with the Idle check, so a
            // second concurrent call sees non-Idle and returns false.
            if (Interlocked.CompareExchange(ref _State, DeviceState.BusyDataTransfer, DeviceState.Idle) != DeviceState.Idle)
            {
                return false;
            }

            return await Task.Run(() =>
                {
                    SetState(DeviceState.BusyDataTransfer);
                    try
                    {
                        Port.Write(txBytes, 0, txBytes.Length);
                        var nextState = clearBusy ? DeviceState.Idle : DeviceState.BusyRunningCommand;
                        SetState(nextState);
                        return true;
                    }
                    catch (TimeoutException)
                    {
                        // A write timeout keeps the port open. The state returns to Idle, as
                        // nothing was sent to wait for, and ErrorTimeout is reported.
                        SetState(DeviceState.Idle, DeviceStatus.ErrorTimeout);
                        return false;
                    }
                    catch (Exception)
                    {
                        // Any other write failure closes the port and moves to Disconnected.
                        Disconnect(DeviceStatus.ErrorInternal);
                        return false;
                    }
                }
            );
        }

        protected async Task<byte[]> WriteBufferWithResponseAsync(byte[] txBytes, uint? knownResponseLength = null)
        {
            // Continuations run asynchronously so the caller resuming after the await never runs
            // inline on the serial or timer thread that completed the source.
            var completionSource = new TaskCompletionSource<DeviceStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            var mergedBytes = new List<byte>();
            var requestedReadCount = knownResponseLength ?? MAX_RX_BYTE_COUNT;

            // With no known length the short timeout acts as an end-of-reply gap. With a known
            // length the long timeout is the limit for the whole reply. Unknown-length replies are
            // capped by MAX_RX_BYTE_COUNT (1024).
            var timeout = knownResponseLength == null ? IO_TIMEOUT_SHORT_MS : IO_TIMEOUT_LONG_MS;
            var timer = new System.Timers.Timer(timeout);

            void StopWaiting(in DeviceStatus status)
            {
                timer.Stop();
                if (Port != null)
                {
                    Port.DataReceived -= OnDataReceived;
                }
                if (timer != null)
                {
                    timer.Elapsed -= Timer_Elapsed;
                }
                // TrySetResult lets the timer and data handlers race safely. Whichever finishes
                // second does nothing.
                completionSource.TrySetResult(status);
            }

            void OnDataReceived(object sender, SerialDataReceivedEventArgs args)
            {
                if (sender != Port)
                {
                    return;
                }
                if (Port != null)
                {
                    // BytesToRead is sampled once, so each event appends only what had arrived by
                    // then. Later bytes raise a further event.
                    var bytesAvailable = Port.BytesToRead;
                    var data = new byte[bytesAvailable];

                    Debug.WriteLine($"{LOG_PREFIX}Reading {bytesAvailable} bytes...");
                    var readCount = 0;
                    try
                    {
                        readCount = Port.Read(data, 0, bytesAvailable);
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine($"{LOG_PREFIX}Exception reading serial data: {e}");
                    }
                    Debug.WriteLine($"{LOG_PREFIX}Rx: {BitConverter.ToString(data, 0, readCount)}");
                    // Only the bytes Read actually filled are kept; a Read that threw adds none.
                    // The lock keeps the timer thread from reading the list meanwhile.
                    lock (mergedBytes)
                    {
                        mergedBytes.AddRange(data.Take(readCount));
                        Debug.WriteLine($"{LOG_PREFIX}Created merged buffer with {mergedBytes.Count} bytes total...");


                        // Completion needs an exact match. A burst that skips past the requested count
                        // never matches, so the wait ends only when the timer fires, with ErrorTimeout
                        // if the length was known.
                        if (mergedBytes.Count == requestedReadCount)
                        {
                            Debug.WriteLine($"{LOG_PREFIX}Merged buffer has {mergedBytes.Count} bytes already, complete...");
                            StopWaiting(DeviceStatus.Success);
                        }
                        else if (knownResponseLength == null && !completionSource.Task.IsCompleted)
                        {
                            // The end-of-reply gap counts from the last bytes received.
                            timer.Stop();
                            timer.Start();
                        }
                    }
                }
            }

            void Timer_Elapsed(object sender, ElapsedEventArgs e)
            {
                var status = DeviceStatus.ErrorTimeout;

                // If we did not have to know the response length ahead of time, just assume what we
                // have is complete unless we got zero bytes.  In that case its a timeout error.
                lock (mergedBytes)
                {
                    if (knownResponseLength == null)
                    {
                        if (mergedBytes.Count > 0)
                        {
                            Debug.WriteLine($"{LOG_PREFIX}Did not know response length, but got something.");
                            status = DeviceStatus.Success;
                        }
                    }

                    StopWaiting(status);
                }
            }

            // Handlers are attached before the write so bytes arriving right after Port.Write are
            // not missed. The timer starts only after a successful write.
            timer.Elapsed += Timer_Elapsed;
            if (Port != null)
            {
                Port.DataReceived += OnDataReceived;
            }

            // clearBusy false leaves the state BusyRunningCommand after the write, so no other
            // WriteBufferAsync call (which needs Idle) can interleave until this reply completes.
            var written = await WriteBufferAsync(txBytes, clearBusy: false); // NOTE: clearBusy is false
            if (written)
            {
                timer.Start();
            }
            else
            {
                Debug.WriteLine($"{LOG_PREFIX}Problem starting read...");
                StopWaiting(DeviceStatus.ErrorInternal);
            }

            var status = await completionSource.Task;

            // After this call's own write, this sets Idle, even after a failed reply, so the next
            // command can be sent, unless the device disconnected meanwhile. It also reports the
            // final status through InternalStateChanged. A write that was refused or failed left
            // the state to its owner or to WriteBufferAsync.
            if (written && State != DeviceState.Disconnected)
            {
                SetState(DeviceState.Idle, status);
            }

            // Any non-success status returns an empty array, so partial data is dropped and
            // callers cannot tell a timeout from an empty reply by the bytes alone.
            lock (mergedBytes)
            {
                return status == DeviceStatus.Success ? mergedBytes.ToArray() : Array.Empty<byte>();
            }
        }
    }
}
