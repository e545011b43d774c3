using System;
using System.IO;
using System.Linq;
using System.Timers;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using Ixxat.Vci3;
using Ixxat.Vci3.Bal;
using Ixxat.Vci3.Bal.Can;
using CANStack;
using Tcp_server_queue;

namespace CANStack
{
    public class SDOhandler
    {
        //-------SDO_Handling--------
        public const int SDO_CONFIRMED = 0;
        /// <summary>
        /// Result codes of the three transfer methods; SDO_Handling_Data turns them into the sdo_*
        /// flags, and only SDO_Handling_Data itself yields SDO_GENERAL_ERROR, for a node id outside
        /// Client_mux or an unknown mode.
        /// </summary>
        public const int SDO_ABORTED = 1;
        public const int SDO_TIMEOUT = 2;
        public const int SDO_GENERAL_ERROR = 3;

        /// <summary>
        /// First byte of an abort frame; SDOReceive and the receive thread test for it, and the
        /// abort code is then rebuilt little-endian from bytes 4 to 7, so bytes 0x11 0x22 0x33 0x44
        /// give 0x44332211.
        /// </summary>
        private const byte SDO_ABORT = 0x80;

        // EXPEDITED UPLOAD
        private const byte SDO_EXP_UPLOAD_CONFIRM = 0x41;

        // SEGMENTED UPLOAD
        private const byte SDO_EXP_UPLOAD_GOAHEAD = 0x00;
        /// <summary>
        /// Segment responses whose first byte is 0x00 or 0x10 leave SDOState in
        /// SDO_STATE_EXP_UPLOAD, which keeps the segment loop of SDOUpload asking for more.
        /// </summary>
        private const byte SDO_EXP_UPLOAD_GOAHEAD_GO = 0x10;
        /// <summary>
        /// Bit 0 of a segment response's first byte; SDOReceive treats any remaining frame with
        /// this bit set as the last segment, and SDOUpload leaves its loop on it.
        /// </summary>
        private const byte SDO_EXP_UPLOAD_STOP = 0x01;
        private const byte SDO_EXP_UPLOAD_STOP_END = 0x11;

        private const byte SDO_CONFIRM_MASK = 0xE2;

        // EXPEDITED DOWNLOAD
        private const byte SDO_EXP_DOWLOAD_CONFIRM = 0x60;

        /// <summary>
        /// 0x40 is the first byte of the upload request SDOUpload sends; a response starting with
        /// 0x4B, 0x4F or 0x43 is taken by SDOReceive as a finished one-frame transfer and moves
        /// SDOState to confirmed.
        /// </summary>
        private const byte SDO_UPLOAD_REQUEST = 0x40;
        private const byte SDO_UPLOAD_REQUEST_INT = 0x4B;
        private const byte SDO_UPLOAD_REQUEST_8INT = 0x4F;
        private const byte SDO_UPLOAD_REQUEST_32INT = 0x43;

        private const byte SDO_EXP_DOWLOAD_REQUEST = 0x2B;
        /// <summary>
        /// 0x21 opens a segmented download whose first frame carries the length in bytes 4 to 7;
        /// SDO_Handling_Data picks the one-frame command bytes below from the decoded data length:
        /// 0x2F for one byte, 0x2B for two, 0x23 for four.
        /// </summary>
        private const byte SDO_INIT_DOWLOAD_REQUEST = 0x21;
        private const byte SDO_EXP_DOWN_16INT = 0x2B;
        private const byte SDO_EXP_DOWN_8INT = 0x2F;
        private const byte SDO_EXP_DOWN_32INT = 0x23;

        private const byte SDO_DW_S_CCS = 0x0;
        private const byte SDO_DW_I_CCS = 0x1;
        private const byte SDO_UP_I_CCS = 0x2;
        private const byte SDO_UP_S_CCS = 0x3;
        private const byte SDO_ABT_CCS = 0x4;

        private const byte SDO_UP_S_SCS = 0x0;
        private const byte SDO_DW_S_SCS = 0x1;
        private const byte SDO_UP_I_SCS = 0x2;
        private const byte SDO_DW_I_SCS = 0x3;
        private const byte SDO_ABT_SCS = 0x4;

        /// <summary>
        /// Bit 0x01 marks a download segment as the last one and SDODownload checks it on the
        /// previous command byte; 0x10 is the toggle bit flipped between consecutive segments.
        /// </summary>
        private const byte SDO_SEGMENT_DOWNLOAD_NOT_STILL = 0x01;
        private const byte SDO_SEGMENT_TOGGLE_BIT = 0x10;
        private const byte SDO_SEGMENT_DATA_AVAILABLE = 0x0E;

        /// <summary>
        /// A segment frame carries up to 7 data bytes in bytes 1 to 7, a one-frame transfer up to 4
        /// in bytes 4 to 7; both counts drive the buffer and loop arithmetic below.
        /// </summary>
        private const byte NR_BYTE_SEG = 7;
        private const byte NR_BYTE_SEG_EXP = 4;
        private const byte SDO_BUFF_DATA_LEN = 4;

        /// <summary>
        /// Driver whose device, controller, bit rate and interface number are used to open the
        /// receive socket and to label status lines.
        /// </summary>
        private Tcp_server_queue.CanDriverIxxat canbus;
        /// <summary>
        /// Response channel (COB-ID 0x580 plus node id) and request channel (CanOverIp.COB_ID_SLAVE
        /// plus node id), both replaced by Init_SDOhandler; txChannel.data is the staging buffer
        /// for every request frame, and its COB-ID also names the node in status lines.
        /// </summary>
        public CANchannel rxChannel;
        public CANchannel txChannel;
        /// <summary>
        /// Shared state of the current transfer: each transfer method sets it before sending,
        /// SDOReceive moves it from the response, and SDOReset returns it to ready at the end.
        /// </summary>
        private State SDOState;
        /// <summary>
        /// Total size announced in bytes 4 to 7 of the upload init response; SDO_Handling_Data
        /// copies exactly this many bytes out of buffer_DataReceived.
        /// </summary>
        public int dataSizeUploadSegmented;
        /// <summary>
        /// Manual-reset event set when a response arrives; each transfer resets it right before
        /// sending, since a handle still set from an earlier frame would end the next WaitOne at
        /// once.
        /// </summary>
        private EventWaitHandle wh;
        /// <summary>
        /// Created signalled and reset at the start of every upload or download command.
        /// </summary>
        public EventWaitHandle SDO_network;
        /// <summary>
        /// Wait time in ms for responses; Init_SDOhandler sets 1000, and each command then
        /// overwrites it with its hex timeout field, which also bounds the per-node mutex wait.
        /// </summary>
        private int sdo_timeout_ms;
        /// <summary>
        /// Raw segmented upload data, 7 bytes per segment at offset 7 times the segment number,
        /// sized above the announced length so the last, partly filled segment fits.
        /// </summary>
        public byte[] buffer_DataReceived;

        /// <summary>
        /// Cleared when SDOUpload enters the segment loop and set when it leaves it;
        /// SDO_Handling_Data copies the buffer only when it is set and clears it afterwards.
        /// </summary>
        public bool sdo_segmented_finished;
        /// <summary>
        /// Abort code of the last aborted upload, assembled from response bytes 4 to 7.
        /// </summary>
        public int codeError;
        /// <summary>
        /// Progress timer from RefreshMessageTimerInit; null when no long transfer is being
        /// reported.
        /// </summary>
        public System.Timers.Timer aTimer;
        /// <summary>
        /// Stream the timer's status lines go to; set for downloads above 1000 bytes and for
        /// uploads of index 24561.
        /// </summary>
        public NetworkStream networkStream_global;
        /// <summary>
        /// Divisor of the progress value in SDO_Status_notification: data size over 255 for large
        /// downloads, 8 for 2040 bytes, and announced size over 255 minus one for uploads of index
        /// 24561, 9 for 2550 bytes.
        /// </summary>
        public int datasize_global;
        /// <summary>
        /// CANchannels opened through OpenChannel, which adds at most one per COB-ID; the receive
        /// thread delivers each data frame to the matching entry while holding a lock on this list.
        /// </summary>
        public LinkedList<CANchannel> channelList;
        /// <summary>
        /// Node id text of the current and previous command; when they differ, or channels were
        /// never set up, the d and u paths clear channelList and rerun Init_SDOhandler.
        /// </summary>
        public string number_ID = "";
        public string number_ID_prev = " ";
        /// <summary>
        /// Hex text of the progress timer interval in ms, taken from the optional last command
        /// field and kept for later commands that omit it.
        /// </summary>
        public string refresh_period = " ";
        /// <summary>
        /// Writer and reader of the dedicated channel opened by start_thread_SDO_rx_message;
        /// SDO_Handling_Data passes the writer to every transfer.
        /// </summary>
        public ICanMessageWriter SDO_txChannel;
        public ICanMessageReader SDO_rxChannel;

        private Mutex mut = new Mutex();

        public SDOhandler sdoHandler;

