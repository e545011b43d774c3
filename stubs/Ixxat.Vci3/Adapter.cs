// Stand-in for one IXXAT USB-to-CAN adapter behind the VCI 3 .NET API; a device is not rebuilt.
// The adapter has one controller and any number of message channels. While the controller's
// line is started, a frame sent through one channel reaches every other activated channel (the
// sender's own only with SelfReceptionRequest), as stations on one bus would see it. Acceptance
// filters, bus errors and bit timing are not simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Ixxat.Vci3.Bal;
using Ixxat.Vci3.Bal.Can;

namespace Ixxat.Vci3
{
    internal class Adapter : IVciDevice, IBalObject
    {
        public static readonly Adapter Device = new Adapter();

        private readonly List<Channel> channels = new List<Channel>();
        private CanOperatingModes operatingMode = CanOperatingModes.Reset;
        private bool started;

        public string Description { get { return "USB-to-CAN stand-in"; } }
        public object UniqueHardwareId { get { return new Guid(Encoding.ASCII.GetBytes("HW000001").Concat(new byte[8]).ToArray()); } }
        public string[] Equipment { get { return new[] { "CAN" }; } }

        public IBalObject OpenBusAccessLayer()
        {
            return this;
        }

        public object OpenSocket(byte portNumber, Type socketType)
        {
            if (socketType == typeof(ICanControl))
                return new Control(this);
            if (socketType == typeof(ICanChannel))
                return new Channel(this);
            throw new NotSupportedException(socketType.Name);
        }

        public void Dispose()
        {
        }

        public CanLineStatus LineStatus
        {
            get { lock (channels) return new CanLineStatus(operatingMode, started ? 0 : CanCtrlStatus.InInit); }
        }

        public void SetLine(CanOperatingModes mode, bool start)
        {
            lock (channels)
            {
                operatingMode = mode;
                started = start;
            }
        }

        public void Attach(Channel channel, bool attach)
        {
            lock (channels)
            {
                if (attach)
                    channels.Add(channel);
                else
                    channels.Remove(channel);
            }
        }

        public void Transmit(Channel sender, CanMessage message)
        {
            lock (channels)
            {
                if (!started)
                    return;
                foreach (Channel channel in channels)
                {
                    if (channel != sender || message.SelfReceptionRequest)
                        channel.Deliver(message);
                }
            }
        }
    }

    internal class Control : ICanControl
    {
        private readonly Adapter adapter;

        public Control(Adapter adapter)
        {
            this.adapter = adapter;
        }

        public CanLineStatus LineStatus { get { return adapter.LineStatus; } }

        public void InitLine(CanOperatingModes operatingMode, CanBitrate bitrate)
        {
            // In this stub the bitrate argument is ignored. The real controller is initialised at
            // that bit rate.
            adapter.SetLine(operatingMode, false);
        }

        public void StartLine()
        {
            adapter.SetLine(adapter.LineStatus.OperatingMode, true);
        }

        public void StopLine()
        {
            adapter.SetLine(adapter.LineStatus.OperatingMode, false);
        }

        public void ResetLine()
        {
            adapter.SetLine(CanOperatingModes.Reset, false);
        }

        /// <summary>
        /// In this stub the filter calls do nothing, so every frame reaches every activated
        /// channel. The real controller applies them as acceptance filters.
        /// </summary>
        public void SetAccFilter(CanFilter select, uint code, uint mask)
        {
        }

        public void AddFilterIds(CanFilter select, uint code, uint mask)
        {
        }

        public void RemFilterIds(CanFilter select, uint code, uint mask)
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A message channel; it is its own reader and writer, so disposing either closes it.
    /// </summary>
    internal class Channel : ICanChannel, ICanMessageReader, ICanMessageWriter
    {
        private readonly Adapter adapter;
        private readonly Queue<CanMessage> received = new Queue<CanMessage>();
        private int receiveFifoSize;
        private bool activated, disposed;
        private AutoResetEvent receiveEvent;

        public Channel(Adapter adapter)
        {
            this.adapter = adapter;
        }

        public ushort Threshold { get; set; }
        public CanLineStatus LineStatus { get { return adapter.LineStatus; } }
        public CanChannelStatus ChannelStatus { get { return new CanChannelStatus(activated); } }

        /// <summary>
        /// In this stub transmitFifoSize and exclusive are ignored. The real channel also sets up a
        /// transmit FIFO of that size.
        /// </summary>
        public void Initialize(ushort receiveFifoSize, ushort transmitFifoSize, bool exclusive)
        {
            this.receiveFifoSize = receiveFifoSize;
            adapter.Attach(this, true);
        }

        public void Activate()
        {
            activated = true;
        }

        public void Deactivate()
        {
            activated = false;
        }

        public ICanMessageReader GetMessageReader()
        {
            return this;
        }

        public ICanMessageWriter GetMessageWriter()
        {
            return this;
        }

        public void AssignEvent(AutoResetEvent autoResetEvent)
        {
            receiveEvent = autoResetEvent;
        }

        public bool ReadMessage(out CanMessage message)
        {
            lock (received)
            {
                if (disposed)
                    throw new ObjectDisposedException(GetType().Name);
                bool waiting = received.Count > 0;
                message = waiting ? received.Dequeue() : default(CanMessage);
                return waiting;
            }
        }

        /// <summary>
        /// In this stub every call returns true, even when the line is stopped and no one gets the
        /// frame. The real writer returns false when its transmit FIFO has no room.
        /// </summary>
        public bool SendMessage(CanMessage message)
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);
            adapter.Transmit(this, message);
            return true;
        }

        /// <summary>Called by the adapter under its lock; a full receive FIFO drops the frame.</summary>
        public void Deliver(CanMessage message)
        {
            lock (received)
            {
                if (!activated || received.Count >= receiveFifoSize)
                    return;
                received.Enqueue(message);
            }
            if (receiveEvent != null)
                receiveEvent.Set();
        }

        public void Dispose()
        {
            adapter.Attach(this, false);
            lock (received)
            {
                disposed = true;
            }
        }
    }
}
