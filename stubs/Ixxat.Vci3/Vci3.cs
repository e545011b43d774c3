// Stand-in for the device part of the IXXAT VCI 3 .NET API (namespaces Ixxat.Vci3 and
// Ixxat.Vci3.Bal), written from the calls that CanOverIpSrv makes. It lists one simulated
// USB-to-CAN adapter (Adapter.cs); no real device is reached.
using System;
using System.Collections;
using Ixxat.Vci3.Bal;

namespace Ixxat.Vci3
{
    public static class VciServer
    {
        public static IVciDeviceManager GetDeviceManager()
        {
            return new DeviceManager();
        }
    }

    public interface IVciDeviceManager : IDisposable
    {
        IVciDeviceList GetDeviceList();
    }

    public interface IVciDeviceList : IEnumerable, IDisposable
    {
    }

    public interface IVciDevice
    {
        string Description { get; }
        object UniqueHardwareId { get; }
        string[] Equipment { get; }
        IBalObject OpenBusAccessLayer();
    }

    internal class DeviceManager : IVciDeviceManager
    {
        public IVciDeviceList GetDeviceList()
        {
            return new DeviceList();
        }

        public void Dispose()
        {
        }
    }

    internal class DeviceList : IVciDeviceList
    {
        public IEnumerator GetEnumerator()
        {
            return new IVciDevice[] { Adapter.Device }.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}

namespace Ixxat.Vci3.Bal
{
    /// <summary>
    /// Bus access layer: opens the adapter's controller (ICanControl) or a new message channel
    /// (ICanChannel). Sockets stay usable after it is disposed.
    /// </summary>
    public interface IBalObject : IDisposable
    {
        object OpenSocket(byte portNumber, Type socketType);
    }
}