        /// <summary>
        /// Assigned to SDO_rxChannel; the receive thread waits on it for up to cstRxThreadTimeout
        /// ms when no message is waiting.
        /// </summary>
        public AutoResetEvent mRxSDOEvent;
        /// <summary>
        /// Receive thread; SDO_Handling_Data nulls it once it reports Stopped so
        /// start_thread_SDO_rx_message creates a new one.
        /// </summary>
        public Thread SDO_rxThread;
        private ThreadState threadStatus;
        /// <summary>
        /// Channel opened once on the bus access layer; the d and u paths activate it for a
        /// transfer and deactivate it afterwards.
        /// </summary>
        public ICanChannel mCanChn_SDO_thread;
        /// <summary>
        /// Last frame read by the receive thread; SDO_Handling_Data looks at its frame type and
        /// restarts the channel after an error frame.
        /// </summary>
        public CanMessage SDO_canMessage;
        /// <summary>
        /// Loop guard of SDO_ReceiveThreadFunc: true until a thread is started, and set true again
        /// by the thread itself when an exception ends it.
        /// </summary>
        public bool SDO_rx_terminate = true;
        /// <summary>
        /// Count of frames delivered to a matching channel; SDODownload zeroes both, and counterSDO
        /// is the numerator of the progress value.
        /// </summary>
        public float counterSDO = 0;
        public float counterSDO_senddata = 0;

        /// <summary>
        /// Abort code of the most recent abort frame seen by the receive thread, whatever its
        /// COB-ID.
        /// </summary>
        public int codeErrorEmergency;
        /// <summary>
        /// Outcome flags read after SDO_Handling_Data returns; the mapping of result codes onto
        /// them is at the end of that method.
        /// </summary>
        public bool sdo_upload, sdo_download, sdo_download_segmented;
        public bool sdo_abort, sdo_timeout, sdo_general_error, sdo_handling_error;
        /// <summary>
        /// Set to 50 when the command's interface number differs from the driver's.
        /// </summary>
        public int error_code;
        public bool syntax_error_msg;
        private Mutex mutRx = new Mutex();

        /// <summary>
        /// Exact-size copy of a finished segmented upload, made by SDO_Handling_Data;
        /// sdo_upload_segmented tells that it was refreshed by the last command.
        /// </summary>
        public byte[] buffer_DataReceived_SDOUpload;
        public bool sdo_upload_segmented;
        private Mutex mutCAN = new Mutex();

        /// <summary>
        /// Transfer state plus the object entry being transferred; SDOReceive compares response
        /// index bytes against entry, which is nulled when a transfer is confirmed or aborted.
        /// </summary>
        private class State
        {
            public const int SDO_STATE_READY = 0;
            public const int SDO_STATE_EXP_UPLOAD = 1;
            public const int SDO_STATE_EXP_DOWNLOAD = 2;
            public const int SDO_STATE_ABORTED = 3;
            public const int SDO_STATE_CONFIRMED = 4;
            public const int SDO_STATE_INIT_DOWNLOAD = 5;
            public const int SDO_STATE_SEG_DOWNLOAD = 6;

            public int state;
            public ODEntry entry;

            public State()
            {
                state = SDO_STATE_READY;
                entry = null;
            }
        };

        /// <summary>
        /// Request fields filled by SdoInitateDownload: index split into low and high byte,
        /// subindex, the e, s and n flags and the data value.
        /// </summary>
        public struct SDO_IDP_RQ
        {
            /*конфигурация команды*/
            public byte s;
            public byte e;
            public byte n;
            public byte x;

            /*конфигурация запроса*/
            public byte ccs;

            /*индекс объекта*/
            public byte indLow; // индекс десятичный Low
            public byte indHigh; // индекс десятичный High
            public byte subI; // индекс десятичный вложенного объекта

            public int data;
        };

        /// <summary>
        /// Response fields read back by SdoInitiateDownloadRsp to rebuild the index and subindex.
        /// </summary>
        public struct SDO_IDP_RSP
        {
            public byte x;
            public byte scs;
            public byte indLow;
            public byte indHigh;
            public byte subI;
            public int reserved;
        };

        /// <summary>
        /// Same names and flag values as System.Threading.ThreadState, so a cast of
        /// Thread.ThreadState maps one to one; because the values combine as flags, the equality
        /// test against Stopped matches only when no other bit is set. Inside this class the name
        /// hides the framework type.
        /// </summary>
        public enum ThreadState
        {
            Running = 0x00000000,
            StopRequested = 0x00000001,
            SuspendRequested = 0x00000002,
            Background = 0x00000004,
            Unstarted = 0x00000008,
            Stopped = 0x00000010,
            WaitSleepJoin = 0x00000020,
            Suspended = 0x00000040,
            AbortRequested = 0x00000080,
            Aborted = 0x00000100
        };

        /// <summary>
        /// Longest wait in ms of the receive thread when no message is waiting, so the terminate
        /// flag is checked at least that often.
        /// </summary>
        private const int cstRxThreadTimeout = 100;
        /// <summary>
        /// Set by Init_SDOhandler; while false the d and u paths set up the channels before
        /// anything else.
        /// </summary>
        public bool initSDOChannels = false;

        /// <summary>
        /// Only stores the driver and creates the channel list; SDOState, wh and the two channels
        /// exist only after Init_SDOhandler, so that has to run before any transfer.
        /// </summary>
        public SDOhandler(Tcp_server_queue.CanDriverIxxat canDriverIxxat)
        {
            canbus = canDriverIxxat;
            channelList = new LinkedList<CANchannel>();
        }

        /// <summary>
        /// Returns the channel already in channelList with this COB-ID, ignoring chnNo and mask, or
        /// creates one and appends it; a second call for COB-ID 0x585 returns the first object with
        /// the callbacks already on it.
        /// </summary>
        public CANchannel OpenChannel(byte chnNo, uint COBID, uint mask)
        {
            foreach (CANchannel ch in channelList)
            {
                if (ch.COBID == COBID)
                    return ch;
            }

            CANchannel txChannel = new CANchannel(chnNo, COBID, mask);
            channelList.AddLast(txChannel);
            return txChannel;
        }

        /// <summary>
        /// Binds the handler to one node: for node 5 the response channel is COB-ID 0x585 and the
        /// request channel CanOverIp.COB_ID_SLAVE plus 5. It replaces SDOState and wh and sets the
        /// timeout to 1000 ms. The d and u paths clear channelList under its lock first, so
        /// OpenChannel builds fresh channels and NotifySDOResponse is attached to a new rxChannel.
        /// </summary>
        public void Init_SDOhandler(Tcp_server_queue.CanDriverIxxat canDriverIxxat, short ID_num)
        {
            int SDO_CLIENT_TIMEOUT = 1000;
            int CAN_NODE_ID = ID_num;

            SDOState = new State();
            rxChannel = OpenChannel(1, (uint)(0x580 + CAN_NODE_ID), 0);
            txChannel = OpenChannel(2, (uint)(CanOverIp.COB_ID_SLAVE + CAN_NODE_ID), 0);
            rxChannel.callback += NotifySDOResponse;
            sdo_timeout_ms = SDO_CLIENT_TIMEOUT;
            // Both events start signalled; transfers reset wh before every send, so this initial
            // state does not cut a wait short.
            wh = new ManualResetEvent(true);
            SDO_network = new ManualResetEvent(true);
            initSDOChannels = true;

        }

        /// <summary>
        /// Callback on rxChannel; setting wh releases the transfer method blocked in WaitOne.
        /// </summary>
        private void NotifySDOResponse()
        {
            wh.Set();
        }

