/*
 * Turns text commands from a client into operations on an Ixxat CAN interface and builds the text
 * replies. A caller passes the split command words to prepare_data_to_CanOverIp. It dispatches on
 * the first word to handlers that check the interface number, then enable or disable the driver,
 * change the bit rate or filters, send a frame, or hand a CANopen SDO request to SDOhandler.
 * Handlers do not throw on failure; they set error_code and syntax_error_msg, and while error_code
 * is nonzero prepare_data_to_CanOverIp ignores new commands. answer_to_client then appends the
 * matching reply, or the error text, to response and clears the error. status_update packs the
 * enable flag, bit rate, transmit-pending, error-warning and bus-off bits into status_word, and a
 * change in it between commands sets change_status.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Globalization;
using Ixxat;
using Ixxat.Vci3;
using Ixxat.Vci3.Bal;
using Ixxat.Vci3.Bal.Can;

using CANStack;

namespace Tcp_server_queue
{
    /// <summary>
    /// Holds the command state for one CanDriverIxxat. can_id, number_data_to_send, data_id and
    /// mask are never filled in by a command handler here, so they have to be assigned from outside
    /// before the commands that read them.
    /// </summary>
    public class CanOverIp
    {
        //******************************************
        // SDO Error codes
        //******************************************
        public const int SDO_CONFIRMED = 0;
        public const int SDO_ABORTED = 1;
        public const int SDO_TIMEOUT = 2;
        public const int SDO_GENERAL_ERROR = 3;
        /// <summary>
        /// From here on the constants are 32-bit SDO abort codes. Within this class only
        /// SDO_CMD_TIMEOUT is used, as the code appended to the timeout reply in
        /// answer_CANOpen_SDO.
        /// </summary>
        public const int SDO_TOGGLE_BIT = 0x05030000;
        public const int SDO_CMD_TIMEOUT = 0x05040000;
        public const int SDO_CMD_NOT_VALID = 0x05040001;
        public const int SDO_ABT_BLOCK_SIZE = 0x05040002;
        public const int SDO_ABT_SEQ_NUM = 0x05040003;
        public const int SDO_ABT_CRC = 0x05040004;
        public const int SDO_ABT_MEMORY = 0x05040005;
        public const int SDO_ABT_ACCESS = 0x06010000;
        public const int SDO_ABT_WR_ONLY = 0x06010001;
        public const int SDO_ABT_RD_ONLY = 0x06010002;
        public const int SDO_ABT_NO_OBJ = 0x06020000;
        public const int SDO_ABT_OBJ_MAP = 0x06040041;
        public const int SDO_ABT_PDOLEN_MAP = 0x06040042;
        public const int SDO_ABT_INC_REASON = 0x06040043;
        public const int SDO_ABT_INC_INT = 0x06040047;
        public const int SDO_ABT_HW = 0x06060000;
        public const int SDO_ABT_LEN = 0x06070010;
        public const int SDO_ABT_LEN_HIGH = 0x06070012;
        public const int SDO_ABT_LEN_LOW = 0x06070013;
        public const int SDO_ABT_NO_SUBI = 0x06090011;
        public const int SDO_ABT_EXCEEDED = 0x06090030;
        public const int SDO_ABT_MAX_VAL = 0x06090031;
        public const int SDO_ABT_MIN_VAL = 0x06090032;
        public const int SDO_ABT_MAXMIN_VAL = 0x06090036;
        public const int SDO_ABT_GEN = 0x08000000;
        public const int SDO_ABT_NO_TRANSF = 0x08000020;
        public const int SDO_ABT_TRANSF_LOC = 0x08000021;
        public const int SDO_ABT_TRANSF_ST = 0x08000022;          //SDO transfer restult from state
        public const int SDO_ABT_FAIL = 0x08000023;

        /// <summary>
        /// NULL, value 0, is the "no pending error" value of error_code. Actual errors are stored
        /// as the plain numbers 48 to 57, which error_description turns into text.
        /// </summary>
        private enum error_code_msg
        {
            NULL,
            WAR_USB_INIT,
            ERROR_INTERFACE_NUMBER,
            ERROR_ID_NUMBER,
            ERROR_SYNTAX,
            DATA_NOT_VALID,
            FAILED_INIT_SOCKET,
            INTERFACE_IS_NOT_ENABLED,
            NUMBER_BYTE_ERROR,
            CAN_OPEN_NOT_SUPP,
            CAN_TX_CHANNEL_NOT_OK
        }

        /// <summary>
        /// Started just before and stopped just after interface_transmission for the "t" command,
        /// so it brackets the send of one frame.
        /// </summary>
        public QueryPerformanceTimer ClockTimer = new QueryPerformanceTimer();


        public string command = " ";
        /// <summary>
        /// Payload of the next frame sent by interface_transmission. set_data_to_send replaces the
        /// array reference, so later changes to the caller's array show up here.
        /// </summary>
        public byte[] data_byte = new byte[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
        public string number_ID = "";
        public CanDriverIxxat canDriverIxxat;
        /// <summary>
        /// Interface number used in error and status replies and checked by remove_filter_mask_.
        /// Only query_information sets it, so it stays 0 until an "i" command succeeds.
        /// </summary>
        public byte can_number;
        private string Ixxat_description;
        public bool enable_interface;
        /// <summary>
        /// Every reply is appended here, and nothing in this class clears it, so replies accumulate
        /// until whoever reads response empties it.
        /// </summary>
        public StringBuilder response;
        /// <summary>
        /// Paired with error_code to mark a pending error. answer_to_client sends the generic "E,"
        /// reply only when this is set and the SDO handler's general error flag is not.
        /// </summary>
        public bool syntax_error_msg;
        public bool Tx_pending;
        private bool Error_warning;
        public bool Bus_off;
        /// <summary>
        /// Node IDs above this value are shown in SDO replies with this base subtracted, so 0x605
        /// is reported as 5.
        /// </summary>
        public const int COB_ID_SLAVE = 0x600;
        /// <summary>
        /// code error reported to the client 
        ///the values for assignment can be 48,49,50,51,52,53,54,55,56 and 57</summary>
        public int error_code;
        public bool flag_RTR;
        public bool flag_init_ok;
        public uint can_id;
        /// <summary>
        /// data_id and mask are parallel arrays. Entry n of data_id goes with entry n of mask, and
        /// mask must be at least as long as data_id.
        /// </summary>
        public int[] data_id;
        public int[] mask;
        public int enable_tx_notification;
        public int enable_cob_notification;
        public bool cob_notification_is_present;
        public int number_data_to_send;
        /// <summary>
        /// Hex-read packed status from status_update; see there for the digit layout.
        /// </summary>
        public int status_word;
        public int status_word_old;
        public int enable_RTR_notification;
        /// <summary>
        /// Set by answer_to_client when status_word differs from its value saved before the last
        /// refresh.
        /// </summary>
        public bool change_status;
        /// <summary>
        /// Latched true by answer_to_client for "a" and "b" when the status changed. Nothing in
        /// this class sets it back to false.
        /// </summary>
        public bool interface_change_status;
        // for SDO CanOpen
        public bool sdo_general_error;
        /// <summary>
        /// Per-instance mutex taken around each TransmitData call in interface_transmission.
        /// </summary>
        private Mutex mutCAN = new Mutex();
        /// <summary>
        /// Timeout value passed unchanged to SDOhandler.SDO_Handling_Data for every "co" command.
        /// </summary>
        public int ctsSDOTimeout = 100;
        public byte[] buffer_DataReceived_SDOUpload;
        public bool sdo_upload_segmented;

        /// <summary>
        /// Carries the text fields of an SDO request, each kept as the string received rather than
        /// parsed.
        /// </summary>
        public struct SDODataType
        {
            public string interface_number;
            public string number_ID;
            public string index;
            public string sub_index;
            public string data_value;
            public string timeout;

            public SDODataType(string interface_number, string number_ID, string index, string sub_index, string data_value, string timeout)
            {
                this.interface_number = interface_number;
                this.number_ID = number_ID;
                this.index = index;
                this.sub_index = sub_index;
                this.data_value = data_value;
                this.timeout = timeout;
            }
        }

        public struct CoOrds
        {
            public int x, y;

            public CoOrds(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        /// <summary>
        /// Starts with no pending error, the interface disabled, all notification and RTR flags
        /// cleared, and status words at 0. data_id and mask stay null, so the filter methods fail
        /// with error 48 until they are assigned.
        /// </summary>
        public CanOverIp(CanDriverIxxat CanDriverIxxat)
        {
            can_number = 0x00;
            canDriverIxxat = CanDriverIxxat;
            Ixxat_description = null;
            response = new StringBuilder();
            enable_interface = false;
            command = " ";
            Tx_pending = false;
            Error_warning = false;
            Bus_off = false;
            error_code = (int)error_code_msg.NULL;
            enable_tx_notification = 0;
            enable_cob_notification = 0;
            cob_notification_is_present = false;
            flag_RTR = false;
            syntax_error_msg = false;
            flag_init_ok = false;
            status_word = 0x00;
            status_word_old = 0x00;
            enable_RTR_notification = 0;
        }

        /// <summary>
        /// Stores the caller's array itself as the payload; its length is not checked against
        /// number_data_to_send.
        /// </summary>
        public void set_data_to_send(byte[] data_byte_send)
        {
            data_byte = data_byte_send;
        }

        /// <summary>
        /// First half of a request cycle: data_to_parser[0] selects the handler, which records its
        /// outcome in fields that answer_to_client later turns into a reply. txChannel,
        /// sdoHandlerChannel, IDThread, networkStream and Client_mux are only forwarded to the
        /// transmit and SDO handlers.
        /// </summary>
        public void prepare_data_to_CanOverIp(string[] data_to_parser, ICanMessageWriter txChannel, int ClientNumber, SDOhandler sdoHandlerChannel, int IDThread, NetworkStream networkStream, Mutex[] Client_mux)
        {
            // While an earlier error is still unreported the whole command is skipped, so the next
            // answer_to_client reports that earlier error instead.
            if (error_code == (int)error_code_msg.NULL)
            {
                command = data_to_parser[0];

                switch (command)
                {
                    case "i":
                        query_information();
                        break;

                    case "f":
                        // Unlike the other handlers, "f" reads the interface number as hex, and a
                        // parse failure here is not caught, so it reaches the caller.
                        if (Int16.Parse(data_to_parser[1], NumberStyles.HexNumber) == canDriverIxxat.number_interface)
                        {
                            // Any word after the interface number turns COB notification and the
                            // driver's filter change on. A bare "f,<n>" turns both off, as does a
                            // mismatched interface number.
                            if (data_to_parser.Length != 2)
                            {
                                cob_notification_is_present = true;
                                canDriverIxxat.change_filter = true;
                            }
                            else
                            {
                                cob_notification_is_present = false;
                                canDriverIxxat.change_filter = false;
                            }
                        }
                        else
                        {
                            cob_notification_is_present = false;
                            canDriverIxxat.change_filter = false;
                        }
                        break;

                    case "a":
                        // Refreshing status_word before the handler runs lets answer_to_client
                        // compare against the state from just before this command.
                        status_word = status_update();
                        enable_interface_message(data_to_parser);
                        break;

                    case "s":
                        status_word = status_update();
                        interface_status(data_to_parser);
                        break;

                    case "b":
                        status_word = status_update();
                        interface_baudarate(data_to_parser);
                        break;

                    case "t"://Transmit data
                        status_word = status_update();

                        // The timer measures only the send path for "t"; "r" calls the same
                        // transmission method untimed.
                        ClockTimer.Start();

                        interface_transmission(data_to_parser, txChannel, ClientNumber);

                        ClockTimer.Stop();

                        break;


                    case "r":
                        status_word = status_update();
                        interface_transmission(data_to_parser, txChannel, ClientNumber);
                        break;

                    case "co":

                        if (sdoHandlerChannel.SDO_network != null)
                        {
                            // Waits up to 5000 ms on SDO_network. The result of the wait is not
                            // checked, so the SDO request is handed on after the timeout too.
                            sdoHandlerChannel.SDO_network.WaitOne(5000);
                            interface_can_open(data_to_parser, sdoHandlerChannel, IDThread, networkStream, Client_mux);
                        }
                        else
                        {
                            interface_can_open(data_to_parser, sdoHandlerChannel, IDThread, networkStream, Client_mux);
                        }
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// On a successful SelectDevice, records the device description and the driver's interface
        /// number and sets flag_init_ok. answer_query uses that flag to choose between the full
        /// interface list and an empty "L," reply.
        /// </summary>
        private void query_information()
        {
            if (canDriverIxxat.SelectDevice())
            {
                Ixxat_description = canDriverIxxat.mDevice.Description;
                can_number = (byte)(canDriverIxxat.number_interface);
                flag_init_ok = true;
            }
            else
                flag_init_ok = false;
        }

        /// <summary>
        /// Handles "a,&lt;interface&gt;,&lt;0|1&gt;", with both numbers read as decimal. 1 opens
        /// the CAN socket via InitSocket unless the driver is already enabled; 0 disposes of the
        /// controller if it is enabled. The result goes into both this object's enable_interface
        /// and the driver's Enable_interface.
        /// </summary>
        public void enable_interface_message(string[] data_to_parser)
        {
            ixxat_interface.interface_available interface_instance = new ixxat_interface.interface_available();


            try
            {
                // The interface number is first refreshed from the driver's instance list. With no
                // list it becomes 0, so only interface 0 is accepted then.
                if (canDriverIxxat.interfaces_Ixxat != null)
                {
                    interface_instance = canDriverIxxat.getInstance();
                    canDriverIxxat.number_interface = interface_instance.interface_number;
                }
                else
                {
                    canDriverIxxat.number_interface = 0x00;
                }
                // First must be 0 or one as the number of interface number.
                if (Int16.Parse(data_to_parser[1]) != canDriverIxxat.number_interface)
                {
                    error_code = 50;
                    syntax_error_msg = true;
                }
                else
                {
                    // We must determine that it is enable
                    try
                    {
                        // Each branch parses data_to_parser[2] again. A missing or non-numeric
                        // word throws into the inner catch, which disables the interface and
                        // reports 48.
                        if (Int16.Parse(data_to_parser[2])==1)
                        {
                            if (canDriverIxxat.Enable_interface)
                            {
                                enable_interface = canDriverIxxat.Enable_interface;
                            }
                            else
                            {
                                // Enabling an already enabled driver changes nothing. Otherwise a
                                // failed InitSocket leaves the interface disabled and reports 52.
                                error_code = (int)error_code_msg.NULL;
                                bool init_Ixxat_CAN = canDriverIxxat.InitSocket((byte)canDriverIxxat.number_interface);
                                if (init_Ixxat_CAN)
                                {
                                    enable_interface = true;
                                    canDriverIxxat.Enable_interface = true;
                                }
                                else
                                {
                                    enable_interface = false;
                                    error_code = 52;
                                    syntax_error_msg = true;
                                }
                            }
                        }
                        else if (Int16.Parse(data_to_parser[2])==0)
                        {
                            // Disabling when already disabled is not an error; it just clears the
                            // flags again.
                            if (canDriverIxxat.Enable_interface)
                            {
                                enable_interface = false;
                                canDriverIxxat.Enable_interface = false;
                                canDriverIxxat.dispose_can_controller();
                            }
                            else
                            {
                                enable_interface = false;
                                canDriverIxxat.Enable_interface = false;
                                error_code = (int)error_code_msg.NULL;
                                syntax_error_msg = false;
                            }
                        }
                        else if (Int16.Parse(data_to_parser[2])!=0 || Int16.Parse(data_to_parser[2])!=1)
                        {
                            // Reached for any number other than 0 and 1, for example 2, which is
                            // reported as an invalid command.
                            error_code = 48;
                            syntax_error_msg = true;
                        }
                    }
                    catch (Exception)
                    {
                        enable_interface = false;
                        error_code = 48;
                        syntax_error_msg = true;
                    }
                }
            }
            catch (NullReferenceException)
            {
                // A NullReferenceException thrown before the inner try, while the interface number
                // is being read from the driver, is reported as 53.
                enable_interface = false;
                error_code = 53;
                syntax_error_msg = true;
            }
            catch (Exception)
            {
                enable_interface = false;
                error_code = 48;
                syntax_error_msg = true;
            }
        }

        /// <summary>
        /// Checks only that the decimal interface number matches; the status itself is produced
        /// later by answer_status. A missing or bad word gives 50.
        /// </summary>
        public void interface_status(string[] data_to_parser)
        {
            try
            {
                if (Int16.Parse(data_to_parser[1])!= canDriverIxxat.number_interface)
                {
                    error_code = 50;
                    syntax_error_msg = true;
                }
                else
                {
                    syntax_error_msg = false;
                }
            }
            catch
            {
                error_code = 50;
                syntax_error_msg = true;
            }
        }

        /// <summary>
        /// Validates the "co" command and the decimal interface number, then passes the whole word
        /// list to SDOhandler.SDO_Handling_Data, which does the SDO exchange and sets the handler
        /// flags that answer_CANOpen_SDO reads.
        /// </summary>
        public void interface_can_open(string[] data_to_parser, SDOhandler sdoHandlerChannel, int IDThread, NetworkStream networkStream, Mutex[] Client_mux)
        {

            try
            {
                if (data_to_parser[0] == "co")
                {
                    if (Int16.Parse(data_to_parser[1])!= canDriverIxxat.number_interface)
                    {
                        error_code = 50;
                        syntax_error_msg = true;
                    }
                    else
                    {
                        // A mismatched interface yields the generic "E," reply with code 50,
                        // because sdo_general_error is not set on that path.
                        sdoHandlerChannel.SDO_Handling_Data(data_to_parser, this.canDriverIxxat, this.ctsSDOTimeout, IDThread, networkStream, Client_mux);
                    }
                }
                else
                {
                    // Setting sdo_general_error together with syntax_error_msg makes
                    // answer_to_client skip the generic error reply. The "co" branch then reports
                    // "SDO_Command_not_valid" through sdo_handling_error.
                    sdoHandlerChannel.sdo_handling_error = true;
                    syntax_error_msg = true;
                    sdoHandlerChannel.sdo_general_error = true;
                    sdoHandlerChannel.sdo_download = false;
                    sdoHandlerChannel.sdo_upload = false;
                    sdoHandlerChannel.sdo_timeout = false;
                    sdoHandlerChannel.sdo_abort = false;
                }
            }
            catch (Exception)
            {
                syntax_error_msg = true;
                sdoHandlerChannel.sdo_general_error = true;
                sdoHandlerChannel.sdo_handling_error = true;
                sdoHandlerChannel.sdo_download = false;
                sdoHandlerChannel.sdo_upload = false;
                sdoHandlerChannel.sdo_timeout = false;
                sdoHandlerChannel.sdo_abort = false;
                // After an exception the handler's SDO channel thread reference is dropped as well
                // as the flags being reset.
                sdoHandlerChannel.mCanChn_SDO_thread = null;
            }
        }

        /// <summary>
        /// Reads the text as a hex integer and returns the four bytes of that number as a float, in
        /// machine byte order. "10" gives 16, then 16.0f, then 0x41800000, stored as 00 00 80 41 on
        /// a little-endian machine. A text that is not hex throws to the caller.
        /// </summary>
        public byte[] getBytes(string dataType)
        {
            int dataInt = 0;
            byte[] bytesData = null;
            dataInt = Int32.Parse(dataType, NumberStyles.AllowHexSpecifier);
            bytesData = BitConverter.GetBytes((float)dataInt);
            return bytesData;
        }

        /// <summary>
        /// Handles "b,&lt;interface&gt;,&lt;rate&gt;". The rate is read as hex, so the client must
        /// send 1F4 to get 500; the text 500 parses as 1280 and is rejected with code 49.
        /// </summary>
        public void interface_baudarate(string[] data_to_parser)
        {
            bool valid_baudrate = false;
            try
            {
                if (Int16.Parse(data_to_parser[1])!= canDriverIxxat.number_interface)
                {
                    error_code = 50;
                    syntax_error_msg = true;
                }
                else
                {
                    error_code = (int)error_code_msg.NULL;
                    int baudrate = 0;
                    var data_after_baudrate = data_to_parser[2];
                    try
                    {
                        baudrate = Int32.Parse(data_after_baudrate, NumberStyles.HexNumber);
                        // Only these nine values, in the units get_bitRate and set_bitRate use,
                        // are accepted.
                        switch (baudrate)
                        {
                            case 10:
                            case 20:
                            case 50:
                            case 100:
                            case 125:
                            case 250:
                            case 500:
                            case 800:
                            case 1000:
                                valid_baudrate = true;
                                break;
                            default:
                                valid_baudrate = false;
                                enable_interface = false;
                                error_code = 49;
                                syntax_error_msg = true;
                                break;
                        }
                    }
                    catch
                    {
                        // A rate word that is not hex also pushes the disabled state into the
                        // driver. valid_baudrate stays false, so the line is left untouched.
                        enable_interface = false;
                        canDriverIxxat.set_value_interface(enable_interface);
                        error_code = 48;
                        syntax_error_msg = true;
                    }
                    if (valid_baudrate)
                    {
                        enable_interface = canDriverIxxat.Enable_interface;
                        // An unchanged rate does nothing. A changed rate on an enabled interface
                        // restarts the line in the order StopLine, set_bitRate, InitLine with the
                        // new canbitRate, StartLine. On a disabled interface the rate is only
                        // stored for the next start.
                        if (canDriverIxxat.get_bitRate() != baudrate)
                        {
                            if (enable_interface)
                            {
                                // An exception from these controller calls is caught by the outer
                                // handler and reported as 50.
                                canDriverIxxat.mCanCtl.StopLine();
                                canDriverIxxat.set_bitRate(baudrate);
                                enable_interface = false;
                                canDriverIxxat.mCanCtl.InitLine(CanOperatingModes.Standard | CanOperatingModes.ErrFrame, canDriverIxxat.canbitRate);
                                canDriverIxxat.mCanCtl.StartLine();
                                enable_interface = true;
                            }
                            else
                            {
                                canDriverIxxat.set_bitRate(baudrate);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                error_code = 50;
                syntax_error_msg = true;
            }
        }

        /// <summary>
        /// Sends one frame built from can_id, data_byte, flag_RTR and number_data_to_send through
        /// the driver, for both "t" and "r". Success clears the error state; a failed send or an
        /// exception disables the interface and reports 56.
        /// </summary>
        public void interface_transmission(string[] words_parser, ICanMessageWriter txChannel, int ClientNumber)
        {
            bool transmitData = false;
            int tries = 0;

            try
            {
                if (Int16.Parse(words_parser[1])!= canDriverIxxat.number_interface)
                {
                    error_code = 50;
                    syntax_error_msg = true;
                }
                else
                {
                    try
                    {

                        // Runs only when no error is pending; otherwise nothing is sent and the
                        // earlier error stays for answer_to_client.
                        if ((error_code == (int)error_code_msg.NULL) && (syntax_error_msg == false))
                        {
                            Bus_off = canDriverIxxat.mCanCtl.LineStatus.IsBusOff;
                            Tx_pending = canDriverIxxat.mCanCtl.LineStatus.IsTransmitPending;

                            // With the bus off no frame is sent, and the command is still treated
                            // as successful. The bus-off bit appears in the following status
                            // reply.
                            if (!Bus_off)
                            {
                                if (!canDriverIxxat.mCanCtl.LineStatus.IsTransmitPending)
                                {
                                    // Waits at most 1 ms on mutCAN before TransmitData and
                                    // releases it right after.
                                    mutCAN.WaitOne(1);
                                    transmitData = canDriverIxxat.TransmitData(can_id, data_byte, flag_RTR, number_data_to_send, txChannel);
                                    mutCAN.ReleaseMutex();
                                }

                                else
                                {
                                    // Polls the transmit-pending bit without sleeping, at most 100
                                    // times, and then sends even if it is still set.
                                    while (canDriverIxxat.mCanCtl.LineStatus.IsTransmitPending)
                                    {
                                        tries++;
                                        if (tries == 100)
                                        {
                                            break;
                                        }
                                    }
                                    mutCAN.WaitOne(1);
                                    transmitData = canDriverIxxat.TransmitData(can_id, data_byte, flag_RTR, number_data_to_send, txChannel);
                                    mutCAN.ReleaseMutex();
                                }
                                // A false result from TransmitData is handled like an exception:
                                // the interface is disabled in the driver and error 56 is raised.
                                if (transmitData == false)
                                {
                                    enable_interface = false;
                                    canDriverIxxat.set_value_interface(enable_interface);
                                    error_code = 56;
                                    syntax_error_msg = true;
                                }
                                else
                                {
                                    syntax_error_msg = false;
                                    error_code = (int)error_code_msg.NULL;
                                }


                            }
                            else
                            {
                                syntax_error_msg = false;
                                error_code = (int)error_code_msg.NULL;
                            }
                        }
                    }
                    catch
                    {
                        // Unlike the failed-send path, this also clears the driver's
                        // Enable_interface directly.
                        enable_interface = false;
                        canDriverIxxat.set_value_interface(enable_interface);
                        canDriverIxxat.Enable_interface = false;
                        error_code = 56;
                        syntax_error_msg = true;
                    }
                }
            }
            catch
            {
                // Reached when the interface word is missing or not a decimal number.
                error_code = 50;
                syntax_error_msg = true;
            }
        }

        /// <summary>
        /// Rebuilds the receive filter: the channel is deactivated and the line stopped and
        /// re-initialised with its current operating mode and bit rate. Then each data_id/mask pair
        /// is added and the channel and line are started again.
        /// </summary>
        public void set_filter_mask_(string[] data_to_parser)
        {
            try
            {
                if (Int16.Parse(data_to_parser[1])!= canDriverIxxat.number_interface)
                {
                    error_code = 50;
                    syntax_error_msg = true;
                }
                else
                {
                    error_code = (int)error_code_msg.NULL;
                    canDriverIxxat.change_filter = true;
                    // Filters are only changed while the channel is inactive and the line is
                    // stopped. If a step throws, the catch reports 48 and does not restart the
                    // channel or line.
                    canDriverIxxat.mCanChn.Deactivate();
                    canDriverIxxat.mCanCtl.StopLine();
                    canDriverIxxat.mCanCtl.InitLine(canDriverIxxat.mCanChn.LineStatus.OperatingMode, canDriverIxxat.canbitRate);
                    // The loop runs over data_id's length and indexes mask with the same index, so
                    // a shorter mask throws and ends in error 48.
                    int n = data_id.Length;
                    for (int index = 0; index < n; index++)
                    {
                   
                        canDriverIxxat.set_filter_mask((uint)data_id[index], (uint)mask[index]);
                    }
                    canDriverIxxat.mCanChn.Activate();
                    canDriverIxxat.mCanCtl.StartLine();
                }
            }
            catch
            {
                enable_interface = false;
                error_code = 48;
                syntax_error_msg = true;
            }
        }

        /// <summary>
        /// Same stop, reconfigure and restart sequence as set_filter_mask_, but each pair is
        /// removed instead of added.
        /// </summary>
        public void remove_filter_mask_(string[] data_to_parser)
        {
            try
            {
                // The interface is checked against can_number, which only query_information sets,
                // and a mismatch also clears enable_interface.
                if (Int16.Parse(data_to_parser[1])!= can_number)
                {
                    enable_interface = false;
                    error_code = 50;
                    syntax_error_msg = true;
                }
                else
                {
                    error_code = (int)error_code_msg.NULL;
                    canDriverIxxat.change_filter = true;
                    canDriverIxxat.mCanChn.Deactivate();
                    canDriverIxxat.mCanCtl.StopLine();
                    canDriverIxxat.mCanCtl.InitLine(canDriverIxxat.mCanChn.LineStatus.OperatingMode, canDriverIxxat.canbitRate);
                    int n = data_id.Length;
                    for (int index = 0; index < n; index++)
                    {
                        canDriverIxxat.remove_filter_mask((uint)data_id[index], (uint)mask[index]);
                    }
                    canDriverIxxat.mCanChn.Activate();
                    canDriverIxxat.mCanCtl.StartLine();
                }
            }
            catch
            {
                enable_interface = false;
                error_code = 48;
                syntax_error_msg = true;
            }
        }

        /// <summary>
        /// Second half of a request cycle. It refreshes the status word, decides whether it
        /// changed, then appends either the pending error or the reply for command_data to
        /// response.
        /// </summary>
        public void answer_to_client(string command_data, int codeErrorEmergency, SDOhandler sdoHandlerChannel)
        {
            string error_msg = " ";

            // Saving the status refreshed during prepare_data_to_CanOverIp and reading it again
            // lets change_status reflect what this command changed. For example, after "a,0,1" the
            // enable digit goes from 0 to 1.
            status_word_old = status_word;
            status_word = status_update();
            if (status_word != status_word_old)
            {
                change_status = true;
            }
            else
            {
                change_status = false;
            }

            // A pending error becomes "E,<can_number>,<text>\r", and then error_code and
            // syntax_error_msg are cleared so the next command is processed again. SDO general
            // errors are excluded here and reported by the "co" branch.
            if (syntax_error_msg & !sdoHandlerChannel.sdo_general_error)
            {
                response.Append("E,");
                response.Append(can_number);
                response.Append(",");
                error_msg = error_description(error_code);
                response.Append(error_msg);
                response.Append("\r");
                syntax_error_msg = false;
                error_code = (int)error_code_msg.NULL;
            }
            else
            {
                switch (command_data)
                {
                    case "i":
                        answer_query();
                        break;

                    case "a":
                        answer_status();
                        if (change_status)
                        {
                            interface_change_status = true;
                        }
                        break;

                    case "s":
                        answer_status();
                        break;

                    case "t":
                        answer_status();
                        break;

                    // "v" has no handler in prepare_data_to_CanOverIp, so its reply only echoes
                    // the interface number.
                    case "v":
                        answer_enable_tx_notification();
                        break;

                    case "b":
                        answer_status();
                        if (change_status)
                        {
                            interface_change_status = true;
                        }
                        break;

                    case "r":
                        answer_status();
                        break;

                    case "f":
                        answer_filter_mask();
                        break;

                    case "co":
                        answer_CANOpen_SDO(codeErrorEmergency, sdoHandlerChannel);
                        break;

                    default:
                        break;
                }
            }
        }

        public int getActualStatus()
        {
            return status_word;
        }

        public bool getStatusUpdate()
        {
            return change_status;
        }

        /// <summary>
        /// Maps codes 48 to 57 to fixed messages; any other code, including 0, gives an empty
        /// string.
        /// </summary>
        public string error_description(int error)
        {
            string error_msg_send = "";
            switch (error)
            {
                case 48:
                    error_msg_send = "Syntax error: command not valid.";
                    break;

                case 49:
                    error_msg_send = "Syntax error: data not valid.";
                    break;

                case 50:
                    error_msg_send = "Interface Error Number. Interface doesn't exist.";
                    break;

                case 51:
                    error_msg_send = "COB-ID number is not correct.";
                    break;

                case 52:
                    error_msg_send = "Init CAN socket failed.";
                    break;

                case 53:
                    error_msg_send = "Interface is not enabled.";
                    break;

                case 54:
                    error_msg_send = "Number byte in tx message is NOT correct.";
                    break;

                case 55:
                    error_msg_send = "CanOpen Commands not supported.";
                    break;

                case 56:
                    error_msg_send = "CAN-BUS TX Channel must be created.";
                    break;

                case 57:
                    error_msg_send = "CAN-BUS Channel Error.";
                    break;

            }

            return error_msg_send;
        }

        /// <summary>
        /// Appends "Z,&lt;can_number&gt;,&lt;enabled&gt;,&lt;bitrate&gt;,&lt;tx
        /// pending&gt;,&lt;error warning&gt;,&lt;bus off&gt;\r". For an enabled interface at 500
        /// with no pending state this is "Z,0,1,01f4,0,0,0".
        /// </summary>
        public void answer_status()
        {
            CanCtrlStatus status_line = 0x00;
            bool enable_interface = false;
            string enable_state = "";
            int bitrate_tmp;
            StringBuilder sb;
            int error_warning_tmp_uint16;
            int is_transmt_pending_tmp_uint16;
            int bus_off_tmp_uint16;


            // If reading the line status throws, the reply is built from whatever Tx_pending,
            // Bus_off and Error_warning values were held before. The exception is dropped.
            try
            {
                Tx_pending = (canDriverIxxat.mCanCtl.LineStatus.IsTransmitPending);
                Bus_off = (canDriverIxxat.mCanCtl.LineStatus.IsBusOff);
                // Only ErrLimit sets Error_warning, and the other listed values clear it. A value
                // not listed leaves it as it was.
                status_line = canDriverIxxat.mCanCtl.LineStatus.ControllerStatus;
                switch (status_line)
                {
                    case CanCtrlStatus.TxPending:
                        Error_warning = false;
                        break;

                    case CanCtrlStatus.DataOverrun:
                        Error_warning = false;
                        break;

                    case CanCtrlStatus.ErrLimit:
                        Error_warning = true;
                        break;

                    case CanCtrlStatus.BusOff:
                        Error_warning = false;
                        break;

                    case CanCtrlStatus.InInit:
                        Error_warning = false;
                        break;
                }
            }
            catch
            {
            }

            response.Append("Z,");

            enable_state = can_number.ToString();
            // The decimal text of can_number is read back as hex. 0 and 1 print unchanged, while
            // 10 would print as 16.
            response.Append(Int16.Parse(enable_state, NumberStyles.HexNumber));
            response.Append(",");

            if (canDriverIxxat != null)
            {
                enable_interface = canDriverIxxat.Enable_interface;
            }

            // The bool is written as its text, mapped to "0" or "1", and parsed back, so the reply
            // gets a single digit.
            enable_state = enable_interface.ToString();
            if (enable_state == "True")
            {
                enable_state = "1";
            }
            if (enable_state == "False")
            {
                enable_state = "0";
            }
            response.Append(Int16.Parse(enable_state, NumberStyles.HexNumber));
            response.Append(",");

            // The bit rate is taken as four big-endian bytes written as eight hex digits, and the
            // first four are dropped. 500 gives 000001f4, then 01f4. Bits above 0xFFFF do not
            // reach the reply.
            bitrate_tmp = canDriverIxxat.get_bitRate();
            byte[] bytes = BitConverter.GetBytes(bitrate_tmp);
            sb = new StringBuilder(bytes.Length);

            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            foreach (byte b in bytes)
                sb.AppendFormat("{0:x2}", b);
            sb.Remove(0, 4);
            response.Append(sb);
            response.Append(",");

            enable_state = Tx_pending.ToString();
            if (enable_state == "True")
            {
                enable_state = "1";
            }
            if (enable_state == "False")
            {
                enable_state = "0";
            }
            is_transmt_pending_tmp_uint16 = Int16.Parse(enable_state, NumberStyles.HexNumber);
            response.Append(is_transmt_pending_tmp_uint16);
            response.Append(",");
            enable_state = Error_warning.ToString();
            if (enable_state == "True")
            {
                enable_state = "1";
            }
            if (enable_state == "False")
            {
                enable_state = "0";
            }
            error_warning_tmp_uint16 = Int16.Parse(enable_state, NumberStyles.HexNumber);
            response.Append(error_warning_tmp_uint16);
            response.Append(",");
            enable_state = Bus_off.ToString();
            if (enable_state == "True")
            {
                enable_state = "1";
            }
            if (enable_state == "False")
            {
                enable_state = "0";
            }
            bus_off_tmp_uint16 = Int16.Parse(enable_state, NumberStyles.HexNumber);
            response.Append(bus_off_tmp_uint16);
            response.Append("\r");
        }

        /// <summary>
        /// Builds the same digits as answer_status without separators and reads the whole string as
        /// one hex number. It is used only to detect changes.
        /// </summary>
        public int status_update()
        {
            CanCtrlStatus status_line = 0x00;
            int result_status;
            StringBuilder status_word = new StringBuilder();
            bool enable_interface = false;
            string enable_state;
            int enable_state_tmp;
            int bitrate_tmp;
            StringBuilder sb;
            int is_transmit_pending_tmp_uint16;
            int error_warning_tmp_uint16;
            int bus_off_tmp_uint16;

            try
            {
                Tx_pending = (canDriverIxxat.mCanCtl.LineStatus.IsTransmitPending);
                Bus_off = (canDriverIxxat.mCanCtl.LineStatus.IsBusOff);
                status_line = canDriverIxxat.mCanCtl.LineStatus.ControllerStatus;
                switch (status_line)
                {
                    case CanCtrlStatus.TxPending:
                        Error_warning = false;
                        break;

                    case CanCtrlStatus.DataOverrun:
                        Error_warning = false;
                        break;

                    case CanCtrlStatus.ErrLimit:
                        Error_warning = true;
                        break;

                    case CanCtrlStatus.BusOff:
                        Error_warning = false;
                        break;

                    case CanCtrlStatus.InInit:
                        Error_warning = false;
                        break;

                }
            }
            catch
            {
            }


            if (canDriverIxxat != null)
            {
                enable_interface = (canDriverIxxat.Enable_interface);
            }
            enable_state = enable_interface.ToString();
            if(enable_state=="True")
            {
                enable_state="1";
            }
            if(enable_state=="False")
            {
                enable_state="0";
            }
            // The resulting digit order is enable, four bit-rate digits, transmit pending, error
            // warning, bus off. Enabled at 500 with nothing pending gives "101f4000".
            enable_state_tmp = Int16.Parse(enable_state, NumberStyles.HexNumber);
            status_word.Append(enable_state_tmp);
            bitrate_tmp = canDriverIxxat.get_bitRate();
            byte[] bytes = BitConverter.GetBytes(bitrate_tmp);
            sb = new StringBuilder(bytes.Length);

            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            foreach (byte b in bytes)
                sb.AppendFormat("{0:x2}", b);
            // Keeps the low four hex digits of the bit rate, so the string is always eight digits
            // and, with a leading digit of 0 or 1, fits Int32.
            sb.Remove(0, 4);
            status_word.Append(sb);
            enable_state = Tx_pending.ToString();
            if (enable_state == "True")
            {
                enable_state = "1";
            }
            if (enable_state == "False")
            {
                enable_state = "0";
            }
            is_transmit_pending_tmp_uint16 = Int16.Parse(enable_state, NumberStyles.HexNumber);
            status_word.Append(is_transmit_pending_tmp_uint16);
            enable_state = Error_warning.ToString();
            if (enable_state == "True")
            {
                enable_state = "1";
            }
            if (enable_state == "False")
            {
                enable_state = "0";
            }
            error_warning_tmp_uint16 = Int16.Parse(enable_state, NumberStyles.HexNumber);
            status_word.Append(error_warning_tmp_uint16);
            enable_state = Bus_off.ToString();
            if (enable_state == "True")
            {
                enable_state = "1";
            }
            if (enable_state == "False")
            {
                enable_state = "0";
            }
            bus_off_tmp_uint16 = Int16.Parse(enable_state, NumberStyles.HexNumber);
            status_word.Append(bus_off_tmp_uint16);
            // "101f4000" read as hex is 0x101F4000, which is 270483456.
            result_status = Int32.Parse(status_word.ToString(), NumberStyles.HexNumber);


            return result_status;
        }

        /// <summary>
        /// Appends "L," and then one "&lt;interface number&gt;,Interface Ixxat\r" line per entry in
        /// the driver's interface list. Before a successful "i" it appends only "L,\r".
        /// </summary>
        public void answer_query()
        {
            int ixxat_interfaces_available = 0;
            ixxat_interface.interface_available interface_instance = new ixxat_interface.interface_available();

            if (canDriverIxxat.interfaces_Ixxat != null)
            {
                ixxat_interfaces_available = canDriverIxxat.interfaces_Ixxat.list_ixxat_interfaces.Count;
            }
            else
            {
                ixxat_interfaces_available = 0;
            }
            if (flag_init_ok)
            {

                response.Append("L,");



                // getInstance is called once per list entry, and each line shows the interface
                // number of the instance it returns.
                for (int index = 0; index < ixxat_interfaces_available; index++)
                {
                    interface_instance = canDriverIxxat.getInstance();
                    response.Append(interface_instance.interface_number);
                    response.Append(",");
                    response.Append("Interface Ixxat\r");
                }
            }
            else
            {
                response.Append("L,");
                response.Append("\r");
            }
        }

        /// <summary>
        /// Acknowledges with "O,&lt;n&gt;\r"; the driver's decimal interface number is read back as
        /// hex, as in answer_status.
        /// </summary>
        public void answer_enable_tx_notification()
        {

            response.Append("O,");
            string number_interfaceString = canDriverIxxat.number_interface.ToString();
            response.Append(Int16.Parse(number_interfaceString, NumberStyles.HexNumber));
            response.Append("\r");
        }

        /// <summary>
        /// Same acknowledgement format as answer_enable_tx_notification, used for "f".
        /// </summary>
        public void answer_filter_mask()
        {
            response.Append("O,");
            string number_interfaceString = canDriverIxxat.number_interface.ToString();
            response.Append(Int16.Parse(number_interfaceString, NumberStyles.HexNumber));
            response.Append("\r");
        }

        /// <summary>
        /// Chooses the SDO reply from the handler flags, checked in the order download, abort,
        /// timeout, handling error; the first one set wins. If none is set, nothing is appended.
        /// </summary>
        public void answer_CANOpen_SDO(int codeErrorEmergency, SDOhandler sdoHandlerChannel)
        {
            string strError = "";
            string numberID = "";


            numberID = sdoHandlerChannel.number_ID;
            // A confirmed transfer gives "CO,<n>,C,<node>\r".
            if (sdoHandlerChannel.sdo_download == true)
            {
                response.Append("CO,");
                string numberInterfaceString = canDriverIxxat.number_interface.ToString();
                response.Append(Int16.Parse(numberInterfaceString, NumberStyles.HexNumber));
                response.Append(",C,");
                // The handler's node ID is read as hex. For example, "605" is 0x605, which is
                // above 0x600 and so is shown as 5, while "600" is not above it and is shown as
                // "600".
                if (Int16.Parse(numberID, NumberStyles.HexNumber) > COB_ID_SLAVE)
                {
                    response.Append((Int16.Parse(numberID, NumberStyles.HexNumber) - COB_ID_SLAVE).ToString("x"));
                }
                else
                {
                    response.Append((Int16.Parse(numberID, NumberStyles.HexNumber)).ToString("x"));
                }

                response.Append("\r");
            }

            else if (sdoHandlerChannel.sdo_abort == true)
            {

                response.Append("CO,");
                string numberInterfaceString = canDriverIxxat.number_interface.ToString();
                response.Append(Int16.Parse(numberInterfaceString, NumberStyles.HexNumber));
                response.Append(",A,");
                if (Int16.Parse(numberID, NumberStyles.HexNumber) > COB_ID_SLAVE)
                {
                    response.Append((Int16.Parse(numberID, NumberStyles.HexNumber) - COB_ID_SLAVE).ToString("x"));
                }
                else
                {
                    response.Append((Int16.Parse(numberID, NumberStyles.HexNumber)).ToString("x"));
                }
                response.Append(",R,");
                // An abort reply ends with ",R," and the handler's codeErrorEmergency in lowercase
                // hex.
                strError = sdoHandlerChannel.codeErrorEmergency.ToString("x");
                response.Append(strError);

                response.Append("\r");

            }

            else if (sdoHandlerChannel.sdo_timeout == true)
            {
                response.Append("CO,");
                string numberInterfaceString = canDriverIxxat.number_interface.ToString();
                response.Append(Int16.Parse(numberInterfaceString, NumberStyles.HexNumber));
                response.Append(",A,");
                if (Int16.Parse(numberID, NumberStyles.HexNumber) > COB_ID_SLAVE)
                {
                    response.Append((Int16.Parse(numberID, NumberStyles.HexNumber) - COB_ID_SLAVE).ToString("x"));
                }
                else
                {
                    response.Append((Int16.Parse(numberID, NumberStyles.HexNumber)).ToString("x"));
                }

                response.Append(",L,");
                // A timeout is reported as an abort with ",L," and SDO_CMD_TIMEOUT, which prints
                // as "5040000".
                strError = SDO_CMD_TIMEOUT.ToString("x");
                response.Append(strError);

                response.Append("\r");
            }
            else if (sdoHandlerChannel.sdo_handling_error == true)
            {
                response.Append("CO,");
                string numberInterfaceString = canDriverIxxat.number_interface.ToString();
                response.Append(Int16.Parse(numberInterfaceString, NumberStyles.HexNumber));
                // A handling error reports only the interface and a fixed text, with no node ID.
                response.Append(",E");

                response.Append(",SDO_Command_not_valid");


                response.Append("\r");
                // The error is reported, so it no longer holds back the next command or its reply.
                // The download, abort and timeout flags are left for the SDO handler to reset.
                sdoHandlerChannel.sdo_handling_error = false;
                sdoHandlerChannel.sdo_general_error = false;
                syntax_error_msg = false;
            }
        }
    }
}
