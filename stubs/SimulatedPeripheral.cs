// Stand-in for the radio side of a Bluetooth LE instrument: what the Windows Runtime stand-in finds, reads, writes and hears from.
using System.Collections.Concurrent;
using Windows.Devices.Bluetooth;

namespace Stubs.Simulation;

/// <summary>
/// A Bluetooth LE peripheral with a GATT table of handlers. While plugged in it advertises its local name
/// and BluetoothLEDevice.FromBluetoothAddressAsync finds it; unplugged, its connections drop.
/// </summary>
public class SimulatedPeripheral(ulong address, string localName)
{
    internal static readonly ConcurrentDictionary<ulong, SimulatedPeripheral> Plugged = new();

    internal readonly List<GattEntry> Table = [];
    private readonly List<BluetoothLEDevice> clients = [];
    private Task events = Task.CompletedTask;

    public ulong Address => address;

    public string LocalName => localName;

    public short RawSignalStrengthInDBm => -60;

    public bool IsPlugged => Plugged.TryGetValue(address, out var peripheral) && peripheral == this;

    /// <summary>Adds a characteristic: readable with a read handler, writable with a write handler, notifying with notify.</summary>
    public void Add(Guid service, Guid uuid, Func<byte[]>? read = null, Action<byte[]>? write = null, bool notify = false)
    {
        this.Table.Add(new GattEntry(service, uuid, read, write, notify));
    }

    public void Plug()
    {
        Plugged[address] = this;
    }

    public void Unplug()
    {
        Plugged.TryRemove(new(address, this));
        lock (this.clients)
        {
            this.clients.ForEach(client => client.SetConnectionStatus(BluetoothConnectionStatus.Disconnected));
        }
    }

    /// <summary>Sends a value to every connected client that subscribed to the characteristic, in order, off the caller's thread.</summary>
    public void Notify(Guid uuid, byte[] value)
    {
        lock (this.clients)
        {
            foreach (var characteristic in this.clients.SelectMany(client => client.Characteristics))
            {
                if (characteristic.Uuid == uuid && characteristic.Notifying && this.IsPlugged)
                {
                    this.Enqueue(() => characteristic.RaiseValueChanged(value));
                }
            }
        }
    }

    internal BluetoothLEDevice Attach(BluetoothLEDevice client)
    {
        lock (this.clients)
        {
            this.clients.Add(client);
        }
        return client;
    }

    internal void Detach(BluetoothLEDevice client)
    {
        lock (this.clients)
        {
            this.clients.Remove(client);
        }
    }

    internal void Enqueue(Action raise)
    {
        lock (this.clients)
        {
            this.events = this.events.ContinueWith(_ => raise(), TaskScheduler.Default);
        }
    }
}

internal sealed record GattEntry(Guid Service, Guid Uuid, Func<byte[]>? Read, Action<byte[]>? Write, bool Notify);