        /// <summary>
        /// Classifies the 8-byte frame left in rxChannel.data by its first byte, moves SDOState and
        /// returns the same array; frames of any other length come back with no state change. The
        /// exact values are tested before the bit-0 test below, because 0x41 and 0x43 also have bit
        /// 0 set and would otherwise read as a last segment. Index mismatches and unknown bytes
        /// throw, and the exception travels through the transfer method to SDO_Handling_Data, which
        /// reports SDO_TIMEOUT.
        /// </summary>
        private byte[] SDOReceive()
        {
            if (rxChannel.dataLength == 8)
            {
                if (rxChannel.data[0] == SDO_ABORT)
                {
                    SDOState.state = State.SDO_STATE_ABORTED;
                    SDOState.entry = null;
                    return (rxChannel.data);
                }
                else if ((rxChannel.data[0] == SDO_UPLOAD_REQUEST_INT) || (rxChannel.data[0] == SDO_UPLOAD_REQUEST_8INT) || (rxChannel.data[0] == SDO_UPLOAD_REQUEST_32INT))
                {
                    // A response starting with 0x4B, 0x4F or 0x43 completes the upload in one
                    // frame; no segment loop follows.
                    SDOState.state = State.SDO_STATE_CONFIRMED;
                    SDOState.entry = null;
                    return (rxChannel.data);
                }
                else if ((rxChannel.data[0] == SDO_EXP_UPLOAD_GOAHEAD) || (rxChannel.data[0] == SDO_EXP_UPLOAD_GOAHEAD_GO))
                {
                    // 0x00 or 0x10 as first byte is a segment that is not the last, so SDOUpload
                    // keeps requesting.
                    SDOState.state = State.SDO_STATE_EXP_UPLOAD;
                    SDOState.entry = null;
                    return (rxChannel.data);
                }
                else if (rxChannel.data[0] == SDO_EXP_UPLOAD_CONFIRM)
                {
                    // Init upload confirmation: bytes 1 and 2 must match the requested index low
                    // and high byte and byte 3 the subindex, else the transfer ends with an
                    // exception.
                    if ((rxChannel.data[1] != (byte)(SDOState.entry.getIndex() & 0xFF)) || (rxChannel.data[2] != (byte)((SDOState.entry.getIndex() >> 8) & 0xFF)))
                        throw new System.Exception("Invalid SDO index response");
                    if (rxChannel.data[3] != (byte)(SDOState.entry.getSubIndex() & 0xFF))
                        throw new System.Exception("Invalid SDO index response");
                    dataSizeUploadSegmented = rxChannel.data[3];
                    // The upload state makes SDOUpload read the size from bytes 4 to 7 and start
                    // the segment loop.
                    SDOState.state = State.SDO_STATE_EXP_UPLOAD;
                    return (rxChannel.data);
                }
                else if (rxChannel.data[0] == SDO_EXP_DOWLOAD_CONFIRM)
                {
                    // A download confirmation is accepted only while a download is pending, which
                    // SDODownload and SDODownloadExpedited set before sending.
                    if (SDOState.state != State.SDO_STATE_EXP_DOWNLOAD)
                        throw new System.Exception("Invalid SDO state");
                    if ((rxChannel.data[1] != (byte)(SDOState.entry.getIndex() & 0xFF)) || (rxChannel.data[2] != (byte)((SDOState.entry.getIndex() >> 8) & 0xFF)))
                        throw new System.Exception("Invalid SDO index response");
                    SDOState.state = State.SDO_STATE_CONFIRMED;
                    SDOState.entry = null;
                    return (rxChannel.data);
                }
                else if (rxChannel.data[0] == 0x20)
                {
                    // Frames 0x20 and 0x30 leave SDOState as it is; during a segmented download it
                    // is still confirmed from the init response, so SDODownload's switch goes on
                    // to build the next segment.
                    return (rxChannel.data);
                }
                else if (rxChannel.data[0] == 0x30)
                {
                    return (rxChannel.data);
                }
                else if ((rxChannel.data[0] & SDO_EXP_UPLOAD_STOP) == SDO_EXP_UPLOAD_STOP)
                {
                    // Any other first byte with bit 0 set, such as 0x01 or 0x11, ends a segmented
                    // upload as confirmed.
                    SDOState.state = State.SDO_STATE_CONFIRMED;
                    SDOState.entry = null;
                    return (rxChannel.data);
                }
                else if (rxChannel.data[0] == SDO_ABORT)
                {
                    SDOState.state = State.SDO_STATE_ABORTED;
                    throw new System.Exception("Invalid SDO response");
                }
                else
                {
                    // Every remaining first byte counts as aborted and throws.
                    SDOState.state = State.SDO_STATE_ABORTED;
                    throw new System.Exception("Invalid SDO response");
                }
            }

            // A frame that is not 8 bytes long is returned untouched and SDOState keeps its value.
            return (rxChannel.data);
        }

        //+++++++++++++++SDO_Send_message++++++++++++++++        
        public bool SDOTransmitData(uint msg_id, byte[] data_tx, bool flag_rtr, int data_to_send, ICanMessageWriter txChannel)
        {
            // Builds one data frame with msg_id and the first data_to_send bytes of data_tx, so
            // data_tx must hold at least that many; a remote request goes out with length 0 and no
            // data. Returns true only when the writer is non-null, the device has equipment and
            // SendMessage accepted the frame; the transfer methods ignore this value, so an unsent
            // request ends as SDO_TIMEOUT after the wait.
            bool tx_state = false;
            CanMessage txMsg = new CanMessage();
            txMsg.TimeStamp = 0;
            txMsg.Identifier = msg_id;
            txMsg.FrameType = CanMsgFrameType.Data;
            txMsg.DataLength = (byte)data_to_send;
            txMsg.SelfReceptionRequest = false;
            txMsg.RemoteTransmissionRequest = flag_rtr;
            if (!txMsg.RemoteTransmissionRequest)
            {
                for (int i = 0; i < data_to_send; i++)
                {
                    txMsg[i] = data_tx[i];
                }
            }
            else
            {
                txMsg.DataLength = 0;
            }
            // transmit the message...
            if (txChannel != null)
            {
                if (canbus.mDevice.Equipment != null)
                {
                    // Sends on one writer are serialized by locking the writer object itself.
                    lock (txChannel)
                    {
                        tx_state = txChannel.SendMessage(txMsg);
                    }
                    if (tx_state == true)
                    {
                    }
                }
                else
                {
                    tx_state = false;
                }
            }
            return tx_state;
        }


        /// <summary>
        /// Returns the state to ready and drops the entry; each transfer method calls it at the end
        /// of its locked block.
        /// </summary>
        private void SDOReset()
        {
            SDOState.state = State.SDO_STATE_READY;
            SDOState.entry = null;
        }

