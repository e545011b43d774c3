/*
 * Serves one TCP client of a line-based CAN-over-IP text protocol. A worker thread started by
 * Init_ClientHandler runs Process, which splits incoming text on CR, LF or NUL and hands each line
 * to ProcessDataReceived. There parse_string checks the line and fills CanOverIp's fields,
 * CanOverIp runs it on the bus, and the reply goes back to this client, or to every client when
 * the interface status changed. After the first command with the interface enabled, a second
 * thread reads this client's own CAN channel and forwards frames that pass the client's id/mask
 * table as M lines; sent frames and SDO results go out as N and CO lines. Writers take the network
 * stream object as a lock. A quit, a failed write, a closed peer or an I/O error removes the
 * handler from the listener's shared list, and the last client to leave resets the adapter driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using Ixxat.Vci3.Bal.Can;
using Ixxat.Vci3.Bal;
using CANStack;

namespace Tcp_server_queue
{
    /// <summary>
    /// One instance exists per accepted connection. Process and ReceiveThreadFunc run on separate
    /// threads and share the fields below. Every write to networkStream, from either thread or from
    /// another client's broadcast, locks the stream object itself, so lines from different writers
    /// are never interleaved.
    /// </summary>
    public class ClientHandler
    {
        /// <summary>
        /// Holds received text that has not yet reached a line delimiter. Process appends each read
        /// here and removes every complete line it handles, so a command split across two reads is
        /// joined again before it is parsed.
        /// </summary>
        public StringBuilder sb = new StringBuilder();
        //Number of int elements needed to be send to can interface
        private int[] data_elements = new int[8];

        /// <summary>
        /// Upper bound on the comma-separated word count of a co command. parse_string rejects a
        /// longer co line with error code 48.
        /// </summary>
        public const int CANOPEN_LENGTH = 9;

        /// <summary>
        /// Values returned by Init_ClientHandler: 1 when the worker thread started, and 0 when
        /// creating or starting it threw.
        /// </summary>
        const int CLIENT_INIT_OK = 1;
        const int CLIENT_INIT_NOT_OK = 0;
        /// <summary>
        /// Identifies this handler in the listener's shared list and tags this client's entries in
        /// tableMessages. Every removal loop and every filter lookup in this class matches on this
        /// number through Number_of_Client or numberClient.
        /// </summary>
        public int numberClient;//Attribute to indentify the client
        public TcpClient ClientSocket;//TCP Object client
        public NetworkStream networkStream;
        /// <summary>
        /// Cleared by each teardown path in this class. Process ends its inner and outer loops once
        /// it is false, and Alive reports it to other code.
        /// </summary>
        public bool ContinueProcess;

        /// <summary>
        /// Read buffer sized in the constructor to the socket's ReceiveBufferSize. Its length also
        /// caps how much unterminated text Process keeps in sb before throwing it away.
        /// </summary>
        public byte[] bytes;
        /// <summary>
        /// Words of the last command line, lowercased and split on commas by parse_string.
        /// ProcessDataReceived passes them to CanOverIp and compares positions 4 and 5 with the
        /// index and subindex of an SDO reply.
        /// </summary>
        public string[] words;

        //Can handling
        public CanOverIp canOverIp;
        /// <summary>
        /// Adapter driver passed to the constructor and shared with the CanOverIp and SDOhandler
        /// built there. Its controller, bit rate and Enable_interface flag are changed in this
        /// class, and the last client to leave resets them.
        /// </summary>
        public CanDriverIxxat canDriverIxxat;
        public ixxat_interface interfaceList;
        /// <summary>
        /// Mutex array passed unchanged to CanOverIp.prepare_data_to_CanOverIp with every command.
        /// </summary>
        public Mutex[] Client_mux;
        /// <summary>
        /// Replaced with the list from SynchronousSocketListener.getInstanceList before each use in
        /// this class, so the list made in the constructor is never read here.
        /// </summary>
        public List<ClientHandler> clientsList;
        public StringBuilder command_store = new StringBuilder();
        /// <summary>
        /// Filled line by line by command_parse and emptied after every non-empty line that
        /// ProcessDataReceived handles.
        /// </summary>
        public List<string> command_data_tcp;
        public QueryPerformanceTimer ClockTimer = new QueryPerformanceTimer();

        //Can message handling
        public string command_save;
        //Identificación de Hilo
        public Thread ThreadTask;
        /// <summary>
        /// This client's own CAN channel, opened on first need by start_thread_rx_message. Null
        /// means it is not open yet or was released by the quit or I/O error path, and the cleanup
        /// code tests it before disposing.
        /// </summary>
        public ICanChannel mCanChn_thread = null;
        public float counterSDO = 0;
        public int codeErrorEmergency;
        /// <summary>
        /// Stop flag for ReceiveThreadFunc. It is true until start_thread_rx_message starts the
        /// thread, and it is set back to true by each cleanup path and by the thread itself when an
        /// exception occurs.
        /// </summary>
        public bool rx_terminate = true;
        /// <summary>
        /// Writer and reader of mCanChn_thread. Commands send through txChannel by way of
        /// CanOverIp, and ReceiveThreadFunc polls rxChannel.
        /// </summary>
        public ICanMessageWriter txChannel;
        public ICanMessageReader rxChannel;
        public SDOhandler sdoHandlerChannel;
        /// <summary>
        /// Assigned to rxChannel so that the channel signals it when frames arrive.
        /// ReceiveThreadFunc waits on it for up to cstRxThreadTimeout when the reader is empty.
        /// </summary>
        public AutoResetEvent mRxEvent;
        public Thread rxThread;
        /// <summary>
        /// Frame most recently read by ReceiveThreadFunc. Within this class only that thread writes
        /// it.
        /// </summary>
        public CanMessage canMessage;
        /// <summary>
        /// Created by start_thread_rx_message the first time the channel is opened, if they are
        /// still null.
        /// </summary>
        public QueueCanMessage queueCanMessage;
        public QueueCanMessage queueCanMessage_TX;
        /// <summary>
        /// Last filter entry that RX_notification looked at. It keeps its value between calls, and
        /// RX_notification reads its rx_Cob after the loop.
        /// </summary>
        public table_can_messages.client_messages messages_current = new table_can_messages.client_messages();
        /// <summary>
        /// This client's table of filter entries. An f command adds one entry for each valid
        /// id/mask pair and can remove the rx_Cob entries. A v command with flag 0 removes one
        /// tx_notification entry.
        /// </summary>
        public table_can_messages tableMessages = new table_can_messages();
        //sdo_message_notification data
        public int dataThread = 0;
        /// <summary>
        /// Index and subindex taken from the last SDO upload reply that matched in
        /// ProcessDataReceived.
        /// </summary>
        public int index;
        public int subindex;
        //Declaración de hilos
        private Mutex mut = new Mutex();
        /// <summary>
        /// Taken by ReceiveThreadFunc around each RX_notification call.
        /// </summary>
        private Mutex mutRx = new Mutex();
        /// <summary>
        /// Milliseconds that ReceiveThreadFunc waits on mRxEvent when no frame is pending, so an
        /// idle thread rechecks rx_terminate about every 100 ms.
        /// </summary>
        const int cstRxThreadTimeout = 100;
        /// <summary>
        /// Number of id/mask pairs in the last f command that had an even word count.
        /// </summary>
        public int filterCoupleNum = 1;


        /// <summary>
        /// Sets up the connection state but starts no thread; Init_ClientHandler must be called
        /// next. The CanOverIp and SDOhandler built here wrap the same driver object that is passed
        /// in.
        /// </summary>
        public ClientHandler(TcpClient ClientSocket, int clientNbr, CanDriverIxxat CanDriverIxxat, ixxat_interface interfaceList, Mutex[] mux)
        {

            numberClient = clientNbr;
            // A 500 ms receive timeout is put on the socket here. Process later sets the stream's
            // ReadTimeout to -1, so its reads wait without a limit.
            ClientSocket.ReceiveTimeout = 500;
            this.ClientSocket = ClientSocket;
            networkStream = ClientSocket.GetStream();
            // One buffer per client, reused for every read in Process.
            bytes = new byte[ClientSocket.ReceiveBufferSize];
            ContinueProcess = true;

            canDriverIxxat = CanDriverIxxat;
            canOverIp = new CanOverIp(canDriverIxxat);
            this.interfaceList = interfaceList;
            clientsList = new List<ClientHandler>();
            command_data_tcp = new List<string>();
            Client_mux = mux;
            sdoHandlerChannel = new SDOhandler(canDriverIxxat);
        }

        /// <summary>
        /// Starts Process on a new thread and returns 1 or 0. An exception from creating or
        /// starting the thread becomes 0 instead of propagating to the caller.
        /// </summary>
        public int Init_ClientHandler()
        {
            try
            {
                ThreadTask = new Thread(new ThreadStart(Process));
                ThreadTask.Start();
                return CLIENT_INIT_OK;
            }
            catch
            {
                return CLIENT_INIT_NOT_OK;
            }

        }

        /// <summary>
        /// This is the worker loop. It reads until the client sends "q", a reply cannot be written,
        /// the peer closes (a read returns 0) or an IOException occurs, and each way out does its
        /// own cleanup.
        /// </summary>
        public void Process()
        {
            int bytesRead;
            // CR, LF and NUL each end a command. A CR LF pair therefore gives the command and then
            // an empty line, which ProcessDataReceived ignores.
            Char[] whiteSpace = new char[] { '\r', '\n', '\0' };
            string strReceived;
            strReceived = "";
            ClientHandler found_client;
            StringBuilder dataReceived;
            string sdata;
            int pos;
            int EndPos;
            int nClients;
            int i;
            // Set only when Read returns 0. It picks the peer-closed cleanup branch after the loop
            // instead of the branch used after a quit or failed write.
            bool connection_closed = false;
            {
                try
                {
                    // -1 means no timeout, so Read blocks until data arrives, the peer closes (0
                    // bytes) or an exception is thrown.
                    networkStream.ReadTimeout = -1;
                    do
                    {
                        // Reads at most one buffer. One command may arrive split across reads, and
                        // one read may hold several commands; sb and the inner loop handle both
                        // cases.
                        bytesRead = networkStream.Read(bytes, 0, bytes.Length);
                        if (bytesRead == 0) { connection_closed = true; break; }
                        // dataReceived refers to the same StringBuilder as sb, because Append
                        // returns its own instance.
                        dataReceived = sb.Append(Encoding.UTF8.GetString(bytes, 0, bytesRead));
                        // Handles every complete line now in sb. It stops early once a command has
                        // cleared ContinueProcess.
                        while (sb.Length > 0 && ContinueProcess)
                        {
                            sdata = dataReceived.ToString();

                            // Position of the earliest CR, LF or NUL, or -1 when the text has
                            // none.
                            pos = sdata.IndexOfAny(whiteSpace);

                            // No delimiter yet, so the partial line stays in sb for the next read.
                            // If it has grown past the buffer size without a delimiter, it is
                            // dropped: with a 8192-byte buffer, a 9000-character unterminated line
                            // is discarded and parsing starts again with the next read.
                            if (pos == -1)
                            {
                                strReceived = "";
                                sdata = null;
                                if (sb.Length > bytes.Length)
                                {
                                    sb.Length = 0;
                                }
                                break;
                            }

                            strReceived = sdata.Substring(0, pos);
                            sdata = sdata.Substring(pos + 1);
                            // The text before the delimiter is the command, and removing EndPos +
                            // 1 characters from sb drops it together with its delimiter. For
                            // "t,01,123,aa" followed by CR, EndPos is 11 and 12 characters are
                            // removed.
                            EndPos = strReceived.Length;
                            sb.Remove(0, EndPos + 1);
                            // Runs the command to completion, including its reply write and
                            // possible teardown, before the next line is taken from sb.
                            ProcessDataReceived(strReceived);
                            try
                            {
                                // Reading LineStatus only probes the controller; the empty body
                                // does nothing. If the read throws, the catch marks the interface
                                // disabled, disposes the controller and gives both receive threads
                                // up to 10 ms to finish.
                                if (canDriverIxxat.mCanCtl != null && canDriverIxxat.mCanCtl.LineStatus.OperatingMode != CanOperatingModes.Reset) { }
                            }
                            catch
                            {
                                canDriverIxxat.Enable_interface = false;
                                canDriverIxxat.dispose_can_controller();
                                if (rxThread != null)
                                {
                                    rxThread.Join(10);
                                }
                                if (sdoHandlerChannel.SDO_rxThread != null)
                                {
                                    sdoHandlerChannel.SDO_rxThread.Join(10);
                                }
                            }
                        }
                    } while (canOverIp.command != "q" && ContinueProcess);
                    // Reached after "q" or a failed reply write. This path closes the socket and
                    // channels but does not remove the client from the listener list.
                    if (!connection_closed)
                    {
                        // Locks the stream object that every writer also locks, so no reply or
                        // notification is partly written when the stream closes.
                        lock (networkStream)
                        {
                            networkStream.Close();
                        }
                        ClientSocket.Close();
                        // A non-null rxChannel means start_thread_rx_message opened this client's
                        // channel. Reader, writer, event and channel are released together, and
                        // rx_terminate stops the receive loop.
                        if (rxChannel != null)
                        {
                            rxChannel.Dispose();
                            txChannel.Dispose();
                            mRxEvent.Close();
                            rx_terminate = true;
                            mCanChn_thread.Dispose();
                            mCanChn_thread = null;
                        }
                        // The SDO handler's channel is released the same way, and then all its
                        // state flags are cleared so nothing from this session is reported later.
                        if (sdoHandlerChannel.SDO_rxChannel != null)
                        {
                            sdoHandlerChannel.SDO_rxChannel.Dispose();
                            sdoHandlerChannel.SDO_txChannel.Dispose();
                            sdoHandlerChannel.mRxSDOEvent.Close();
                            sdoHandlerChannel.SDO_rx_terminate = true;
                            sdoHandlerChannel.initSDOChannels = false;
                            if (sdoHandlerChannel.mCanChn_SDO_thread != null)
                            {
                                sdoHandlerChannel.mCanChn_SDO_thread.Dispose();
                            }
                            sdoHandlerChannel.mCanChn_SDO_thread = null;
                            sdoHandlerChannel.sdo_upload = false;
                            sdoHandlerChannel.sdo_download = false;
                            sdoHandlerChannel.sdo_download_segmented = false;
                            sdoHandlerChannel.sdo_abort = false;
                            sdoHandlerChannel.sdo_timeout = false;
                            sdoHandlerChannel.sdo_general_error = false;
                            sdoHandlerChannel.sdo_handling_error = false;

                        }
                        ContinueProcess = false;
                    }
                    else
                    {
                        // Peer-closed branch: stops both receive loops and clears the SDO flags,
                        // then removes this handler from the shared list.
                        rx_terminate = true;
                        if (sdoHandlerChannel != null)
                        {
                            sdoHandlerChannel.SDO_rx_terminate = true;
                            sdoHandlerChannel.sdo_upload = false;
                            sdoHandlerChannel.sdo_download = false;
                            sdoHandlerChannel.sdo_download_segmented = false;
                            sdoHandlerChannel.sdo_abort = false;
                            sdoHandlerChannel.sdo_timeout = false;
                            sdoHandlerChannel.sdo_general_error = false;
                            sdoHandlerChannel.sdo_handling_error = false;
                        }
                        // Removes this handler from the shared list. The loop runs once per entry,
                        // and each pass finds the first entry with this client number and removes
                        // it. Once none is left, Find returns null and Remove does nothing. With
                        // three entries, one of them this client, the first pass removes it and
                        // the other two change nothing.
                        clientsList = SynchronousSocketListener.getInstanceList();
                        nClients = clientsList.Count;
                        // The lock covers only the for loop that follows, not the Count reads
                        // around it.
                        lock (clientsList)
                        for (i = 0; i < nClients; i++)
                        {
                            found_client = clientsList.Find(delegate(ClientHandler client_find) { return client_find.Number_of_Client == Number_of_Client; });
                            clientsList.Remove(found_client);
                        }
                        // The Count after removal decides whether this was the last client.
                        nClients = clientsList.Count;
                        // Both channels are this client's own and go with it. Only the last client
                        // resets the adapter: it returns the bit rate to 125 and disposes the
                        // controller, so the next client starts from that state.
                        if (mCanChn_thread != null)
                        {
                            mCanChn_thread.Dispose();
                        }
                        if (sdoHandlerChannel.mCanChn_SDO_thread != null)
                        {
                            sdoHandlerChannel.mCanChn_SDO_thread.Dispose();
                        }
                        if (nClients == 0)
                        {
                            canDriverIxxat.set_bitRate(125);
                            canDriverIxxat.dispose_can_controller();
                            canDriverIxxat.Enable_interface = false;
                        }
                    }
                }
                catch (IOException)
                {
                    // IOException from a read or a write in this thread: closes the stream and
                    // socket, releases this client's channels, clears the SDO state and leaves the
                    // shared list. If it was the last client, it resets the adapter.
                    ContinueProcess = false;
                    lock (networkStream)
                    {
                        networkStream.Close();
                    }
                    ClientSocket.Close();
                    if (rxChannel != null)
                    {
                        rxChannel.Dispose();
                        txChannel.Dispose();
                        mRxEvent.Close();
                        rx_terminate = true;
                        mCanChn_thread.Dispose();
                        mCanChn_thread = null;
                    }
                    if (sdoHandlerChannel.SDO_rxChannel != null)
                    {
                        sdoHandlerChannel.SDO_rxChannel.Dispose();
                        sdoHandlerChannel.SDO_txChannel.Dispose();
                        sdoHandlerChannel.mRxSDOEvent.Close();
                        sdoHandlerChannel.SDO_rx_terminate = true;
                        sdoHandlerChannel.initSDOChannels = false;
                        if (sdoHandlerChannel.mCanChn_SDO_thread != null)
                        {
                            sdoHandlerChannel.mCanChn_SDO_thread.Dispose();
                        }
                        sdoHandlerChannel.mCanChn_SDO_thread = null;
                        sdoHandlerChannel.sdo_upload = false;
                        sdoHandlerChannel.sdo_download = false;
                        sdoHandlerChannel.sdo_download_segmented = false;
                        sdoHandlerChannel.sdo_abort = false;
                        sdoHandlerChannel.sdo_timeout = false;
                        sdoHandlerChannel.sdo_general_error = false;
                        sdoHandlerChannel.sdo_handling_error = false;
                    }
                    // Repeats the stop and the flag clearing, so they also happen when
                    // SDO_rxChannel was null and the block above was skipped.
                    rx_terminate = true;
                    if (sdoHandlerChannel != null)
                    {
                        sdoHandlerChannel.SDO_rx_terminate = true;
                        sdoHandlerChannel.sdo_upload = false;
                        sdoHandlerChannel.sdo_download = false;
                        sdoHandlerChannel.sdo_download_segmented = false;
                        sdoHandlerChannel.sdo_abort = false;
                        sdoHandlerChannel.sdo_timeout = false;
                        sdoHandlerChannel.sdo_general_error = false;
                        sdoHandlerChannel.sdo_handling_error = false;
                    }
                    // Same once-per-entry removal as in the peer-closed branch, done before the
                    // Count check so that the check sees the list without this client.
                    clientsList = SynchronousSocketListener.getInstanceList();
                    nClients = clientsList.Count;
                    lock (clientsList)
                    for (i = 0; i < nClients; i++)
                    {
                        found_client = clientsList.Find(delegate(ClientHandler client_find) { return client_find.Number_of_Client == Number_of_Client; });
                        clientsList.Remove(found_client);
                    }
                    nClients = clientsList.Count;
                    if (nClients == 0)
                    {
                        if (mCanChn_thread != null)
                        {
                            mCanChn_thread.Dispose();
                        }
                        if (sdoHandlerChannel.mCanChn_SDO_thread != null)
                        {
                            sdoHandlerChannel.mCanChn_SDO_thread.Dispose();
                        }
                        canDriverIxxat.set_bitRate(125);
                        canDriverIxxat.dispose_can_controller();
                        canDriverIxxat.Enable_interface = false;
                    }
                }
                catch (SocketException)
                {
                    // A SocketException only marks the handler as ended; nothing is closed or
                    // removed here.
                    ContinueProcess = false;
                }
            }
        }

        /// <summary>
        /// Runs one command line. parse_string checks it and sets CanOverIp's error state,
        /// CanOverIp executes it, TX, RTR and SDO notifications are written, and then the reply
        /// goes to this client or to all clients. A quit or a failed reply write ends the session
        /// here: the handler leaves the shared list, the last client resets the adapter, and the
        /// socket is closed.
        /// </summary>
        void ProcessDataReceived(string message)
        {
            bool error;
            error = false;
            int threadNumber;
            int threadNumber_rx;
            int nClients;
            threadNumber = 0;
            threadNumber_rx = 0;
            ClientHandler found_client;
            string temp_index_notification;
            string temp_subindex_notification;
            byte[] mbyte_data;
            // Empty lines, such as the second half of a CR LF pair, are ignored and do not clear
            // command_data_tcp.
            if (message.Length > 0)
            {
                // A result of false means a command word was examined, valid or not. Errors travel
                // in canOverIp.syntax_error_msg and error_code, not in this result.
                if (parse_string(message) == false)
                {
                    message = "";
                    // Managed id of the worker thread running this command. It is passed to
                    // CanOverIp and compared again in the SDO check below.
                    threadNumber = System.Threading.Thread.CurrentThread.ManagedThreadId;//returns the initial callee thread
                    // Executes the parsed words on the CAN side through txChannel and the SDO
                    // handler. canOverIp.command, which the checks below and Process's loop
                    // condition read, is examined right after this call.
                    canOverIp.prepare_data_to_CanOverIp(words, txChannel, numberClient, sdoHandlerChannel, threadNumber, networkStream, Client_mux);
                    // The frame just sent is announced before the reply: "N," after "t", "P," after "r".
                    if (canOverIp.command == "t")
                    {
                        TX_notification(canDriverIxxat);
                    }
                    else if (canOverIp.command == "r" && canDriverIxxat.queueCanMessage_TX != null)
                    {
                        // For r, one frame is taken from the driver's TX queue, and the RTR
                        // notification is sent only if the dequeue reports a frame.
                        bool remoteFrameSent = false;
                        CanMessage remoteFrame = canDriverIxxat.queueCanMessage_TX.Dequeue(ref remoteFrameSent);
                        if (remoteFrameSent)
                        {
                            SynchronousSocketListener.RTR_notification(canDriverIxxat, remoteFrame);
                        }
                    }
                    // Opens this client's receive channel and thread on the first command after
                    // the interface is enabled. Later calls find both already set and do nothing.
                    if (canDriverIxxat.Enable_interface)
                    {
                        start_thread_rx_message();
                    }
                    // q marks the session for teardown in the finally block below, even when the
                    // reply write succeeds.
                    if (canOverIp.command == "q")
                    {
                        error = true;
                    }
                    else
                    {
                        error = false;
                    }
                    // Called before the SDO checks. The reply text sent further down is read from
                    // canOverIp.response.
                    canOverIp.answer_to_client(canOverIp.command, codeErrorEmergency, sdoHandlerChannel);
                    // After an expedited upload, the received SDO reply is reported only if its
                    // identifier is the node id plus 1408 (0x580) and its index and subindex equal
                    // words 4 and 5 of this co command.
                    if (sdoHandlerChannel.sdo_upload == true)
                    {
                        lock (this)
                        {
                            // number_ID is hex text, so node "5" plus 1408 gives 0x585, the
                            // identifier the reply must carry.
                            if (Int16.Parse(sdoHandlerChannel.number_ID, System.Globalization.NumberStyles.HexNumber) + 1408 == sdoHandlerChannel.rxChannel.messageReceive.Identifier)
                            {
                                // The index is little-endian in data bytes 1 and 2: bytes 0x00 and
                                // 0x10 give 0x1000, printed "1000". A subindex byte of 1 prints
                                // "01". Both are lowercase, like the lowercased words they are
                                // compared with.
                                index = (sdoHandlerChannel.rxChannel.messageReceive.get_Data(2) << 8) + sdoHandlerChannel.rxChannel.messageReceive.get_Data(1);

                                subindex = sdoHandlerChannel.rxChannel.messageReceive.get_Data(3);
                                temp_index_notification = index.ToString("x4");
                                temp_subindex_notification = subindex.ToString("x2");
                                threadNumber_rx = System.Threading.Thread.CurrentThread.ManagedThreadId;
                                // & binds tighter than &&, so the word-count test and the co test
                                // are evaluated first. A false result stops before words[4] and
                                // words[5] are indexed.
                                if ((words.Length >= 6) & (words[0].ToLower() == "co") && words[4] == temp_index_notification & words[5] == temp_subindex_notification && threadNumber_rx == threadNumber)
                                {
                                    SDO_Message_notification(canDriverIxxat, sdoHandlerChannel.rxChannel.messageReceive);
                                }
                            }
                        }
                    }
                    // Segmented transfers need only the identifier match. SDO_Message_notification
                    // then chooses the segmented or expedited text.
                    if ((sdoHandlerChannel.sdo_upload_segmented == true) | (sdoHandlerChannel.sdo_download_segmented == true))
                    {
                        lock (this)
                        {
                            if (Int16.Parse(sdoHandlerChannel.number_ID, System.Globalization.NumberStyles.HexNumber) + 1408 == sdoHandlerChannel.rxChannel.messageReceive.Identifier)
                            {
                                SDO_Message_notification(canDriverIxxat, sdoHandlerChannel.rxChannel.messageReceive);
                            }
                        }
                    }
                    // t gets no reply text here; its only output is the N line from
                    // TX_notification.
                    if (canOverIp.command != "t")
                    {
                        // ASCII bytes of the response. When the response is empty, no write is
                        // made below.
                        mbyte_data = Encoding.ASCII.GetBytes(canOverIp.response.ToString());
                        try
                        {
                            clientsList = SynchronousSocketListener.getInstanceList();
                            // Interface status changes are sent to every connected client, each
                            // write under that client's own stream lock, while the list is locked
                            // against clients coming and going. Other replies go only to this client.
                            if (canOverIp.interface_change_status)
                            {
                                lock (clientsList)
                                foreach (ClientHandler cli in clientsList)
                                {
                                    lock (cli.networkStream)
                                    {
                                        if (mbyte_data.Length > 0)
                                            cli.networkStream.Write(mbyte_data, 0, mbyte_data.Length);
                                    }
                                }
                                // The flag is cleared only after every client has been written, so
                                // an exception part way through the broadcast leaves it set.
                                canOverIp.interface_change_status = false;
                            }
                            else
                            {
                                lock (networkStream)
                                {
                                    if (mbyte_data.Length > 0)
                                        networkStream.Write(mbyte_data, 0, mbyte_data.Length);
                                }
                            }
                            // After the reply is written, the SDO handler's SDO_network event is
                            // set, if one exists.
                            if (sdoHandlerChannel.SDO_network != null)
                            {
                                sdoHandlerChannel.SDO_network.Set();
                            }

                        }
                        catch (Exception)
                        {
                            // Any exception from the writes above, including one from another
                            // client's stream during a broadcast, is handled like a quit: the
                            // receive thread is stopped and the finally block ends this session.
                            error = true;
                            if (error == true)
                            {
                                rx_terminate = true;
                                if (rxThread != null && rxThread.IsAlive)
                                {
                                    rxThread.Abort();
                                }
                            }
                        }
                        finally
                        {
                            // The response buffer is emptied whether or not the write succeeded,
                            // so the next command starts with empty text.
                            canOverIp.response.Length = 0;
                            // Teardown after a quit or a failed write.
                            if (error == true)
                            {
                                if (rxThread != null)
                                {
                                    // Gives the receive thread up to 10 ms to finish before the
                                    // channel may be disposed below.
                                    rxThread.Join(10);
                                }
                                clientsList = SynchronousSocketListener.getInstanceList();
                                nClients = clientsList.Count;
                                // Same once-per-entry removal as in Process. It runs before the
                                // Count check, so the check sees the list without this client.
                                lock (clientsList)
                                for (int i = 0; i < nClients; i++)
                                {
                                    found_client = clientsList.Find(delegate(ClientHandler client_find) { return client_find.Number_of_Client == Number_of_Client; });
                                    clientsList.Remove(found_client);
                                }
                                nClients = clientsList.Count;
                                // Only the last client resets the adapter. The bit rate goes back
                                // to the value 125, the controller is disposed, the interface is
                                // marked disabled and the SDO flags are cleared.
                                if (nClients == 0)
                                {
                                    if (mCanChn_thread != null)
                                    {
                                        mCanChn_thread.Dispose();
                                    }
                                    canDriverIxxat.set_bitRate(125);
                                    canDriverIxxat.dispose_can_controller();
                                    canDriverIxxat.Enable_interface = false;
                                    sdoHandlerChannel.sdo_upload = false;
                                    sdoHandlerChannel.sdo_download = false;
                                    sdoHandlerChannel.sdo_download_segmented = false;
                                    sdoHandlerChannel.sdo_abort = false;
                                    sdoHandlerChannel.sdo_timeout = false;
                                    sdoHandlerChannel.sdo_general_error = false;
                                    sdoHandlerChannel.sdo_handling_error = false;

                                }
                                // Closing here ends Process too. ContinueProcess false stops both
                                // of its loops, and its branch for a connection not closed by the
                                // peer then releases the channels.
                                lock (networkStream)
                                {
                                    networkStream.Close();
                                }
                                ClientSocket.Close();
                                ContinueProcess = false;
                            }

                        }

                    }

                }
                // Emptied after every non-empty line, whatever parse_string returned.
                command_data_tcp.Clear();
            }
        }

        /// <summary>
        /// Closes the stream and then the socket, without taking the stream lock used by the
        /// writers.
        /// </summary>
        public void Close()
        {
            networkStream.Close();
            ClientSocket.Close();
        }

        /// <summary>
        /// True until one of the teardown paths clears ContinueProcess.
        /// </summary>
        public bool Alive
        {
            get
            {
                return ContinueProcess;
            }
        }
        /// <summary>
        /// Returns the driver's receive queue, not this handler's own queueCanMessage field.
        /// </summary>
        public QueueCanMessage queueCanMessageReference
        {
            get
            {
                return canDriverIxxat.queueCanMessage;
            }
        }
        /// <summary>
        /// Read-only view of numberClient, used by every removal lookup.
        /// </summary>
        public int Number_of_Client
        {
            get
            {
                return numberClient;
            }
        }

        StringBuilder command = new StringBuilder();
        StringBuilder command_old = new StringBuilder();
        /// <summary>
        /// Lowercases the input and adds one entry to command_data_tcp per CR or LF, holding the
        /// text before it. It returns true if any delimiter was seen. Text after the last delimiter
        /// is dropped, and a CR LF pair adds an empty entry, so "a", CR, LF, "b" adds "a" and "",
        /// returns true and loses "b".
        /// </summary>
        public bool command_parse(string data_Received)
        {
            StringBuilder temp_sData = new StringBuilder();
            bool processed_String;
            processed_String = false;

            data_Received = data_Received.ToLower();
            if (data_Received.Length > 0)
            {
                int size = data_Received.Length;
                for (int i = 0; i < size; i++)
                {
                    // Check for the message delimiter.
                    if (data_Received[i] == '\n' || data_Received[i] == '\r')
                    {
                        command_data_tcp.Add(temp_sData.ToString());
                        if (temp_sData.Length > 0)
                        {
                            temp_sData.Length = 0;
                        }
                        processed_String = true;
                    }
                    else
                    {
                        temp_sData.Append(data_Received[i]);
                    }
                }
            }
            return processed_String;
        }

        /// <summary>
        /// Lowercases the line, splits it on commas and checks the command in words[0]: its word
        /// count, the hex interface number in words[1] against canDriverIxxat.number_interface, and
        /// its own arguments. Results go to canOverIp fields and to tableMessages. It returns true
        /// only for an empty line or when the outer catch of the f branch runs, and false in every
        /// other case.
        /// </summary>
        public bool parse_string(string data_Received)
        {
            byte[] temp_data = new byte[8];
            Char[] whiteSpace = new char[] { ',' };
            string tempWord = " ";    //creation of a temporal var
            string readWord = " ";
            string aux;
            string temp_words;
            bool cond_lec = true;
            int number_data_to_send = 0;
            bool send_data = false;
            int message_count = 0;
            int interface_number = 0;

            data_Received = data_Received.ToLower();
            // The line is split on commas only. "t,01,123,0a0b" gives four words, and a trailing
            // comma adds an empty word.
            words = data_Received.Split(whiteSpace);
            int nmb_word = words.Length;
            int size_string = data_Received.Length;


            if (size_string > 0)
            {
                // Every branch except the CR and LF cases sets i to nmb_word, so only words[0]
                // chooses a command and the body runs once for a normal line. Arguments are then
                // read at i + 1, i + 2 or fixed positions.
                for (int i = 0; i < nmb_word; i++)
                {
                    temp_words = words[i];
                    switch (temp_words)
                    {
                        // i takes at most three words. Within this method nothing else about it is
                        // checked.
                        case "i":                   //Si se recibe i (varios argumentos) -> verifica la i
                            if (words.Length > 3)
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 48;
                            }
                            else
                            {
                                aux = words[i];
                                if (aux == "i")
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                }
                                else
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 48;
                                }
                                break;
                            }
                            break;
                        // q takes at most three words. A valid q leaves the error state as it was.
                        case "q":                   //Si se recibe q (varios argumentos) -> verifica la q
                            if (words.Length > 3)
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 48;
                            }
                            else
                            {
                                tempWord = words[0];
                                if (tempWord == "q")
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    break;
                                }
                                else
                                {
                                    words[i] = "0";
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 48;
                                    break;
                                }
                            }
                            break;
                        // co accepts two to CANOPEN_LENGTH words. The interface in words[1] must
                        // equal the driver's number_interface; on a match the error flag and code
                        // are reset, and a missing, unparsable or different interface gives code
                        // 50.
                        case "co":                  //Si se recibe co (varios argumentos) -> verifica la co
                            if (words.Length > CANOPEN_LENGTH)
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 48;
                            }
                            else
                            {
                                if (words.Length == 1)
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                    break;
                                }
                                try
                                {
                                    aux = words[i + 1];
                                    // Int16.Parse with HexNumber reads "01" as 1 and "0a" as 10.
                                    // Text that is not hex throws, and the catch reports code 50.
                                    interface_number = Int16.Parse(aux, System.Globalization.NumberStyles.HexNumber);
                                    if (interface_number == canDriverIxxat.number_interface)
                                    {
                                        i = nmb_word;
                                        cond_lec = false;
                                        canOverIp.syntax_error_msg = false;
                                        canOverIp.error_code = 0;
                                        break;
                                    }
                                    else
                                    {
                                        i = nmb_word;
                                        cond_lec = false;
                                        canOverIp.syntax_error_msg = true;
                                        canOverIp.error_code = 50;
                                    }
                                }
                                catch
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                    break;
                                }
                                break;
                            }
                            break;
                        // v,XX,flag: flag 0 removes one of this client's tx_notification entries
                        // and turns off the driver's TX_COB_notification. Any other hex value
                        // turns it on and cancels the TX queue's list. TX_notification later
                        // writes N lines only for the value 1, so "v,01,2" turns
                        // TX_COB_notification on without N lines from this handler.
                        case "v":                   //Si se recibe v (varios argumentos) -> verifica la v
                            if (words.Length > 3)
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 48;
                            }
                            else
                            {
                                if (words.Length == 1)
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                    break;
                                }
                                aux = words[i + 1];
                                try
                                {
                                    interface_number = Int16.Parse(aux, System.Globalization.NumberStyles.HexNumber);
                                    if (interface_number == canDriverIxxat.number_interface)
                                    {
                                        try
                                        {
                                            canOverIp.enable_tx_notification = Int32.Parse(words[i + 2], System.Globalization.NumberStyles.HexNumber);
                                            if (canOverIp.enable_tx_notification == 0)
                                            {
                                                // Find returns at most one entry, so each v command
                                                // with flag 0 removes at most one tx_notification
                                                // entry.
                                                message_count = tableMessages.table_Client_Messages.Count;
                                                if (message_count > 0)
                                                {
                                                    tableMessages.Messages_to_eliminate = tableMessages.table_Client_Messages.Find(delegate(table_can_messages.client_messages Messages_find) { return Messages_find.client_number == Number_of_Client && Messages_find.tx_notification == 1; });
                                                    tableMessages.table_Client_Messages.Remove(tableMessages.Messages_to_eliminate);
                                                }
                                                canDriverIxxat.TX_COB_notification = false;
                                            }
                                            else
                                            {
                                                canDriverIxxat.TX_COB_notification = true;
                                                if (canDriverIxxat.queueCanMessage_TX != null)
                                                {
                                                    canDriverIxxat.queueCanMessage_TX.cancel_list();
                                                }
                                            }

                                            i = nmb_word;
                                            cond_lec = false;


                                            break;
                                        }
                                        catch
                                        {
                                            canOverIp.syntax_error_msg = true;
                                            canOverIp.error_code = 49;
                                            i = nmb_word;
                                            cond_lec = false;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        i = nmb_word;
                                        cond_lec = false;
                                        canOverIp.syntax_error_msg = true;
                                        canOverIp.error_code = 50;
                                        break;
                                    }
                                    break;

                                }
                                catch
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                    break;
                                }
                                break;

                            }
                            break;
                        // a follows the co pattern with at most three words. It resets the error
                        // state when the interface matches and sets code 50 otherwise.
                        case "a":
                            if (words.Length > 3)
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 48;
                            }
                            else
                            {
                                if (words.Length == 1)
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                    break;
                                }
                                aux = words[i + 1];
                                try
                                {
                                    interface_number = Int16.Parse(aux, System.Globalization.NumberStyles.HexNumber);
                                    if (interface_number == canDriverIxxat.number_interface)
                                    {
                                        i = nmb_word;
                                        cond_lec = false;
                                        canOverIp.syntax_error_msg = false;
                                        canOverIp.error_code = 0;
                                        break;
                                    }
                                    else
                                    {
                                        i = nmb_word;
                                        cond_lec = false;
                                        canOverIp.syntax_error_msg = true;
                                        canOverIp.error_code = 50;
                                        break;
                                    }
                                }
                                catch
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                    break;
                                }
                                break;
                            }
                            break;
                        // s takes exactly two words. On a match it leaves the error state as it
                        // was, and an unparsable interface gives code 48 rather than the 50 used
                        // by the other commands.
                        case "s":
                            if (words.Length > 2)
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 48;
                            }
                            else
                            {
                                if (words.Length == 1)
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                    break;
                                }
                                aux = words[i + 1];
                                try
                                {
                                    interface_number = Int16.Parse(aux, System.Globalization.NumberStyles.HexNumber);
                                    if (interface_number == canDriverIxxat.number_interface)
                                    {
                                        i = nmb_word;
                                        cond_lec = false;
                                        break;
                                    }
                                    else
                                    {
                                        i = nmb_word;
                                        cond_lec = false;
                                        canOverIp.syntax_error_msg = true;
                                        canOverIp.error_code = 50;
                                        break;
                                    }
                                }
                                catch
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 48;
                                    break;
                                }
                                break;
                            }
                            break;

                        // b takes two or three words. A match changes nothing in this method; a
                        // wrong or unparsable interface gives code 50.
                        case "b":
                            if (words.Length > 3)
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 48;
                            }
                            else
                            {
                                if (words.Length == 1)
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                    break;
                                }
                                aux = words[i + 1];
                                try
                                {
                                    interface_number = Int16.Parse(aux, System.Globalization.NumberStyles.HexNumber);
                                    if (interface_number == canDriverIxxat.number_interface)
                                    {
                                        i = nmb_word;
                                        cond_lec = false;
                                        break;
                                    }
                                    else
                                    {
                                        i = nmb_word;
                                        cond_lec = false;
                                        canOverIp.syntax_error_msg = true;
                                        canOverIp.error_code = 50;
                                        break;
                                    }
                                }
                                catch
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                    break;
                                }
                                break;
                            }
                            break;
                        // The format is f,XX followed by hex id and mask pairs. With only the
                        // interface word it removes this client's receive filters; otherwise the
                        // total word count must be even. "f,01,100,7f0" gives one pair, id 0x100
                        // and mask 0x7F0, while "f,01,100" has an odd count and gets code 49.
                        case "f":
                            try
                            {
                                // A missing interface word sets code 50. readWord then keeps its
                                // initial single space, whose parse below throws, so code 50 is
                                // set again.
                                readWord = words[i + 1];
                            }
                            catch
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 50;
                            }
                            try
                            {                                                                                                //obtain first argument value to verify if it is correct
                                interface_number = Int16.Parse(readWord, System.Globalization.NumberStyles.HexNumber);     //(f,XX,vvvv,aaaa,vvvv,aaaa,...)
                                if (interface_number == canDriverIxxat.number_interface)                               //XX = interface to use
                                {                                                                                                //vvvv = value of id
                                    try                                                                                          //aaaa = masc for select id
                                    {
                                        // words[i + 1] is parsed again as value_string. It equals
                                        // interface_number at this point, so the test comes down
                                        // to whether the line has exactly two words.
                                        int value_string = Int32.Parse(words[i + 1], System.Globalization.NumberStyles.HexNumber);
                                        int length_string = words.Length;
                                        if (value_string == canDriverIxxat.number_interface && length_string == 2)
                                        {
                                            search_element_to_eliminate();
                                            i = nmb_word;
                                            cond_lec = false;
                                            break;
                                        }
                                        else
                                        {

                                            // Pairs start at words[2]. For six words, (6 - 2) / 2
                                            // gives two pairs, at positions 2-3 and 4-5. An even
                                            // nmb_word means the words after f and XX also come in
                                            // whole pairs.
                                            int num_couples = (nmb_word - 2) / 2;
                                            int nmb_word_res = nmb_word % 2;
                                            if (nmb_word_res == 0)//parameter of numbers of entry odd or even
                                            {
                                                // Each f command with pairs replaces the id and mask
                                                // arrays on canOverIp with new ones of the new size.
                                                canOverIp.data_id = new int[num_couples];
                                                canOverIp.mask = new int[num_couples];
                                                int j = 2;
                                                filterCoupleNum = num_couples;
                                                for (int i_ini = 0; i_ini < num_couples; i_ini++)
                                                {
                                                    try
                                                    {
                                                        canOverIp.data_id[i_ini] = Int32.Parse(words[j], System.Globalization.NumberStyles.HexNumber);
                                                        // Ids and masks above 2047 (0x7FF, the largest
                                                        // 11-bit value) or not in hex give code 49. The
                                                        // cond_lec set here is overwritten with false after
                                                        // the loop.
                                                        if (canOverIp.data_id[i_ini] > 2047)
                                                        {
                                                            i = nmb_word;
                                                            cond_lec = true;
                                                            canOverIp.syntax_error_msg = true;
                                                            canOverIp.error_code = 49;
                                                        }
                                                    }
                                                    catch
                                                    {
                                                        i = nmb_word;
                                                        cond_lec = true;
                                                        canOverIp.syntax_error_msg = true;
                                                        canOverIp.error_code = 49;
                                                    }
                                                    try
                                                    {
                                                        canOverIp.mask[i_ini] = Int32.Parse(words[j + 1], System.Globalization.NumberStyles.HexNumber);
                                                        if (canOverIp.mask[i_ini] > 2047)
                                                        {
                                                            i = nmb_word;
                                                            cond_lec = true;
                                                            canOverIp.syntax_error_msg = true;
                                                            canOverIp.error_code = 49;
                                                        }
                                                    }
                                                    catch
                                                    {
                                                        i = nmb_word;
                                                        cond_lec = true;
                                                        canOverIp.syntax_error_msg = true;
                                                        canOverIp.error_code = 49;
                                                    }
                                                    j += 2;
                                                    // From the first pair that fails (code 49), no
                                                    // pair of this command is installed.
                                                    if (canOverIp.error_code == 49)
                                                    {
                                                        continue;
                                                    }
                                                    // An id of 0 with a mask of 0 first removes all of
                                                    // this client's receive filters, with one pass per
                                                    // table entry. It is then added itself below, and
                                                    // analysis_cob_id lets every frame pass such an
                                                    // entry.
                                                    if ((canOverIp.mask[i_ini] == 0) && (canOverIp.data_id[i_ini] == 0))
                                                    {
                                                        message_count = tableMessages.table_Client_Messages.Count;
                                                        if (message_count > 0)
                                                        {
                                                            for (int i_fin = 0; i_fin < message_count; i_fin++)
                                                            {
                                                                tableMessages.Messages_to_eliminate = tableMessages.table_Client_Messages.Find(delegate(table_can_messages.client_messages Messages_find) { return Messages_find.client_number == numberClient && Messages_find.rx_Cob == 1; });
                                                                tableMessages.table_Client_Messages.Remove(tableMessages.Messages_to_eliminate);
                                                                canOverIp.enable_cob_notification = 0;
                                                            }
                                                        }
                                                    }
                                                    message_count = tableMessages.table_Client_Messages.Count;
                                                    // enable_cob_notification is 1 after every installed
                                                    // pair, and that value becomes the entry's rx_Cob,
                                                    // which RX_notification requires before it writes an
                                                    // M line.
                                                    canOverIp.enable_cob_notification = 1;
                                                    tableMessages.Messages.client_number = numberClient;
                                                    tableMessages.Messages.msg_id = (uint)canOverIp.data_id[i_ini];
                                                    tableMessages.Messages.tx_notification = 0;
                                                    tableMessages.Messages.rx_Cob = canOverIp.enable_cob_notification;
                                                    tableMessages.Messages.mask_id = canOverIp.mask[i_ini];
                                                    // A new entry is added for every valid pair.
                                                    tableMessages.table_Client_Messages.Add(tableMessages.Messages);
                                                }
                                                //parameters in range
                                                cond_lec = false;
                                                i = nmb_word;
                                                break;
                                            }
                                            else
                                            {
                                                i = nmb_word;
                                                cond_lec = false;
                                                canOverIp.syntax_error_msg = true;
                                                canOverIp.error_code = 49;
                                            }
                                            break;
                                        }

                                    }
                                    catch
                                    {
                                        // This catch is the one place in the method that returns
                                        // true for a non-empty line, and ProcessDataReceived then
                                        // skips the command entirely.
                                        i = nmb_word;
                                        cond_lec = true;
                                        canOverIp.syntax_error_msg = true;
                                        canOverIp.error_code = 48;
                                    }
                                    break;
                                }
                                else
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                }
                            }
                            catch
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 50;
                            }
                            break;
                        // The format is t,XX,id,data with at most six words. The id is hex and has
                        // no range check here; data is hex text of even length, two characters per
                        // byte and at most 16 characters. Codes: too many words or any parse
                        // exception 48, wrong interface 50, odd length or bad bytes 54.
                        case "t":
                            if (words.Length > 6)
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 48;
                                break;
                            }
                            try
                            {
                                readWord = words[i + 1];
                            }
                            catch
                            {
                                i = nmb_word;
                                cond_lec = true;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 50;
                            }
                            try
                            {                                                                                  // Rutine to obtain number of data, to verify Can_Id, other arguments
                                interface_number = Int16.Parse(readWord, System.Globalization.NumberStyles.HexNumber);       //if it is necessary send to can a empty data (str), zero.
                                if (interface_number == canDriverIxxat.number_interface)                                 //if  it is the same number of members of interface to connecte
                                {
                                    // Cleared here and set only by the r branch, so a frame from t
                                    // is never marked as a remote request by an earlier r.
                                    canOverIp.flag_RTR = false;
                                    try
                                    {
                                        // The mutex is released on the normal path and in the
                                        // catch below when parsing throws.
                                        mut.WaitOne();
                                        // words[2] and words[3] are read at fixed positions. A
                                        // line with fewer than four words throws here and reaches
                                        // the catch with code 48.
                                        int can_id_number = Int32.Parse(words[i + 2], System.Globalization.NumberStyles.HexNumber);
                                        canOverIp.can_id = (uint)can_id_number;
                                        cond_lec = false;
                                        temp_words = words[3];
                                        int length_string = temp_words.Length;
                                        // An odd length cannot be split into whole bytes: "abc"
                                        // gives remainder 1 and code 54. "0a1b2c" gives 3 bytes,
                                        // and more than 16 characters gives a count over 8, which
                                        // prepare_byte_canmsg rejects.
                                        sbyte res_data_element = (sbyte)(length_string % 2);
                                        if (res_data_element == 0)
                                        {
                                            number_data_to_send = length_string / 2;
                                            canOverIp.number_data_to_send = number_data_to_send;
                                            send_data = prepare_byte_canmsg(words[3], data_elements, number_data_to_send);
                                        }
                                        else
                                        {
                                            send_data = false;
                                        }
                                        if (send_data == true)
                                        {
                                            //Cast variable to another type for use with transmitter CAN Object
                                            temp_data = new byte[8];
                                            // Copies the eight int slots into bytes. The helpers
                                            // zero the slots after the payload, so a 3-byte
                                            // payload leaves 0a 1b 2c and five zeros; the length
                                            // travels separately as number_data_to_send.
                                            for (int i_data = 0; i_data < 8; i_data++)
                                            {
                                                temp_data[i_data] = (byte)data_elements[i_data];
                                            }
                                            canOverIp.set_data_to_send(temp_data);
                                            // Tells TX_notification in ProcessDataReceived that
                                            // this command's frame may be reported.
                                            canDriverIxxat.Tx_notification = true;
                                            i = nmb_word;
                                            cond_lec = false;
                                        }
                                        else
                                        {
                                            i = nmb_word;
                                            cond_lec = false;
                                            canOverIp.syntax_error_msg = true;
                                            canOverIp.error_code = 54;
                                        }
                                        mut.ReleaseMutex();
                                        break;
                                    }
                                    catch
                                    {
                                        // Released here as well, so a parse failure does not leave
                                        // mut held.
                                        mut.ReleaseMutex();
                                        i = nmb_word;
                                        cond_lec = false;
                                        canOverIp.syntax_error_msg = true;
                                        canOverIp.error_code = 48;
                                        break;
                                    }
                                    break;
                                }
                                else
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                }
                                break;
                            }
                            catch
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 50;
                                break;
                            }
                        // r,XX,id requests a remote frame. On success flag_RTR and
                        // enable_RTR_notification are set and the error flag is cleared. A bad or
                        // missing id gives code 51, a wrong interface 50 and an unparsable
                        // interface 49.
                        case "r":
                            if (words.Length > 3)
                            {
                                i = nmb_word;
                                cond_lec = false;
                                canOverIp.syntax_error_msg = true;
                                canOverIp.error_code = 48;
                            }
                            else
                            {
                                if (words.Length == 1)
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 50;
                                    break;
                                }
                                try
                                {
                                    //obtain first argument value to verify if it is correct
                                    readWord = words[i + 1];                                                        //(r,XX,aaa)
                                    interface_number = Int16.Parse(readWord, System.Globalization.NumberStyles.HexNumber);    //XX = interface to use
                                    if (interface_number == canDriverIxxat.number_interface)              //aaa = can_id
                                    {
                                        try
                                        {
                                            int can_data = Int32.Parse(words[i + 2], System.Globalization.NumberStyles.HexNumber);
                                            canOverIp.can_id = (uint)can_data;
                                            // flag_RTR set to true is what distinguishes this
                                            // request from a t data frame once CanOverIp runs the
                                            // command.
                                            canOverIp.flag_RTR = true;
                                            canOverIp.enable_RTR_notification = 1;
                                            i = nmb_word;
                                            cond_lec = false;
                                            canOverIp.syntax_error_msg = false;
                                            break;
                                        }
                                        catch
                                        {
                                            canOverIp.flag_RTR = false;
                                            i = nmb_word;
                                            cond_lec = false;
                                            canOverIp.syntax_error_msg = true;
                                            canOverIp.error_code = 51;
                                            canOverIp.enable_RTR_notification = 0;
                                            break;
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        i = nmb_word;
                                        cond_lec = false;
                                        canOverIp.syntax_error_msg = true;
                                        canOverIp.error_code = 50;
                                        canOverIp.enable_RTR_notification = 0;
                                        break;
                                    }
                                }
                                catch
                                {
                                    i = nmb_word;
                                    cond_lec = false;
                                    canOverIp.syntax_error_msg = true;
                                    canOverIp.error_code = 49;
                                    canOverIp.enable_RTR_notification = 0;
                                }
                            }
                            break;
                        // Process ends lines at CR and LF, so words from its lines never equal
                        // these. These cases leave i unchanged and let the loop go on to the next
                        // word.
                        case "\n":
                            cond_lec = false;
                            break;
                        case "\r":
                            cond_lec = false;
                            break;
                        // Any other first word, including an empty one from a line that starts
                        // with a comma, is rejected with code 48.
                        default:
                            i = nmb_word;
                            canOverIp.syntax_error_msg = true;
                            canOverIp.error_code = 48;
                            cond_lec = false;
                            break;
                    }
                }
            }
            else
            {
                // Only an empty line reaches here; the true result makes ProcessDataReceived skip
                // it.
                cond_lec = true;
            }
            return cond_lec;
        }
        /// <summary>
        /// Removes every receive-filter entry (rx_Cob 1) of this client. It runs once per table
        /// entry, and each pass removes at most the first match, so that many passes are enough
        /// even if every entry matches. enable_cob_notification becomes 0 whenever the table was
        /// not empty.
        /// </summary>
        public void search_element_to_eliminate()
        {
            int message_count;
            message_count = tableMessages.table_Client_Messages.Count;
            if (message_count > 0)
            {
                for (int i_fin = 0; i_fin < message_count; i_fin++)
                {
                    tableMessages.Messages_to_eliminate = tableMessages.table_Client_Messages.Find(delegate(table_can_messages.client_messages Messages_find) { return Messages_find.client_number == numberClient && Messages_find.rx_Cob == 1; });
                    ;
                    tableMessages.table_Client_Messages.Remove(tableMessages.Messages_to_eliminate);
                    canOverIp.enable_cob_notification = 0;
                }
            }
        }

        /// <summary>
        /// Chooses by byte count the helper that splits the hex text into two-character bytes in
        /// byte_msg_can and zeroes the slots after them. Counts above 8 return false without
        /// touching the array. The caller passes length / 2, so the text holds exactly that many
        /// character pairs.
        /// </summary>
        public bool prepare_byte_canmsg(string data_canmsg, int[] byte_msg_can, int number_data_to_send)
        {
            bool limit = false;
            switch (number_data_to_send)
            {
                case 0:
                    limit = zero_byte_to_send(data_canmsg, byte_msg_can);
                    break;
                case 1:
                    limit = one_byte_to_send(data_canmsg, byte_msg_can);
                    break;
                case 2:
                    limit = two_bytes_to_send(data_canmsg, byte_msg_can);
                    break;
                case 3:
                    limit = three_bytes_to_send(data_canmsg, byte_msg_can);
                    break;
                case 4:
                    limit = four_bytes_to_send(data_canmsg, byte_msg_can);
                    break;
                case 5:
                    limit = five_bytes_to_send(data_canmsg, byte_msg_can);
                    break;
                case 6:
                    limit = six_bytes_to_send(data_canmsg, byte_msg_can);
                    break;
                case 7:
                    limit = seven_bytes_to_send(data_canmsg, byte_msg_can);
                    break;
                case 8:
                    limit = eigth_bytes_to_send(data_canmsg, byte_msg_can);
                    break;
                default:
                    limit = false;
                    break;

            }
            return limit;
        }

        /// <summary>
        /// Parses 16 hex characters as eight bytes, one try block per byte, so any bad pair returns
        /// false; slots before it may already be written by then. "0102030405060708" fills slots 0
        /// to 7 with 1 to 8.
        /// </summary>
        public bool eigth_bytes_to_send(string data_canmsg, int[] byte_msg_can)
        {
            string tempData_send;
            try
            {
                // Remove(2) keeps characters 0 and 1. Each later step keeps the first 2k + 2
                // characters and then drops the first 2k, which leaves pair k.
                tempData_send = data_canmsg.Remove(2);   //First byte
                byte_msg_can[0] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(4);
                tempData_send = tempData_send.Remove(0, 2);
                byte_msg_can[1] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(6);
                tempData_send = tempData_send.Remove(0, 4);
                byte_msg_can[2] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(8);
                tempData_send = tempData_send.Remove(0, 6);
                byte_msg_can[3] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(10);
                tempData_send = tempData_send.Remove(0, 8);
                byte_msg_can[4] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(12);
                tempData_send = tempData_send.Remove(0, 10);
                byte_msg_can[5] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(14);
                tempData_send = tempData_send.Remove(0, 12);
                byte_msg_can[6] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                // Everything after position 14 is the last pair.
                tempData_send = data_canmsg.Remove(0, 14);
                byte_msg_can[7] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// "0a1b" gives 0x0a and 0x1b in slots 0 and 1 and zeroes slots 2 to 7.
        /// </summary>
        public bool two_bytes_to_send(string data_canmsg, int[] byte_msg_can)
        {
            string tempData_send;
            int i;
            try
            {
                tempData_send = data_canmsg.Remove(2);         //First byte
                byte_msg_can[0] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(0, 2);       //Second byte
                byte_msg_can[1] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
                for (i = 2; i < 8; i++)
                    byte_msg_can[i] = 0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Empty payload: all eight slots become 0, and the text is not read.
        /// </summary>
        public bool zero_byte_to_send(string data_canmsg, int[] byte_msg_can)
        {
            for (int i = 0; i < 8; i++)
            {
                byte_msg_can[i] = 0;
            }
            return true;
        }

        /// <summary>
        /// The whole text is one byte: "ff" gives 255, stored as an int and cast to byte later by
        /// the t branch.
        /// </summary>
        public bool one_byte_to_send(string data_canmsg, int[] byte_msg_can)
        {
            string tempData_send;
            try
            {
                tempData_send = data_canmsg;         //First byte
                byte_msg_can[0] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
                for (int i = 1; i < 8; i++)
                    byte_msg_can[i] = 0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// "0a1b2c" gives 0x0a, 0x1b and 0x2c in slots 0 to 2 and zeroes slots 3 to 7.
        /// </summary>
        public bool three_bytes_to_send(string data_canmsg, int[] byte_msg_can)
        {
            string tempData_send;
            int i;
            try
            {
                tempData_send = data_canmsg.Remove(2);   //first byte
                byte_msg_can[0] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(4);   //second byte
                tempData_send = tempData_send.Remove(0, 2);
                byte_msg_can[1] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(0, 4); //third byte
                byte_msg_can[2] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
                for (i = 3; i < 8; i++)
                    byte_msg_can[i] = 0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The fourth pair is everything after position 6, and slots 4 to 7 are zeroed. "01020304"
        /// gives 1, 2, 3, 4.
        /// </summary>
        public bool four_bytes_to_send(string data_canmsg, int[] byte_msg_can)
        {
            string tempData_send;
            int i;
            try
            {
                tempData_send = data_canmsg.Remove(2); //first byte
                byte_msg_can[0] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(4); //second byte
                tempData_send = tempData_send.Remove(0, 2);
                byte_msg_can[1] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(6); //third byte
                tempData_send = tempData_send.Remove(0, 4);
                byte_msg_can[2] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(0, 6); //fourth byte
                byte_msg_can[3] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
                for (i = 4; i < 8; i++)
                    byte_msg_can[i] = 0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Five pairs from 10 characters; the fifth is everything after position 8, and slots 5 to
        /// 7 are zeroed.
        /// </summary>
        public bool five_bytes_to_send(string data_canmsg, int[] byte_msg_can)
        {
            string tempData_send;
            int i;
            try
            {
                tempData_send = data_canmsg.Remove(2); //first byte
                byte_msg_can[0] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(4); //second byte
                tempData_send = tempData_send.Remove(0, 2);
                byte_msg_can[1] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(6); //third byte
                tempData_send = tempData_send.Remove(0, 4);
                byte_msg_can[2] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(8); //fourth byte
                tempData_send = tempData_send.Remove(0, 6);
                byte_msg_can[3] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(0, 8); //fifth byte
                byte_msg_can[4] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
                for (i = 5; i < 8; i++)
                    byte_msg_can[i] = 0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Six pairs from 12 characters; the sixth is everything after position 10, and slots 6 and
        /// 7 are zeroed.
        /// </summary>
        public bool six_bytes_to_send(string data_canmsg, int[] byte_msg_can)
        {
            string tempData_send;
            int i;
            try
            {
                tempData_send = data_canmsg.Remove(2); //first byte
                byte_msg_can[0] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(4);//second byte
                tempData_send = tempData_send.Remove(0, 2);
                byte_msg_can[1] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(6); //third byte
                tempData_send = tempData_send.Remove(0, 4);
                byte_msg_can[2] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(8); //fourth byte
                tempData_send = tempData_send.Remove(0, 6);
                byte_msg_can[3] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(10); //fifth byte
                tempData_send = tempData_send.Remove(0, 8);
                byte_msg_can[4] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(0, 10); //sixth byte
                byte_msg_can[5] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
                for (i = 6; i < 8; i++)
                    byte_msg_can[i] = 0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Seven pairs from 14 characters; the seventh is everything after position 12, and only
        /// slot 7 is zeroed.
        /// </summary>
        public bool seven_bytes_to_send(string data_canmsg, int[] byte_msg_can)
        {
            string tempData_send;
            try
            {
                tempData_send = data_canmsg.Remove(2); //first byte
                byte_msg_can[0] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(4); //second byte
                tempData_send = tempData_send.Remove(0, 2);
                byte_msg_can[1] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(6); //third byte
                tempData_send = tempData_send.Remove(0, 4);
                byte_msg_can[2] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(8); //fourth byte
                tempData_send = tempData_send.Remove(0, 6);
                byte_msg_can[3] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(10); //fifth byte
                tempData_send = tempData_send.Remove(0, 8);
                byte_msg_can[4] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(12); //sixth byte
                tempData_send = tempData_send.Remove(0, 10);
                byte_msg_can[5] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return false;
            }
            try
            {
                tempData_send = data_canmsg.Remove(0, 12); //seven byte
                byte_msg_can[6] = Int16.Parse(tempData_send, System.Globalization.NumberStyles.HexNumber);
                byte_msg_can[7] = 0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports a frame just sent by t as an N line. When the driver has a TX queue and its
        /// Tx_notification flag is set, it dequeues one frame. If a frame came out and
        /// enable_tx_notification is 1, it writes the text from transmit_COB_notification_local
        /// under the stream lock. Write errors are ignored.
        /// </summary>
        public void TX_notification(CanDriverIxxat t_canDriverIxxat)
        {
            StringBuilder strBldr = new StringBuilder();
            CanMessage temp_queueCanMessage;
            if (t_canDriverIxxat.queueCanMessage_TX != null && t_canDriverIxxat.Tx_notification)
            {
                bool itAddMessage = false;
                // Dequeues from this handler's canDriverIxxat, which is the same object as the
                // parameter when ProcessDataReceived calls this method.
                temp_queueCanMessage = canDriverIxxat.queueCanMessage_TX.Dequeue(ref itAddMessage);
                if (itAddMessage == true && canOverIp.enable_tx_notification == 1)
                {
                    strBldr = transmit_COB_notification_local(t_canDriverIxxat, temp_queueCanMessage);
                    byte[] byte_data = Encoding.ASCII.GetBytes(strBldr.ToString());
                    try
                    {
                        if (byte_data.Length > 0)
                        {
                            lock (networkStream)
                            {
                                networkStream.Write(byte_data, 0, byte_data.Length);       //30/09/2014 timeout when network port are down, otherwise the communication
                            }                                                                                        // or writing in port is still allow.
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Runs only after a frame was dequeued and notifications are on. If the
                        // queue gives nothing, Tx_notification stays set for the next command.
                        t_canDriverIxxat.Tx_notification = false;
                        strBldr.Length = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Builds CR "N,ii,iiii,dd..." CR: the interface as two hex digits, the identifier's low 16
        /// bits as four hex digits, and DataLength bytes in hex. Identifier 0x123 with bytes 01 02
        /// on interface 1 gives N,01,0123,0102 between two CRs.
        /// </summary>
        public static StringBuilder transmit_COB_notification_local(CanDriverIxxat t_canDriverIxxat, Ixxat.Vci3.Bal.Can.CanMessage queueCanMessage)
        {
            StringBuilder temp_string = new StringBuilder();
            byte[] temp_Data = new byte[8];
            temp_string.Append("\r");
            temp_string.Append("N,");
            StringBuilder data_interface = new StringBuilder(t_canDriverIxxat.number_interface * 2);
            byte interface_byte = (byte)t_canDriverIxxat.number_interface;
            data_interface.AppendFormat("{0:x2}", interface_byte);
            temp_string.Append(data_interface);
            temp_string.Append(",");
            // On a little-endian host GetBytes gives the low byte first, and the reversal makes it
            // big-endian, so 0x123 becomes "00000123". Removing four characters then leaves
            // "0123".
            byte[] mymsg_ID = BitConverter.GetBytes(queueCanMessage.Identifier);
            StringBuilder ID_MSG = new StringBuilder(mymsg_ID.Length);
            if (BitConverter.IsLittleEndian) Array.Reverse(mymsg_ID);
            foreach (byte b_id in mymsg_ID)
            {
                ID_MSG.AppendFormat("{0:x2}", b_id);
            }
            ID_MSG.Remove(0, 4);
            temp_string.Append(ID_MSG);
            temp_string.Append(",");
            try
            {
                StringBuilder data_str = new StringBuilder(queueCanMessage.DataLength);
                for (int i = 0; i < 8; i++)
                    temp_Data[i] = queueCanMessage.get_Data(i);
                foreach (byte b_data in temp_Data)
                {
                    data_str.AppendFormat("{0:x2}", b_data);
                }
                // All 8 bytes are formatted, and then everything after DataLength * 2 characters
                // is cut: DataLength 3 keeps 6 characters. An exception here is swallowed, and the
                // line goes out with no data.
                data_str = data_str.Remove(queueCanMessage.DataLength * 2, temp_Data.Length * 2 - queueCanMessage.DataLength * 2);
                temp_string.Append(data_str);
            }
            catch
            {
            }
            temp_string.Append("\r");
            return temp_string;
        }

        /// <summary>
        /// Called by the receive thread for each data frame. If the driver's BAL is set and
        /// CanOverIp reports a COB notification, the frame is tested against this client's table.
        /// On a match with an rx_Cob entry, while no expedited SDO upload or download runs, it is
        /// written as an M line.
        /// </summary>
        public void RX_notification(CanDriverIxxat t_canDriverIxxat, CanMessage t_queueCanMessageSave)
        {
            StringBuilder strBldr = new StringBuilder();
            int temp_mask_id;
            int message_count;
            uint temp_code_id;
            uint temp_id_queue;
            bool analysis_result = false;
            byte[] byte_data;
            message_count = 0;
            if (t_canDriverIxxat.bal != null)
            {
                if (canOverIp.cob_notification_is_present == true)
                {
                    message_count = 0;
                    message_count = tableMessages.table_Client_Messages.Count;
                    int i;
                    // Each pass reads one of this client's stored filters. The loop stops at the
                    // first filter that reports a match.
                    for (i = 0; i < message_count; i++)
                    {
                        messages_current = tableMessages.table_Client_Messages[i];
                        temp_mask_id = messages_current.mask_id;
                        temp_code_id = messages_current.msg_id;
                        temp_id_queue = t_queueCanMessageSave.Identifier;
                        analysis_result = analysis_cob_id(temp_mask_id, temp_code_id, temp_id_queue);
                        if (analysis_result == false)
                        {
                            break;
                        }
                    }
                    // After the loop analysis_result is false when a filter matched or when the
                    // table is empty. In the empty case messages_current is the entry left by an
                    // earlier call, or the fresh client_messages created with the handler.
                    if (analysis_result == false && (messages_current.rx_Cob == 1) && (sdoHandlerChannel.sdo_upload == false) && (sdoHandlerChannel.sdo_download == false))
                    {
                        try
                        {
                            StringBuilder temp_str_overIp = client_RX_COB_notification_local(t_canDriverIxxat, t_queueCanMessageSave);
                            byte_data = Encoding.ASCII.GetBytes(temp_str_overIp.ToString());
                            if (byte_data.Length > 0)
                            {
                                lock (networkStream)
                                {
                                    networkStream.Write(byte_data, 0, byte_data.Length);       //30/09/2014 timeout when network port are down, otherwise the communication
                                }                                                                                        // or writing in port is still allow.
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            canOverIp.response.Length = 0;
                            strBldr.Length = 0;
                        }
                    }
                }
                message_count = 0;
            }
        }

        /// <summary>
        /// Returns false when the frame passes the filter, meaning the masked frame id equals the
        /// masked filter id. With mask 0x7F0 and id 0x100, frame 0x105 gives 0x100 on both sides
        /// and returns false, while frame 0x205 gives 0x200 and returns true. Id 0 with mask 0
        /// always passes.
        /// </summary>
        public bool analysis_cob_id(int temp_mask_id, uint temp_code_id, uint msg_id_queue)
        {
            bool analysis_result = false;
            // The uint to int cast keeps the bits, and the f branch keeps ids and masks within 11
            // bits.
            int analysis_1 = temp_mask_id & (int)temp_code_id;
            int analysis_2 = temp_mask_id & (int)msg_id_queue;
            if (analysis_2 == analysis_1)
            {
                analysis_result = false;
            }
            else
            {
                analysis_result = true;
            }
            if (temp_mask_id == 0 && temp_code_id == 0)
            {
                analysis_result = false;
            }
            return analysis_result;
        }

        /// <summary>
        /// Builds "M,ii,iiii,dd..." CR the same way as transmit_COB_notification_local, but without
        /// a leading CR.
        /// </summary>
        public static StringBuilder client_RX_COB_notification_local(CanDriverIxxat t_canDriverIxxat, Ixxat.Vci3.Bal.Can.CanMessage queueCanMessage)
        {
            StringBuilder temp_string = new StringBuilder();
            byte[] temp_Data = new byte[8];
            temp_string.Append("M,");
            StringBuilder data_interface = new StringBuilder(t_canDriverIxxat.number_interface * 2);
            byte interface_byte = (byte)t_canDriverIxxat.number_interface;
            data_interface.AppendFormat("{0:x2}", interface_byte);
            temp_string.Append(data_interface);
            temp_string.Append(",");
            byte[] mymsg_ID = BitConverter.GetBytes(queueCanMessage.Identifier);
            StringBuilder ID_MSG = new StringBuilder(mymsg_ID.Length);
            if (BitConverter.IsLittleEndian) Array.Reverse(mymsg_ID);
            foreach (byte b_id in mymsg_ID)
            {
                ID_MSG.AppendFormat("{0:x2}", b_id);
            }
            ID_MSG.Remove(0, 4);
            temp_string.Append(ID_MSG);
            temp_string.Append(",");
            try
            {
                StringBuilder data_str = new StringBuilder(queueCanMessage.DataLength);
                for (int i = 0; i < 8; i++)
                    temp_Data[i] = queueCanMessage.get_Data(i);
                foreach (byte b_data in temp_Data)
                {
                    data_str.AppendFormat("{0:x2}", b_data);
                }
                data_str = data_str.Remove(queueCanMessage.DataLength * 2, temp_Data.Length * 2 - queueCanMessage.DataLength * 2);
                // A frame with DataLength 0 leaves the data field empty, giving M,01,0123,
                // followed directly by CR.
                if (data_str.Length != 0)
                {
                    temp_string.Append(data_str);
                }
            }
            catch
            {
            }
            temp_string.Append("\r");
            return temp_string;
        }


        /// <summary>
        /// Opens this client's own channel once, on socket 0 of the driver's device, with reader
        /// and writer thresholds of 1, and then starts ReceiveThreadFunc once at highest priority.
        /// All exceptions are swallowed, so a failure leaves the client without M lines and sends
        /// no error reply.
        /// </summary>
        public void start_thread_rx_message()
        {
            try
            {
                if (mCanChn_thread == null)
                {
                    IBalObject m_bal = canDriverIxxat.mDevice.OpenBusAccessLayer();
                    mCanChn_thread = m_bal.OpenSocket((byte)0, typeof(ICanChannel)) as ICanChannel;
                    mCanChn_thread.Initialize(126, 126, false);
                    // The channel is deactivated while the reader, writer and event are attached,
                    // and activated only afterwards, so reading starts with mRxEvent already
                    // assigned.
                    mCanChn_thread.Deactivate();
                    rxChannel = mCanChn_thread.GetMessageReader();
                    txChannel = mCanChn_thread.GetMessageWriter();
                    txChannel.Threshold = 1;
                    rxChannel.Threshold = 1;
                    mRxEvent = new System.Threading.AutoResetEvent(false);
                    rxChannel.AssignEvent(mRxEvent);
                    mCanChn_thread.Activate();
                    if (queueCanMessage == null)
                    {
                        queueCanMessage = new QueueCanMessage();
                    }
                    if (queueCanMessage_TX == null)
                    {
                        queueCanMessage_TX = new QueueCanMessage();
                    }
                }
                if (rxThread == null)
                {
                    // rx_terminate must be false before Start, or the loop would end at once.
                    rx_terminate = false;
                    rxThread = new Thread(ReceiveThreadFunc);
                    rxThread.Priority = ThreadPriority.Highest;
                    rxThread.Start();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loops until rx_terminate is set. Each data frame that is not a remote request goes to
        /// RX_notification under mutRx; info and error frames are read and dropped. When the reader
        /// is empty it waits up to 100 ms on mRxEvent, and any exception sets rx_terminate and ends
        /// the thread.
        /// </summary>
        public void ReceiveThreadFunc()
        {
            while (!rx_terminate)
            {
                try
                {
                    if (rxChannel.ReadMessage(out canMessage))
                    {
                        switch (canMessage.FrameType)
                        {
                            case CanMsgFrameType.Data:
                                if (canMessage.RemoteTransmissionRequest == false)
                                {
                                    mutRx.WaitOne(1);
                                    RX_notification(canDriverIxxat, canMessage);
                                    mutRx.ReleaseMutex();
                                    break;
                                }
                                break;
                            case CanMsgFrameType.Info:
                                switch ((Ixxat.Vci3.Bal.Can.CanMsgInfoValue)canMessage.get_Data(0))
                                {
                                    case CanMsgInfoValue.Start:
                                        break;
                                    case CanMsgInfoValue.Stop:
                                        break;
                                    case CanMsgInfoValue.Reset:
                                        break;
                                }
                                break;
                            case CanMsgFrameType.Error:
                                break;
                        }
                    }
                    else
                    {
                        // Reset before the wait, so a signal left over from frames already read
                        // does not cut the wait short. Frames that arrive afterwards set the event
                        // again.
                        mRxEvent.Reset();
                        mRxEvent.WaitOne(cstRxThreadTimeout);
                    }
                }
                catch (Exception)
                {
                    rx_terminate = true;
                }
            }
        }

        /// <summary>
        /// Writes the result of a finished SDO upload. A segmented upload is sent as the whole
        /// buffered data; an expedited upload without abort or timeout is sent as the data bytes of
        /// the reply frame. Each flag is cleared after its write, so a result is reported once, and
        /// any exception is swallowed.
        /// </summary>
        public void SDO_Message_notification(CanDriverIxxat t_canDriverIxxat, CanMessage t_queueCanMessageSave)
        {
            StringBuilder strBldr = new StringBuilder();
            try
            {
                if (sdoHandlerChannel.sdo_upload_segmented == true)
                {
                    strBldr = SDO_Upload_notification_segmented(t_canDriverIxxat, sdoHandlerChannel);
                    byte[] byte_data = Encoding.ASCII.GetBytes(strBldr.ToString());
                    if (byte_data.Length > 0)
                    {
                        lock (networkStream)
                        {
                            networkStream.Write(byte_data, 0, byte_data.Length);
                        }
                    }
                    sdoHandlerChannel.sdo_upload_segmented = false;
                }
                // Tested after the segmented block has cleared sdo_upload_segmented, so when
                // sdo_upload is also set, both lines go out.
                if ((sdoHandlerChannel.sdo_upload == true) & (sdoHandlerChannel.sdo_upload_segmented == false) && (sdoHandlerChannel.sdo_abort == false) && (sdoHandlerChannel.sdo_timeout == false))
                {
                    strBldr = SDO_Upload_notification(t_canDriverIxxat, sdoHandlerChannel.rxChannel.messageReceive);
                    byte[] byte_data = Encoding.ASCII.GetBytes(strBldr.ToString());
                    if (byte_data.Length > 0)
                    {
                        lock (networkStream)
                        {
                            networkStream.Write(byte_data, 0, byte_data.Length);
                        }
                    }
                    sdoHandlerChannel.sdo_upload = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds "CO,ii,P,n,data" CR from an upload reply: n is the identifier minus 1408 in hex,
        /// and data is taken from byte 4 on, with the count chosen by the first byte.
        /// </summary>
        public static StringBuilder SDO_Upload_notification(CanDriverIxxat t_canDriverIxxat, CanMessage queueCanMessageTemp)
        {
            int record_pack = 0;
            int temp_frame_pack_record = 0;
            StringBuilder temp_string = new StringBuilder();
            byte[] temp_Data = new byte[8];
            byte byte_temp = 0;
            temp_string.Append("CO,");
            StringBuilder data_interface = new StringBuilder(t_canDriverIxxat.number_interface * 2);
            byte interface_byte = (byte)t_canDriverIxxat.number_interface;
            data_interface.AppendFormat("{0:x2}", interface_byte);
            temp_string.Append(data_interface);
            temp_string.Append(",P");
            temp_string.Append(",");
            byte[] mymsg_ID = BitConverter.GetBytes(queueCanMessageTemp.Identifier);
            StringBuilder ID_MSG = new StringBuilder(mymsg_ID.Length);
            if (BitConverter.IsLittleEndian) Array.Reverse(mymsg_ID);
            foreach (byte b_id in mymsg_ID)
            {
                ID_MSG.AppendFormat("{0:x2}", b_id);
            }
            ID_MSG.Remove(0, 4);
            // The four hex digits are parsed back to a number; 0x585 minus 1408 (0x580) gives 5,
            // printed "5".
            int temp_ID_SDO = int.Parse(ID_MSG.ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);
            temp_ID_SDO -= 1408;
            temp_string.Append(temp_ID_SDO.ToString("x"));
            temp_string.Append(",");
            try
            {

                record_pack = queueCanMessageTemp.get_Data(0);
                // First byte 0x4F gives one data byte, 0x4B two and 0x43 four; any other value
                // gives none, which prints "00000000". First byte 0x4B with bytes 4 and 5 of 0x34
                // and 0x12 prints "3412".
                switch (record_pack)
                {
                    case 0x4B:
                        temp_frame_pack_record = 2;
                        break;
                    case 0x43:
                        temp_frame_pack_record = 4;
                        break;
                    case 0x4F:
                        temp_frame_pack_record = 1;
                        break;
                    default:
                        temp_frame_pack_record = 0;
                        break;
                }

                StringBuilder data_str = new StringBuilder(8);
                for (int i = 0; i < 8; i++)
                    temp_Data[i] = queueCanMessageTemp.get_Data(i);
                // A frame that reports no data is treated as all zeros.
                if (queueCanMessageTemp.DataLength == 0)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        temp_Data[i] = 0;
                    }
                }
                for (int i = 4; i < (4 + temp_frame_pack_record); i++)
                {
                    byte_temp = temp_Data[i];
                    data_str.AppendFormat("{0:x2}", byte_temp);
                }
                if (data_str.Length != 0)
                {
                    temp_string.Append(data_str);
                }
                else
                {
                    temp_string.Append("00000000");
                }
            }
            catch
            {
                // On failure the loop runs zero times, so nothing follows the id except the CR.
                StringBuilder data_str = new StringBuilder(8);
                for (int i = 0; i < 8; i++)
                    temp_Data[i] = 0;
                temp_frame_pack_record = 0;
                for (int i = 4; i < (4 + temp_frame_pack_record); i++)
                {
                    byte_temp = temp_Data[i];
                    data_str.AppendFormat("{0:x2}", byte_temp);
                }
                if (data_str.Length != 0)
                {
                    temp_string.Append(data_str);
                }
            }
            temp_string.Append("\r");
            return temp_string;
        }

        /// <summary>
        /// Builds "CO,n,P,id,data" CR from the SDO handler's buffer. The id is the TX channel's
        /// COBID, reduced when above COB_ID_SLAVE, and the data is the whole buffer in hex, of any
        /// length.
        /// </summary>
        public static StringBuilder SDO_Upload_notification_segmented(CanDriverIxxat t_canDriverIxxat, SDOhandler sdoHandlerChannel)
        {
            StringBuilder temp_string = new StringBuilder();
            byte[] temp_Data = new byte[8];
            byte byte_temp = 0;
            temp_string.Append("CO,");
            string interface_string = t_canDriverIxxat.number_interface.ToString();
            // number_interface is written in decimal, read back as hex and appended in decimal, so
            // 1 stays 1 and 10 becomes 16.
            int temp_byte = Int16.Parse(interface_string, System.Globalization.NumberStyles.HexNumber);
            temp_string.Append(temp_byte);
            temp_string.Append(",P,");
            int temp_ID_SDO = (int)sdoHandlerChannel.txChannel.COBID;
            // Identifiers above COB_ID_SLAVE (0x600, the client-to-server SDO base) are reduced
            // to the node number. 0x605 becomes 5.
            if (temp_ID_SDO > CanOverIp.COB_ID_SLAVE)
            {
                temp_ID_SDO -= CanOverIp.COB_ID_SLAVE;
            }
            temp_string.Append(temp_ID_SDO.ToString("x"));
            temp_string.Append(",");
            StringBuilder data_str = new StringBuilder(sdoHandlerChannel.buffer_DataReceived_SDOUpload.Length);
            for (int i = 0; i < 8 && i < sdoHandlerChannel.buffer_DataReceived_SDOUpload.Length; i++)
                temp_Data[i] = sdoHandlerChannel.buffer_DataReceived_SDOUpload[i];
            for (int i = 0; i < sdoHandlerChannel.buffer_DataReceived_SDOUpload.Length; i++)
            {
                byte_temp = sdoHandlerChannel.buffer_DataReceived_SDOUpload[i];
                data_str.AppendFormat("{0:x2}", byte_temp);
            }
            if (data_str.Length != 0)
            {
                temp_string.Append(data_str);
            }
            temp_string.Append("\r");
            return temp_string;
        }


        /// <summary>
        /// Builds "CO,ii,S,n,xx" with no trailing CR. n is the identifier minus 1408 in hex, and xx
        /// is tempCounter divided by 255 and truncated, with at least two hex digits: tempCounter
        /// 510 gives "02".
        /// </summary>
        public static StringBuilder SDO_Download_notification(CanDriverIxxat t_canDriverIxxat, CanMessage queueCanMessage, float tempCounter)
        {
            StringBuilder temp_string = new StringBuilder();
            temp_string.Append("CO,");
            StringBuilder data_interface = new StringBuilder(t_canDriverIxxat.number_interface * 2);
            byte interface_byte = (byte)t_canDriverIxxat.number_interface;
            data_interface.AppendFormat("{0:x2}", interface_byte);
            temp_string.Append(data_interface);
            temp_string.Append(",S");
            temp_string.Append(",");
            byte[] mymsg_ID = BitConverter.GetBytes(queueCanMessage.Identifier);
            StringBuilder ID_control = new StringBuilder(mymsg_ID.Length);
            if (BitConverter.IsLittleEndian) Array.Reverse(mymsg_ID);
            foreach (byte b_id in mymsg_ID)
            {
                ID_control.AppendFormat("{0:x2}", b_id);
            }
            ID_control.Remove(0, 4);
            int temp_ID_number_SDO = int.Parse(ID_control.ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);
            temp_ID_number_SDO -= 1408;
            temp_string.Append(temp_ID_number_SDO.ToString("x"));
            temp_string.Append(",");
            int tempSizeResponse = (int)(tempCounter / 255);
            StringBuilder data_str = new StringBuilder(tempSizeResponse);
            data_str.AppendFormat("{0:x2}", tempSizeResponse);
            temp_string.Append(data_str);
            return temp_string;
        }

        /// <summary>
        /// The same test that the removal loops write inline as a delegate.
        /// </summary>
        private bool is_same_client(ClientHandler client_find)
        {
            return client_find.Number_of_Client == Number_of_Client;
        }



    }
}
