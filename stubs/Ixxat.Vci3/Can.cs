// Stand-in for the CAN part of the IXXAT VCI 3 .NET API (namespace Ixxat.Vci3.Bal.Can), written
// from the calls that CanOverIpSrv makes: the controller and channel interfaces, the message and
// the status values. The simulated adapter behind them is in Adapter.cs.
using System;
using System.Threading;

namespace Ixxat.Vci3.Bal.Can
{
    public interface ICanControl : IDisposable
    {
        CanLineStatus LineStatus { get; }
        void InitLine(CanOperatingModes operatingMode, CanBitrate bitrate);
        void StartLine();
        void StopLine();
        void ResetLine();
        void SetAccFilter(CanFilter select, uint code, uint mask);
        void AddFilterIds(CanFilter select, uint code, uint mask);
        void RemFilterIds(CanFilter select, uint code, uint mask);
    }

    public interface ICanChannel : IDisposable
    {
        CanLineStatus LineStatus { get; }
        CanChannelStatus ChannelStatus { get; }
        void Initialize(ushort receiveFifoSize, ushort transmitFifoSize, bool exclusive);
        void Activate();
        void Deactivate();
        ICanMessageReader GetMessageReader();
        ICanMessageWriter GetMessageWriter();
    }

    public interface ICanMessageReader : IDisposable
    {
        ushort Threshold { get; set; }
        void AssignEvent(AutoResetEvent autoResetEvent);
        /// <summary>False when no message is waiting; ObjectDisposedException once disposed.</summary>
        bool ReadMessage(out CanMessage message);
    }

    public interface ICanMessageWriter : IDisposable
    {
        ushort Threshold { get; set; }
        bool SendMessage(CanMessage message);
    }

    /// <summary>
    /// One CAN frame with up to eight data bytes; an index outside 0..7 throws.
    /// </summary>
    public struct CanMessage
    {
        private ulong data;

        public uint TimeStamp { get; set; }
        public uint Identifier { get; set; }
        public CanMsgFrameType FrameType { get; set; }
        public byte DataLength { get; set; }
        public bool SelfReceptionRequest { get; set; }
        public bool RemoteTransmissionRequest { get; set; }

        public byte this[int index]
        {
            get { return get_Data(index); }
            set { data = (data & ~(0xFFUL << Shift(index))) | ((ulong)value << Shift(index)); }
        }

        public byte get_Data(int index)
        {
            return (byte)(data >> Shift(index));
        }

        public void Clear()
        {
            this = new CanMessage();
        }

        private static int Shift(int index)
        {
            if (index < 0 || index > 7)
                throw new IndexOutOfRangeException();
            return index * 8;
        }
    }

    public struct CanLineStatus
    {
        public CanLineStatus(CanOperatingModes operatingMode, CanCtrlStatus controllerStatus)
        {
            OperatingMode = operatingMode;
            ControllerStatus = controllerStatus;
        }

        public CanOperatingModes OperatingMode { get; }
        public CanCtrlStatus ControllerStatus { get; }
        public bool IsTransmitPending { get { return (ControllerStatus & CanCtrlStatus.TxPending) != 0; } }
        public bool IsBusOff { get { return (ControllerStatus & CanCtrlStatus.BusOff) != 0; } }
    }

    public struct CanChannelStatus
    {
        public CanChannelStatus(bool isActivated)
        {
            IsActivated = isActivated;
        }

        public bool IsActivated { get; }
    }

    public enum CanBitrate
    {
        Cia10KBit, Cia20KBit, Cia50KBit, _100KBit, Cia125KBit, Cia250KBit, Cia500KBit, Cia800KBit, Cia1000KBit
    }

    public enum CanMsgFrameType
    {
        Data, Info, Error
    }

    public enum CanMsgInfoValue
    {
        Start = 1, Stop = 2, Reset = 3
    }

    public enum CanMsgError
    {
        Stuff = 1, Form = 2, Ack = 3, Bit = 4, Crc = 5, Other = 6, Overrun = 7
    }

    /// <summary>Reset (no mode) is what a controller reports after ResetLine.</summary>
    [Flags]
    public enum CanOperatingModes
    {
        Reset = 0, Standard = 1, ErrFrame = 2
    }

    public enum CanFilter
    {
        Std
    }

    [Flags]
    public enum CanCtrlStatus
    {
        TxPending = 1, DataOverrun = 2, ErrLimit = 4, BusOff = 8, InInit = 16
    }
}