        //+++++++++++SDO_UPLOAD++++++++++++++++++++++++++
        public int SDOUpload(ODEntry entry, int datasize, byte SDO_operation, ICanMessageWriter txMessageChannel, int timeout)
        {
            // Reads one object from the node. The first wait uses the timeout argument and later
            // segment waits use sdo_timeout_ms, which SDO_Handling_Data sets from the same field.
            // A one-frame answer returns SDO_CONFIRMED at once; an init answer starts a segmented
            // read into buffer_DataReceived with request bytes alternating 0x60 and 0x70.
            byte commandCByte, buf;
            byte[] resp = new byte[8];
            int aux, iSegNum, iBufSize, res = 0;
            bool NotStillRqToggleBit = false;

            // Locking on the handler keeps a second transfer from reusing txChannel.data, SDOState
            // and wh while this one runs.
            lock (this)
            {
                txChannel.dataLength = 8;
                // Only the plain upload request sets the state, the entry and bytes 0 to 2; the
                // call in SDO_Handling_Data passes SDO_UPLOAD_REQUEST.
                if (SDO_operation == SDO_UPLOAD_REQUEST)
                {
                    SDOState.state = State.SDO_STATE_EXP_UPLOAD;
                    SDOState.entry = entry;
                    txChannel.data[0] = SDO_UPLOAD_REQUEST;
                    txChannel.data[1] = (byte)(entry.getIndex() & 0xFF);
                    txChannel.data[2] = (byte)((entry.getIndex() >> 8) & 0xFF);
                }
                if (entry != null)
                    txChannel.data[3] = (byte)(entry.getSubIndex() & 0xFF);
                else
                    txChannel.data[3] = 0;
                txChannel.data[4] = txChannel.data[5] = txChannel.data[6] = txChannel.data[7] = 0;

                // Reset right before the send, so only a response arriving after this request can
                // release the wait.
                wh.Reset();
                SDOTransmitData(txChannel.COBID, txChannel.data, false, txChannel.dataLength, txMessageChannel);
                if (!wh.WaitOne(timeout))
                {
                    res = SDO_TIMEOUT;
                }
                else
                {
                    resp = SDOReceive();

                    switch (SDOState.state)
                    {
                        case State.SDO_STATE_CONFIRMED: // EXPEDITED STORED IN BUFFER
                            res = SDO_CONFIRMED;
                            break;
                        case State.SDO_STATE_ABORTED:
                            // Abort code built little-endian from bytes 4 to 7.
                            codeError = (resp[7] << 24) + (resp[6] << 16) + (resp[5] << 8) + resp[4];
                            res = SDO_ABORTED;
                            break;

                        case State.SDO_STATE_EXP_UPLOAD: // init SEG TRANSFER
                            res = SDO_CONFIRMED;
                            sdo_segmented_finished = false;
                            // Announced size, little-endian from bytes 4 to 7; a top byte of 0x80
                            // or more makes it negative and ends the transfer with an exception.
                            dataSizeUploadSegmented = (resp[7] << 24) + (resp[6] << 16) + (resp[5] << 8) + resp[4];
                            if (dataSizeUploadSegmented < 0)
                                throw new System.Exception("Invalid SDO data size");
                            // The buffer is rounded up to whole segments: for 10 bytes, 10 mod 7
                            // is 3, so iBufSize is 2 times 7 minus 1, that is 13, and the buffer
                            // 21 bytes; for 14 bytes it stays 14 and the buffer is 22. Either way
                            // it holds at least the announced size, which the exact copy in
                            // SDO_Handling_Data relies on.
                            aux = dataSizeUploadSegmented % NR_BYTE_SEG;
                            if (aux != 0)
                            {
                                iBufSize = (((dataSizeUploadSegmented / NR_BYTE_SEG) + 1) * NR_BYTE_SEG) - 1;
                            }
                            else
                            {
                                iBufSize = dataSizeUploadSegmented;
                            }

                            // For index 24561 the progress timer starts here with refresh_period
                            // as its interval, so status lines flow while the segments arrive.
                            if (entry.getIndex() == 24561)
                            {
                                datasize_global = dataSizeUploadSegmented / 255 - 1;
                                RefreshMessageTimerInit(refresh_period);
                            }

                            buffer_DataReceived = new byte[iBufSize + 8];

                            commandCByte = (byte)(resp[0] & 0x00ff);

                            //segmented transaction
                            iSegNum = 0;
                            // The loop runs until commandCByte becomes 0x01, which happens on the
                            // last segment, an abort or a timeout.
                            while (commandCByte != 0x01)
                            {
                                // The request byte alternates starting with 0x60, then 0x70, 0x60
                                // and so on, one flip per request.
                                if (NotStillRqToggleBit == true)
                                {
                                    buf = 0x70;
                                }
                                else
                                {
                                    buf = 0x60;
                                }
                                wh.Reset();
                                txChannel.data[0] = buf;
                                txChannel.data[1] = (byte)(entry.getIndex() & 0xFF);
                                txChannel.data[2] = (byte)((entry.getIndex() >> 8) & 0xFF);
                                txChannel.data[3] = txChannel.data[4] = txChannel.data[5] = txChannel.data[6] = txChannel.data[7] = 0;
                                NotStillRqToggleBit = !NotStillRqToggleBit;
                                SDOTransmitData(txChannel.COBID, txChannel.data, false, txChannel.dataLength, txMessageChannel);

                                if (!wh.WaitOne(sdo_timeout_ms))
                                {
                                    // A missing segment answer ends the loop with SDO_TIMEOUT;
                                    // what was received so far stays in the buffer.
                                    res = SDO_TIMEOUT;
                                    commandCByte = 0x01;
                                }
                                else
                                {
                                    resp = SDOReceive();
                                    // Guard against more segments than the buffer holds: with 21
                                    // bytes, segments 0 to 2 fit, the third ending exactly at 21,
                                    // and a fourth throws.
                                    if (NR_BYTE_SEG * iSegNum + NR_BYTE_SEG > buffer_DataReceived.Length)
                                        throw new System.Exception("Invalid SDO segment count");
                                    // Bytes 1 to 7 of each segment go to offset 7 times the
                                    // segment number, the first segment to 0..6, the second to
                                    // 7..13.
                                    buffer_DataReceived[NR_BYTE_SEG * iSegNum + 0] = resp[1];
                                    buffer_DataReceived[NR_BYTE_SEG * iSegNum + 1] = resp[2];
                                    buffer_DataReceived[NR_BYTE_SEG * iSegNum + 2] = resp[3];
                                    buffer_DataReceived[NR_BYTE_SEG * iSegNum + 3] = resp[4];
                                    buffer_DataReceived[NR_BYTE_SEG * iSegNum + 4] = resp[5];
                                    buffer_DataReceived[NR_BYTE_SEG * iSegNum + 5] = resp[6];
                                    buffer_DataReceived[NR_BYTE_SEG * iSegNum + 6] = resp[7];
                                    iSegNum++;
                                    switch (SDOState.state)
                                    {
                                        case State.SDO_STATE_CONFIRMED:
                                            res = SDO_CONFIRMED;
                                            // Bit 0 of the first byte ends the loop when it marks
                                            // the last segment.
                                            commandCByte = (byte)(resp[0] & 0x01);
                                            break;
                                        case State.SDO_STATE_ABORTED:
                                            // An abort also forces commandCByte to 0x01 to leave
                                            // the loop.
                                            res = SDO_ABORTED;
                                            commandCByte = 0x01;
                                            break;
                                        case State.SDO_STATE_EXP_UPLOAD:
                                            res = SDO_CONFIRMED;
                                            commandCByte = (byte)(resp[0] & 0x01);
                                            break;
                                    }
                                }
                            }
                            // Set after the loop whatever the result, so SDO_Handling_Data also
                            // copies after an abort or timeout in the middle of the transfer.
                            sdo_segmented_finished = true;
                            break;
                    }
                }
                // State goes back to ready before the lock is released, for the next transfer.
                SDOReset();
                return res;
            }
        }
        //+++++++++++SDO_DOWNLOAD+++++++++++++++++++

        public int SDODownload(ODEntry entry, int datasize, byte SDO_operation, byte[] dataContent, ICanMessageWriter txMessageChannel, NetworkStream networkStream)
        {
            // Writes an object longer than the one-frame lengths: the first frame announces
            // datasize, then 7-byte segments follow with an alternating toggle bit, and the last
            // segment carries bit 0 plus the count of unused bytes in bits 1 to 3. Each segment
            // but the last waits for its answer before the next is built; the last is sent from
            // inside the switch and its answer is not awaited.
            int res = 0, totalDataSize;
            byte SEG_MODE_SEND = 0, ui8DownloadMsg = 0;
            int iIteration = 0;
            int iSegCount = 0;
            bool SDO_Segm = false;
            // Progress counters restart for each download, so timer status lines count only this
            // transfer's frames.
            counterSDO = 0;
            counterSDO_senddata = 0;

            lock (this)
            {
                txChannel.dataLength = 8;
                // Only the init request sets the state, entry and first byte; the call in
                // SDO_Handling_Data passes SDO_INIT_DOWLOAD_REQUEST.
                if (SDO_operation == SDO_INIT_DOWLOAD_REQUEST)
                {
                    SDOState.state = State.SDO_STATE_EXP_DOWNLOAD;
                    SDOState.entry = entry;
                    txChannel.data[0] = SDO_INIT_DOWLOAD_REQUEST;
                }
                txChannel.data[1] = (byte)(entry.getIndex() & 0xFF);
                txChannel.data[2] = (byte)((entry.getIndex() >> 8) & 0xFF);
                if (entry != null)
                {
                    txChannel.data[3] = (byte)(entry.getSubIndex() & 0xFF);
                }
                else
                {
                    txChannel.data[3] = 0;
                }
                txChannel.data[4] = txChannel.data[5] = txChannel.data[6] = txChannel.data[7] = 0;
                // Size little-endian in bytes 4 to 7: 20 bytes give 14 00 00 00.
                txChannel.data[4] = (byte)(datasize & 0xFF);
                txChannel.data[5] = (byte)((datasize & 0xFF00) >> 8);
                txChannel.data[6] = (byte)((datasize & 0xFF0000) >> 16);
                txChannel.data[7] = (byte)((datasize & 0xFF000000) >> 24);

                totalDataSize = datasize;

                wh.Reset();
                SDOTransmitData(txChannel.COBID, txChannel.data, false, txChannel.dataLength, txMessageChannel);
                if (!wh.WaitOne(sdo_timeout_ms))
                {
                    res = SDO_TIMEOUT;
                }
                else
                {
                    SDOReceive();

                    switch (SDOState.state)
                    {
                        case State.SDO_STATE_CONFIRMED:
                            res = SDO_CONFIRMED;
                            if (SDO_operation == SDO_INIT_DOWLOAD_REQUEST) // send seg message stead with expedited, if datasize > 8 bytes
                            {
                                if (datasize > NR_BYTE_SEG)
                                {
                                    SDO_Segm = true;
                                }
                                else
                                {
                                    SDO_Segm = false;
                                }

                                totalDataSize = datasize;
                                iIteration = datasize;
                                // First segment command byte: below 7 bytes it is bit 0 plus the
                                // unused count shifted left by one, so 5 bytes give 0x05 and 3
                                // bytes 0x09; exactly 7 gives 0x01 and more than 7 gives 0x00.
                                if (iIteration < NR_BYTE_SEG)
                                {
                                    SEG_MODE_SEND |= 1;
                                    iIteration = (((NR_BYTE_SEG - datasize) << 1) & 0xFF);
                                    SEG_MODE_SEND |= (byte)iIteration;
                                }
                                else
                                {
                                    SEG_MODE_SEND = (0 & 0xFF);
                                    if (datasize > NR_BYTE_SEG)
                                    {
                                        iIteration = 0;
                                    }
                                    else
                                    {
                                        iIteration = 1;
                                    }
                                    SEG_MODE_SEND |= (byte)iIteration;
                                }
                                wh.Reset();

                                txChannel.data[0] = SEG_MODE_SEND;
                                txChannel.data[1] = txChannel.data[2] = txChannel.data[3] = txChannel.data[4] = txChannel.data[5] = txChannel.data[6] = txChannel.data[7] = 0;

                                // totalDataSize becomes the bytes still due after this first
                                // segment, 13 for 20 bytes, or for short data the unused count, 2
                                // for 5 bytes.
                                if (totalDataSize < NR_BYTE_SEG)
                                {
                                    totalDataSize = NR_BYTE_SEG - datasize;
                                }
                                else
                                {
                                    totalDataSize = datasize - NR_BYTE_SEG;
                                }

                                // The first segment carries dataContent[0..6], zero-padded past
                                // its end.
                                for (int i = 0; i < NR_BYTE_SEG; i++)
                                {
                                    if (i < dataContent.Count())
                                    {
                                        txChannel.data[1 + i] = dataContent[i];
                                    }
                                    else
                                    {
                                        txChannel.data[1 + i] = 0;
                                    }
                                }
                            }

                            // segmented download
                            SDO_Segm = true;
                            // Each pass sends the staged frame, counts it and waits for its
                            // answer; the switch then stages the next frame or ends the loop.
                            while (SDO_Segm)
                            {
                                SDOTransmitData(txChannel.COBID, txChannel.data, false, txChannel.dataLength, txMessageChannel);
                                // iSegCount counts segments sent and sets the source offset of the
                                // next one, 7 times iSegCount.
                                iSegCount++;
                                if (!wh.WaitOne(sdo_timeout_ms))
                                {
                                    res = SDO_TIMEOUT;
                                    SDO_Segm = false;
                                }
                                else
                                {
                                    SDOReceive();

                                    switch (SDOState.state)
                                    {
                                        case State.SDO_STATE_SEG_DOWNLOAD:
                                            res = SDO_CONFIRMED;
                                            break;
                                        // The state stays confirmed from the init answer because
                                        // segment answers 0x20 and 0x30 do not change it, so each
                                        // answer lands here.
                                        case State.SDO_STATE_CONFIRMED:
                                            res = SDO_CONFIRMED;
                                            // Next toggle: 0x10 after a previous command byte of
                                            // exactly 0x00, else 0x00.
                                            ui8DownloadMsg = SEG_MODE_SEND;
                                            
                                            if (ui8DownloadMsg == 0x00)
                                            {
                                                SEG_MODE_SEND = SDO_SEGMENT_TOGGLE_BIT;
                                            }
                                            else
                                            {
                                                SEG_MODE_SEND = 0x00;
                                            }
                                            // Last segment when at most 7 bytes remain: for 6
                                            // remaining the byte gets (7 - 6) << 1 | 1 = 0x03 on
                                            // top of the toggle.
                                            if (totalDataSize <= NR_BYTE_SEG)
                                            {
                                                iIteration = ((NR_BYTE_SEG - totalDataSize) << 1) & 0xFF;
                                                SEG_MODE_SEND |= (byte)(iIteration | 0x01);
                                                totalDataSize = 0;
                                                SDO_Segm = false;
                                            }
                                            else
                                            {
                                                totalDataSize -= NR_BYTE_SEG;
                                                SDO_Segm = true;
                                            }
                                            wh.Reset();
                                            txChannel.data[0] = txChannel.data[1] = txChannel.data[2] = txChannel.data[3] = txChannel.data[4] = txChannel.data[5] = txChannel.data[6] = txChannel.data[7] = 0;
                                            txChannel.data[0] = SEG_MODE_SEND;

                                            // Middle segment: bytes from offset 7 times iSegCount,
                                            // so for 20 bytes the second segment (iSegCount 1)
                                            // carries bytes 7 to 13 with toggle 0x10.
                                            if (SDO_Segm == true)
                                            {
                                                for (int i = 0; i < NR_BYTE_SEG; i++)
                                                {
                                                    if (i < dataContent.Count())
                                                    {
                                                        txChannel.data[1 + i] = dataContent[i + iSegCount * NR_BYTE_SEG];
                                                    }
                                                    else
                                                    {
                                                        txChannel.data[1 + i] = 0;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // When the segment just acknowledged was not itself
                                                // marked last, the final segment is filled from
                                                // offset 7 times iSegCount, zero past the data end,
                                                // and sent here, after which the loop ends. For 20
                                                // bytes this sends 0x03 with bytes 14 to 19 and one
                                                // zero byte.
                                                if ((ui8DownloadMsg & SDO_SEGMENT_DOWNLOAD_NOT_STILL) == 0)
                                                {
                                                    for (int j = 0; j < NR_BYTE_SEG; j++)
                                                    {
                                                        if (j < dataContent.Count())
                                                        {
                                                            if ((j + iSegCount * NR_BYTE_SEG) >= dataContent.Count())
                                                            {
                                                                txChannel.data[1 + j] = 0;
                                                            }
                                                            else
                                                            {
                                                                txChannel.data[1 + j] = dataContent[j + iSegCount * NR_BYTE_SEG];
                                                            }
                                                        }
                                                        else
                                                        {
                                                            txChannel.data[1 + j] = 0;
                                                        }
                                                    }
                                                    SDOTransmitData(txChannel.COBID, txChannel.data, false, txChannel.dataLength, txMessageChannel);
                                                }
                                                else
                                                {
                                                    // When the acknowledged segment already carried the
                                                    // last bit, as for 5 bytes, the frame is refilled
                                                    // from the start of the data but not sent, and the
                                                    // loop ends.
                                                    for (int j = 0; j < NR_BYTE_SEG; j++)
                                                    {
                                                        if (j < dataContent.Count())
                                                        {
                                                            txChannel.data[1 + j] = dataContent[j];
                                                        }
                                                        else
                                                        {
                                                            txChannel.data[1 + j] = 0;
                                                        }
                                                    }

                                                }
                                            }
                                            res = SDO_CONFIRMED;
                                            break;
                                        // An abort during the segments ends the loop.
                                        case State.SDO_STATE_ABORTED:
                                            res = SDO_ABORTED;
                                            SDO_Segm = false;
                                            break;
                                    }
                                }
                            }
                            break;

                        // An abort answer to the init frame ends the download before any segment.
                        case State.SDO_STATE_ABORTED:
                            res = SDO_ABORTED;
                            break;
                    }
                }
                SDOReset();
            }
            return res;
        }

        public int SDODownloadExpedited(ODEntry entry, int datasize, byte SDO_operation, byte[] dataContent, ICanMessageWriter txMessageChannel, NetworkStream networkStream)
        {
            // Writes up to 4 bytes in one frame: the caller's command byte, index, subindex, then
            // dataContent[0..3] zero-padded in bytes 4 to 7; for 12 34 with 0x2B the frame is 2B,
            // index low, index high, subindex, 12, 34, 00, 00. The 0x60 answer is accepted because
            // the download state is set before sending.
            int res = 0;
            int byteCnt;
            lock (this)
            {
                txChannel.dataLength = 8;
                SDOState.state = State.SDO_STATE_EXP_DOWNLOAD;
                SDOState.entry = entry;

                txChannel.data[0] = SDO_operation;
                txChannel.data[1] = (byte)(entry.getIndex() & 0xFF);
                txChannel.data[2] = (byte)((entry.getIndex() >> 8) & 0xFF);
                if (entry != null)
                {
                    txChannel.data[3] = (byte)(entry.getSubIndex() & 0xFF);
                }
                else
                {
                    txChannel.data[3] = 0;
                }
                txChannel.data[4] = txChannel.data[5] = txChannel.data[6] = txChannel.data[7] = 0;
                for (byteCnt = 0; byteCnt < NR_BYTE_SEG_EXP; byteCnt++)
                {
                    if (byteCnt < dataContent.Count())
                        txChannel.data[4 + byteCnt] = dataContent[byteCnt];
                    else
                        txChannel.data[4 + byteCnt] = 0;
                }
                wh.Reset();
                SDOTransmitData(txChannel.COBID, txChannel.data, false, txChannel.dataLength, txMessageChannel);
                if (!wh.WaitOne(sdo_timeout_ms))
                {
                    res = SDO_TIMEOUT;
                }
                else
                {
                    SDOReceive();

                    switch (SDOState.state)
                    {
                        case State.SDO_STATE_CONFIRMED:
                            res = SDO_CONFIRMED;
                            break;
                        case State.SDO_STATE_ABORTED:
                            res = SDO_ABORTED;
                            break;
                    }
                }
                SDOReset();
                return res;
            }
        }

        /// <summary>
        /// Releases a pending wait from outside the receive path; the waiting transfer then calls
        /// SDOReceive on whatever rxChannel currently holds.
        /// </summary>
        public void setWaitHandler()
        {
            wh.Set();
        }

        //+++++++ Additiona methods +++++++++++++++++++++
        public bool SdoInitateDownload(int idx, int sI, int len, byte data, ref SDO_IDP_RQ req)
        {
            /*обнуляем все поля структуры*/
            req.x = 0;
            // Lengths of 0 or below are treated as 4; up to 4 bytes give e=1, s=1, n=4 and longer
            // ones e=0, s=1, n=0. Only the single data byte is stored, and the method returns true
            // for every input.
            req.data = 0;

            req.indLow = (byte)(idx & 0x00FF);        // младший разряд 
            req.indHigh = (byte)((idx & 0xFF00) >> 8);     // старший разряд

            req.subI = (byte)(sI & 0xFF);              // младший байт идентификатора вложенного объекта

            if (len <= 0)
            {
                len = 4;
            }
            if (len <= 4)
            { // если элемент меньше 4 байт - то не сегментная а экспедированная перередача
                req.e = 1;            // устанавливаем признак экспедированной передачи
                req.s = 1;            // указываем размер объекта
                req.n = 4;            // количество байт данных, для слово == 2 байта
            }
            else
            {
                req.e = 0;            // устанавливаем признак экспедированной передачи
                req.s = 1;            // указываем размер объекта
                req.n = 0;            // количество байт данных, для слово == 2 байта
            }
            req.data = data;	/*данные для передачи*/

            return true;
        }

        /******************************************/
        public bool SdoInitiateDownloadRsp(ref int idx, ref int sI, SDO_IDP_RSP rsp)
        {
            /*получаем из структуры ответа все недостающие после запроса
            данные необходимые для котроля ответа и возвращаем их в функцию
            сформировавшую структуру ответа */

            idx = (rsp.indHigh << 8) | rsp.indLow;
            // With the index rebuilt from indHigh and indLow above, 0x20 and 0x01 giving 0x2001,
            // the subindex also goes back through ref; the result is true for every input.
            sI = rsp.subI;

            return true;
        }

        //+++++++++++++Посылка сообщений++++++++++++++++
        public void start_thread_SDO_rx_message()
        {
            // Opens the dedicated channel only while mCanChn_SDO_thread is null and starts the
            // receive thread only when none exists; exceptions from either step are caught and
            // dropped.
            try
            {
                if (mCanChn_SDO_thread == null)
                {
                    // Locking the driver keeps channel setup and the controller start from
                    // interleaving with other code that locks the same driver.
                    lock (canbus)
                    {
                        IBalObject mBal = canbus.mDevice.OpenBusAccessLayer();
                        mCanChn_SDO_thread = mBal.OpenSocket(0, typeof(ICanChannel)) as ICanChannel;
                        int bitrate = canbus.get_bitRate();
                        canbus.set_bitRate(bitrate);
                        mCanChn_SDO_thread.Initialize(126, 126, false);
                        // Reader, writer and event are set up between Deactivate and Activate, and
                        // the controller line is started last.
                        mCanChn_SDO_thread.Deactivate();
                        SDO_rxChannel = mCanChn_SDO_thread.GetMessageReader();
                        SDO_txChannel = mCanChn_SDO_thread.GetMessageWriter();
                        SDO_txChannel.Threshold = 1;
                        SDO_rxChannel.Threshold = 1;
                        mRxSDOEvent = new AutoResetEvent(false);
                        SDO_rxChannel.AssignEvent(mRxSDOEvent);
                        mCanChn_SDO_thread.Activate();
                        canbus.mCanCtl.StartLine();
                    }
                }

                if (SDO_rxThread == null)
                {
                    // The terminate flag is cleared before Start, since the thread loop exits at
                    // once while it is true.
                    SDO_rx_terminate = false;

                    SDO_rxThread = new Thread(this.SDO_ReceiveThreadFunc);
                    SDO_rxThread.Priority = ThreadPriority.Highest;
                    SDO_rxThread.Start();
                }
            }
            catch (Exception)
            {
            }
        }
        public void SDO_Handling_Data(string[] data_to_parser, Tcp_server_queue.CanDriverIxxat CanDriverIxxat, int timeout,  int IDThread, NetworkStream networkStream, Mutex[] Client_mux)
        {
            // Handles one parsed command: field 0 must be co, field 1 the interface number in
            // decimal and field 2 the mode. For d, fields 3 to 8 are node, index, subindex, data,
            // timeout and an optional refresh period; for u, fields 3 to 7 are node, index,
            // subindex, timeout and an optional refresh period, all in hex. Results are reported
            // only through the sdo_* flags and error fields; only ThreadStateException is caught
            // at the outer level, so a parse failure outside the inner try blocks reaches the
            // caller.
            string mode = "";
            string index = "";
            string subIndex = "";
            string datatosend = "";
            string timeout_rising = "";
            int datasize = 0;
            int res = 0;

            ODEntry entryA = null;
            short nodeid = 0;
            short index_rtr = 0;
            short subindex_rtr = 0;
            byte flag = 0x60; //Маска для записи
            byte[] cobdataByte;

            try
            {
                if (data_to_parser[0] == "co")
                {
                    if (SDO_rxThread != null)
                    {
                        // The cast works because SDOhandler.ThreadState mirrors the framework
                        // values.
                        threadStatus = (SDOhandler.ThreadState)SDO_rxThread.ThreadState;
                        // A receive thread that has ended is started again below.
                        if (threadStatus == SDOhandler.ThreadState.Stopped)
                        {
                            SDO_rx_terminate = false;
                            SDO_rxThread = null;
                        }
                    }

                    if (mCanChn_SDO_thread != null)
                    {
                        var CAN_chanel_status = mCanChn_SDO_thread.ChannelStatus.IsActivated;
                    }

                    // An error frame left as the last read message restarts the channel by
                    // deactivating and activating it.
                    if (SDO_canMessage.FrameType == CanMsgFrameType.Error)
                    {
                        mCanChn_SDO_thread.Deactivate();
                        mCanChn_SDO_thread.Activate();
                    }

                    // The receive path is set up only when the driver reports the interface
                    // enabled.
                    if (canbus.Enable_interface)
                    {
                        start_thread_SDO_rx_message();
                    }


                    string number_interface = data_to_parser[1];
                    // Interface number mismatch: error 50 and no transfer; res keeps its initial
                    // 0, which equals SDO_CONFIRMED.
                    if (short.Parse(data_to_parser[1]) != CanDriverIxxat.number_interface)
                    {
                        error_code = 50;
                        syntax_error_msg = true;
                    }
                    else
                    {
                        mode = data_to_parser[2];
                        mode = mode.ToLower();
                        switch (mode)
                        {
                            // Mode f does nothing here; res stays 0 and the confirmed branch below
                            // clears the failure flags.
                            case "f":
                                break;

                            case "d":
                                index = data_to_parser[4];
                                subIndex = data_to_parser[5];
                                datatosend = data_to_parser[6];
                                if (data_to_parser.Length > 8)
                                {
                                    refresh_period = data_to_parser[8];
                                }
                                number_ID_prev = number_ID;
                                number_ID = data_to_parser[3];
                                // The node id is read as hex, 1A giving 26, which also indexes
                                // Client_mux.
                                nodeid = short.Parse(number_ID, System.Globalization.NumberStyles.AllowHexSpecifier);
                                if (!initSDOChannels || number_ID_prev != number_ID)
                                {
                                    // The receive thread walks the same list under this lock.
                                    lock (channelList)
                                    {
                                        channelList.Clear();
                                        Init_SDOhandler(CanDriverIxxat, nodeid);
                                    }
                                }
                                
                                timeout_rising = data_to_parser[7];
                                // Timeout field in hex ms, 3E8 giving 1000; it bounds the mutex
                                // wait and every response wait of the download.
                                sdo_timeout_ms = int.Parse(timeout_rising, System.Globalization.NumberStyles.AllowHexSpecifier);
                                index_rtr = short.Parse(index, System.Globalization.NumberStyles.AllowHexSpecifier);
                                subindex_rtr = short.Parse(subIndex, System.Globalization.NumberStyles.AllowHexSpecifier);
                                entryA = new ODEntry(index_rtr);
                                entryA.setValue(datatosend);

                                entryA.setIndex(index_rtr);
                                entryA.setSubIndex(subindex_rtr);
                                timeout = int.Parse(timeout_rising, System.Globalization.NumberStyles.AllowHexSpecifier);
                                SDO_network.Reset();
                                sdo_download = true;
                                sdo_upload = false;
                                sdo_abort = false;
                                sdo_general_error = false;
                                sdo_timeout = false;
                                // Node ids outside Client_mux end the command as SDO_GENERAL_ERROR
                                // before any frame is sent.
                                if (nodeid < 0 || nodeid >= Client_mux.Length)
                                {
                                    sdo_handling_error = true;
                                    res = SDO_GENERAL_ERROR;
                                    break;
                                }
                                // One mutex per node serializes transfers to the same node across
                                // client threads; it is created on first use.
                                if (Client_mux[nodeid] == null)
                                {
                                    Client_mux[nodeid] = new Mutex();
                                }

                                bool downloadMuxTaken = false;
                                try
                                {
                                    // Failing to get the node's mutex within the timeout reports
                                    // SDO_TIMEOUT without sending anything.
                                    if (Client_mux[nodeid].WaitOne(sdo_timeout_ms))
                                    {
                                        downloadMuxTaken = true;
                                        mCanChn_SDO_thread.Activate();
                                        // Two hex digits per byte: 1234 gives 12 34, and 123 gives
                                        // 12 03, both with datasize 2.
                                        int mod2 = datatosend.Length % 2;
                                        int cobDataLength = 0;
                                        if (mod2 != 0)
                                        {
                                            cobDataLength = (datatosend.Length / 2) + 1;
                                        }
                                        else
                                        {
                                            cobDataLength = (datatosend.Length / 2);
                                        }
                                        cobdataByte = new byte[cobDataLength];
                                        for (int i = 0; i < cobdataByte.Length; ++i)
                                        {
                                            // With an odd number of digits, the last one is a byte of its own.
                                            string byteValue = datatosend.Substring((i * 2), Math.Min(2, datatosend.Length - i * 2));
                                            cobdataByte[i] = byte.Parse(byteValue,
                                                    System.Globalization.NumberStyles.HexNumber);
                                        }
                                        datasize = cobdataByte.Length;
                                        // Downloads above 1000 bytes report progress on
                                        // networkStream with divisor datasize/255, 8 for 2040
                                        // bytes; the timer is stopped after the transfer below.
                                        if (datasize > 1000)
                                        {
                                            sdo_download_segmented = true;
                                            networkStream_global = networkStream;
                                            counterSDO = 0;
                                            datasize_global = (datasize) / 255;
                                            RefreshMessageTimerInit(refresh_period);
                                        }
                                        flag = SDO_INIT_DOWLOAD_REQUEST;
                                        // 1, 2 and 4 bytes go out in one frame with their own
                                        // command byte; every other length, 3 for example, goes
                                        // through the segmented SDODownload.
                                        if (datasize == 2)
                                        {
                                            flag = SDO_EXP_DOWN_16INT;
                                            res = SDODownloadExpedited(entryA, datasize, flag, cobdataByte, SDO_txChannel, networkStream);
                                        }
                                        else if (datasize == 1)
                                        {
                                            flag = SDO_EXP_DOWN_8INT;
                                            res = SDODownloadExpedited(entryA, datasize, flag, cobdataByte, SDO_txChannel, networkStream);
                                        }
                                        else if (datasize == 4)
                                        {
                                            flag = SDO_EXP_DOWN_32INT;
                                            res = SDODownloadExpedited(entryA, datasize, flag, cobdataByte, SDO_txChannel, networkStream);
                                        }
                                        else{
                                            res = SDODownload(entryA, datasize, flag, cobdataByte, SDO_txChannel, networkStream);
                                            sdo_download_segmented = false;
                                        }
                                        mCanChn_SDO_thread.Deactivate();
                                        
                                    }
                                    else
                                    {
                                        res = SDO_TIMEOUT;
                                    }
                                   
                                }
                                catch
                                {
                                    // Any exception inside the transfer, such as an unexpected
                                    // response thrown by SDOReceive or a bad data digit, is
                                    // reported as SDO_TIMEOUT.
                                    res = SDO_TIMEOUT;
                                }
                                finally
                                {
                                    // The mutex is released only when it was taken, so a failed
                                    // wait does not try to release a mutex this thread does not
                                    // own.
                                    if (downloadMuxTaken)
                                    {
                                        Client_mux[nodeid].ReleaseMutex();
                                    }
                                }


                                // The download progress timer stops after any attempted transfer,
                                // whatever its result.
                                if (aTimer != null)
                                {
                                    aTimer.Enabled = false;
                                    aTimer.Dispose();
                                    aTimer = null;
                                }

                                break;

                            case "u":
                                sdo_upload = true;
                                sdo_download = false;
                                sdo_abort = false;
                                sdo_general_error = false;
                                sdo_timeout = false;
                                number_ID_prev = number_ID;
                                number_ID = data_to_parser[3];
                                nodeid = short.Parse(number_ID, System.Globalization.NumberStyles.AllowHexSpecifier);
                                if (!initSDOChannels || number_ID_prev != number_ID)
                                {
                                    // The receive thread walks the same list under this lock.
                                    lock (channelList)
                                    {
                                        channelList.Clear();
                                        Init_SDOhandler(CanDriverIxxat, nodeid);
                                    }
                                }
                                index = data_to_parser[4];
                                subIndex = data_to_parser[5];
                                timeout_rising = data_to_parser[6];
                                sdo_timeout_ms = int.Parse(timeout_rising, System.Globalization.NumberStyles.AllowHexSpecifier);
                                if (data_to_parser.Length > 7)
                                {
                                    refresh_period = data_to_parser[7];
                                }

                                index_rtr = short.Parse(index, System.Globalization.NumberStyles.AllowHexSpecifier);
                                subindex_rtr = short.Parse(subIndex, System.Globalization.NumberStyles.AllowHexSpecifier);

                                entryA = new ODEntry(index_rtr);
                                entryA.setIndex(index_rtr);
                                entryA.setSubIndex(subindex_rtr);
                                entryA.setDataType("6");
                                timeout = int.Parse(timeout_rising, System.Globalization.NumberStyles.AllowHexSpecifier);


                                SDO_network.Reset();

                                if (nodeid < 0 || nodeid >= Client_mux.Length)
                                {
                                    sdo_handling_error = true;
                                    res = SDO_GENERAL_ERROR;
                                    break;
                                }
                                if (Client_mux[nodeid] == null)
                                {
                                    Client_mux[nodeid] = new Mutex();
                                }
                                bool uploadMuxTaken = false;
                                try
                                {
                                    if (Client_mux[nodeid].WaitOne(sdo_timeout_ms))
                                    {
                                        uploadMuxTaken = true;
                                        mCanChn_SDO_thread.Activate();
                                        // For index 24561 the status lines of SDOUpload's timer go
                                        // to this client's stream.
                                        if (index_rtr == 24561)
                                        {
                                            networkStream_global = networkStream;
                                        }

                                        sdo_upload_segmented = false;
                                        res = SDOUpload(entryA, datasize, SDO_UPLOAD_REQUEST, SDO_txChannel, timeout);

                                        // After a segmented upload a running progress timer is
                                        // stopped and a last status line with ff is sent; then
                                        // exactly dataSizeUploadSegmented bytes are copied, which
                                        // fits because buffer_DataReceived was rounded up to at
                                        // least that size.
                                        if (sdo_segmented_finished)
                                        {
                                            if (aTimer != null)
                                            {
                                                aTimer.Enabled = false;
                                                aTimer.Dispose();
                                                aTimer = null;
                                                SDO_Status_notification_finish(canbus, txChannel, counterSDO, datasize_global, networkStream_global);
                                            }
                                            buffer_DataReceived_SDOUpload = new byte[dataSizeUploadSegmented];
                                            for (int i = 0; i < dataSizeUploadSegmented; i++)
                                            {
                                                buffer_DataReceived_SDOUpload[i] = buffer_DataReceived[i];
                                            }
                                            sdo_segmented_finished = false;
                                            // sdo_upload_segmented set true makes the result
                                            // mapping below clear both sdo_upload and
                                            // sdo_download.
                                            sdo_upload_segmented = true;
                                            sdo_upload = false;
                                        }
                                        mCanChn_SDO_thread.Deactivate();
                                    }
                                    else
                                    {
                                        res = SDO_TIMEOUT;
                                    }
                                }
                                catch
                                {
                                    res = SDO_TIMEOUT;
                                    // The progress timer of the status index stops with the failed upload.
                                    if (aTimer != null)
                                    {
                                        aTimer.Dispose();
                                        aTimer = null;
                                    }
                                }
                                finally
                                {
                                    if (uploadMuxTaken)
                                    {
                                        Client_mux[nodeid].ReleaseMutex();
                                    }
                                }
                                break;
                            // Mode t and any unknown mode end as SDO_GENERAL_ERROR.
                            case "t":
                            default:
                                sdo_handling_error = true;
                                res = SDO_GENERAL_ERROR;
                             break;
                        }

                    }

                    // Result mapping: a failure code clears the success flags and sets its own
                    // failure flag; success sets sdo_download or sdo_upload by mode, unless a
                    // segmented upload just finished.
                    if (res == SDO_ABORTED)
                    {
                        sdo_abort = true;
                        sdo_download = false;
                        sdo_upload = false;
                        sdo_upload_segmented = false;
                    }
                    else if (res == SDO_TIMEOUT)
                    {
                        sdo_timeout = true;
                        sdo_download = false;
                        sdo_upload = false;
                        sdo_upload_segmented = false;
                    }
                    else if (res == SDO_GENERAL_ERROR)
                    {
                        sdo_general_error = true;
                        sdo_download = false;
                        sdo_upload = false;
                        sdo_upload_segmented = false;
                    }
                    else if (res == SDO_CONFIRMED)
                    {
                        if (mode == "d")
                        {
                            sdo_download = true;
                            sdo_upload = false;
                            sdo_upload_segmented = false;
                        }
                        if (mode == "u")
                        {
                            sdo_download = false;
                            sdo_upload = true;
                        }
                        if (sdo_upload_segmented == true)
                        {
                            sdo_download = false;
                            sdo_upload = false;

                        }
                        sdo_general_error = false;
                        sdo_timeout = false;
                        sdo_abort = false;

                    }
                }
                else
                {
                    // A first field other than co marks a syntax error and clears every outcome
                    // flag apart from the error ones.
                    sdo_handling_error = true;
                    syntax_error_msg = true;
                    sdo_general_error = true;
                    sdo_download = false;
                    sdo_upload = false;
                    sdo_timeout = false;
                    sdo_abort = false;
                }
            }

            catch (ThreadStateException)
            {
                // A ThreadStateException is reported as a syntax and general error with all
                // success flags cleared.
                syntax_error_msg = true;
                sdo_general_error = true;
                sdo_handling_error = true;
                sdo_download = false;
                sdo_upload = false;
                sdo_timeout = false;
                sdo_abort = false;
            }
        }

        public void SDO_ReceiveThreadFunc()
        {
            // Runs until SDO_rx_terminate is set: reads one message at a time, delivers data
            // frames, and when the reader is empty waits on mRxSDOEvent for up to 100 ms. Any
            // exception sets the flag and ends the thread; SDO_Handling_Data later sees it Stopped
            // and starts a new one.
            while (SDO_rx_terminate != true)
            {
                try
                {
                    if (SDO_rxChannel.ReadMessage(out SDO_canMessage))
                    {
                        switch (SDO_canMessage.FrameType)
                        {
                            case CanMsgFrameType.Data:
                                {
                                    // Abort frames are recorded from any COB-ID before dispatch,
                                    // with the code rebuilt little-endian from bytes 4 to 7.
                                    if (SDO_canMessage.get_Data(0) == SDO_ABORT)
                                    {
                                        codeErrorEmergency = (SDO_canMessage.get_Data(7) << 24) + (SDO_canMessage.get_Data(6) << 16) + (SDO_canMessage.get_Data(5) << 8) + SDO_canMessage.get_Data(4);
                                    }
                                    if (!SDO_canMessage.RemoteTransmissionRequest)
                                    {
                                        // Delivery runs under the channelList lock that the d and
                                        // u paths take while clearing and rebuilding the list, so
                                        // a rebuild cannot happen during this walk.
                                        lock (channelList)
                                        foreach (CANchannel ch in channelList)
                                        {
                                            if (ch.COBID == SDO_canMessage.Identifier)
                                            {
                                                ch.Receive(SDO_canMessage);
                                                // Both counters go up once per delivered frame;
                                                // counterSDO feeds the progress value of the status
                                                // lines.
                                                counterSDO++;
                                                counterSDO_senddata++;
                                            }
                                        }
                                    }
                                }
                                break;
                            // Info and error frames get no handling here, but the error type stays
                            // in SDO_canMessage for the check in SDO_Handling_Data.
                            case CanMsgFrameType.Info:
                                switch ((CanMsgInfoValue)(SDO_canMessage.get_Data(0)))
                                {
                                    case CanMsgInfoValue.Start: break;
                                    case CanMsgInfoValue.Stop: break;
                                    case CanMsgInfoValue.Reset: break;
                                }
                                break;
                            case CanMsgFrameType.Error:
                                switch ((CanMsgError)(SDO_canMessage.get_Data(0)))
                                {
                                    case CanMsgError.Bit:  break;
                                    case CanMsgError.Ack:  break;
                                    case CanMsgError.Crc:  break;
                                    case CanMsgError.Form: break;
                                    case CanMsgError.Stuff: break;
                                    case CanMsgError.Other: break;
                                    case CanMsgError.Overrun: break;
                                }
                                break;
                        }//end switch SDO_canMessage.FrameType
                    }
                    else
                    {
                        // No message waiting: the event is reset and waited on for up to
                        // cstRxThreadTimeout ms, so the loop re-checks the terminate flag at that
                        // interval.
                        mRxSDOEvent.Reset();
                        mRxSDOEvent.WaitOne(cstRxThreadTimeout);
                    }
                }
                catch
                {
                    SDO_rx_terminate = true;
                }
            }
        }

        public void SDO_Status_notification(Tcp_server_queue.CanDriverIxxat canbus, CANchannel txChannel, float tempcounterSDO, int datasize, NetworkStream networkStream)
        {
            // Builds and writes one ASCII status line CO,interface,S,node,progress followed by a
            // carriage return; for interface 1, node 5 and progress 3 it is CO,01,S,5,03.
            StringBuilder str = new StringBuilder();
            str.Length = 0;
            str.Append("CO,");

            byte[] buf1;
            StringBuilder c = new StringBuilder(canbus.number_interface * 2);
            // The interface number is cut to one byte and written as two hex digits, 1 as 01.
            byte id = (byte)canbus.number_interface;
            c.AppendFormat("{0:x2}", id);

            str.Append(c);
            str.Append(",");
            str.Append("S,");
            // The COB-ID bytes are put in big-endian order, written as 8 hex digits, and the first
            // 4 digits removed, keeping the low 16 bits: 0x0605 gives 00000605, then 0605.
            byte[] cobdataByte = BitConverter.GetBytes(txChannel.COBID);
            StringBuilder cobId_str = new StringBuilder(cobdataByte.Length);

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(cobdataByte);
            }
            foreach (byte b in cobdataByte)
            {
                cobId_str.AppendFormat("{0:x2}", b);
            }
            cobId_str.Remove(0, 4);
            int SDO_connection_path = int.Parse(cobId_str.ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);
            // Subtracting COB_ID_SLAVE from the request COB-ID, which Init_SDOhandler built as
            // COB_ID_SLAVE plus node, leaves the node id, printed in hex without padding.
            SDO_connection_path -= CanOverIp.COB_ID_SLAVE;
            str.Append(SDO_connection_path.ToString("x"));
            str.Append(",");
            // Progress is counterSDO times 7 over datasize, truncated: 4 delivered frames with
            // divisor 8 give 28/8 = 3, written as 03; values above 255 print as more than two
            // digits.
            int percent = (int)(tempcounterSDO * 7 / ((float)datasize));
            StringBuilder b2 = new StringBuilder(percent);
            b2.AppendFormat("{0:x2}", percent);
            str.Append(b2);

            str.Append("\r");
            buf1 = Encoding.ASCII.GetBytes(str.ToString());
            if (buf1.Length > 0)
            {
                // Writes are locked on the stream object so a timer line cannot interleave with
                // another writer that locks the same stream.
                lock (networkStream)
                {
                    networkStream.Write(buf1, 0, buf1.Length);
                }
            }
        }

        public void SDO_Status_notification_finish(Tcp_server_queue.CanDriverIxxat canbus, CANchannel txChannel, float tempcounterSDO, int datasize, NetworkStream networkStream)
        {
            // Same line as SDO_Status_notification but with the fixed progress 255, written ff,
            // which marks the end of a transfer: CO,01,S,5,ff.
            StringBuilder str = new StringBuilder();
            str.Length = 0;
            str.Append("CO,");

            byte[] buf1;
            StringBuilder c = new StringBuilder(canbus.number_interface * 2);
            byte id = (byte)canbus.number_interface;
            c.AppendFormat("{0:x2}", id);

            str.Append(c);
            str.Append(",");
            str.Append("S,");
            byte[] cobdataByte = BitConverter.GetBytes(txChannel.COBID);
            StringBuilder cobId_str = new StringBuilder(cobdataByte.Length);

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(cobdataByte);
            }
            foreach (byte b in cobdataByte)
            {
                cobId_str.AppendFormat("{0:x2}", b);
            }
            cobId_str.Remove(0, 4);
            int SDO_connection_path = int.Parse(cobId_str.ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);
            SDO_connection_path -= CanOverIp.COB_ID_SLAVE;
            str.Append(SDO_connection_path.ToString("x"));
            str.Append(",");
            int percent = 255;
            StringBuilder b2 = new StringBuilder(percent);
            b2.AppendFormat("{0:x2}", percent);
            str.Append(b2);

            str.Append("\r");
            buf1 = Encoding.ASCII.GetBytes(str.ToString());
            if (buf1.Length > 0)
            {
                lock (networkStream)
                {
                    networkStream.Write(buf1, 0, buf1.Length);
                }
            }
        }

        //+++++Отправка статусного сообщения цикл+++++
        public void RefreshMessageTimerInit(string time_refresh)
        {
            // Creates a repeating System.Timers.Timer whose interval is time_refresh read as hex
            // ms, 64 giving 100 ms; the 10000 ms from the constructor is replaced before the timer
            // is enabled, and the new timer takes the place of aTimer. Elapsed runs on a
            // thread-pool thread, alongside the transfer.
            aTimer = new System.Timers.Timer(10000);
            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += OnTimedEvent;
            aTimer.Interval = int.Parse(time_refresh, System.Globalization.NumberStyles.HexNumber);
            aTimer.Enabled = true;
        }

        public void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Reads counterSDO, datasize_global, txChannel and networkStream_global at the moment
            // it fires, so it reports whatever transfer is running then.
            SDO_Status_notification(canbus, txChannel, counterSDO, datasize_global, networkStream_global);
        }
    }
}
