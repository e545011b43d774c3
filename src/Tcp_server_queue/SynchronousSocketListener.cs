/*
 * Accepts TCP clients that share one CAN driver and pushes CAN message notifications back to them
 * as ASCII text. startServer runs StartListening on a background thread. That thread reads the
 * port and bind address from the service's registry key, polls the listener, and wraps each
 * accepted socket in a ClientHandler added to the static client_connected list. The notification
 * methods build frames made of a carriage return, a letter, the interface number, a four-digit
 * identifier and, for N and M, the data bytes in hex, then write them to each client whose flags
 * ask for them. stopServer tears the shared state down in order: clients, CAN controller, mutexes,
 * listening thread, last socket, listener. TimerTest and StatusChecker are a separate,
 * self-contained timer example.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Threading;
using Ixxat.Vci3;
using System.Collections;
using System.ServiceProcess;
using Ixxat.Vci3.Bal;
using Ixxat.Vci3.Bal.Can;

namespace Tcp_server_queue
{
    public class SynchronousSocketListener
    {
        /// <summary>
        /// portNum is the port actually used, while ListenPort and BindToPublic hold the registry
        /// values; zero selects port 2196 and the loopback address.
        /// </summary>
        public static int portNum = 0;
        public static int ListenPort = 0;
        public static int BindToPublic = 0;
        


        const int DEFAULT_PORT = 2196;

        const string DEFAULT_ADDRESS = "127.0.0.1";
        const string ALL_ADDRESS = "0.0.0.0";

        const string NAME_SRV = "CanOverIpSrv";

        /// <summary>
        /// Shared by the accept thread and the notification methods; the accept loop,
        /// RTR_notification and client_RTR_note_send hold its lock while walking or changing it.
        /// </summary>
        public static List<ClientHandler> client_connected = new List<ClientHandler>();
        public static table_can_messages.client_messages messages_current = new table_can_messages.client_messages();

        public static IPAddress listen_address = null;
        

        public static string service_name = " ";

        public static TcpListener listener;
        public EventWaitHandle wh;
        public static Thread m_serverThread = null;
        /// <summary>
        /// Reset to 0 when the accept loop starts and incremented before each handler is built, so
        /// client numbers begin at 1 within one run.
        /// </summary>
        public static int ClientNbr = 0;

        /// <summary>
        /// Set when a client is accepted and cleared once close_can_driver_ixxat_connection has
        /// disposed the controller.
        /// </summary>
        public static bool can_close_connection = false;
        /// <summary>
        /// Holds only the most recently accepted client; stopServer closes that one near the end of
        /// shutdown.
        /// </summary>
        public static TcpClient handler = null;

        public static CanDriverIxxat canDriverIxxat = new CanDriverIxxat();

        public static IPAddress[] ips;
        public static IPEndPoint endpoint_new;

        public static string ParameterName = "DeviceType";
        public static string SubNumber = "0";
        public static string ObjectType = "0x07";
        public static string DataType = "0x0007";
        public static string AccessType = "ro";
        public static string DefaultValue = "0x00020192";
        public static string PDOMapping = "FALSE";
        public static string LowLimit = "0";
        public static string HighLimit = "0";
        /// <summary>
        /// Windows Sockets error numbers; the notification methods compare only WSAECONNABORTED,
        /// taken from the SocketException wrapped inside a failed write.
        /// </summary>
        public enum SocketErrorCodes
        {
            WSAEINTR = 10004,
            WSAEACCES = 10013,
            WSAEFAULT = 10014,
            WSAEINVAL = 10022,
            WSAEMFILE = 10024,
            WSAEWOULDBLOCK = 10035,
            WSAEINPROGRESS = 10036,
            WSAEALREADY = 10037,
            WSAENOTSOCK = 10038,
            WSAEDESTADDRREQ = 10039,
            WSAEMSGSIZE = 10040,
            WSAEPROTOTYPE = 10041,
            WSAENOPROTOOPT = 10042,
            WSAEPROTONOSUPPORT = 10043,
            WSAESOCKTNOSUPPORT = 10044,
            WSAEOPNOTSUPP = 10045,
            WSAEPFNOSUPPORT = 10046,
            WSAEAFNOSUPPORT = 10047,
            WSAEADDRINUSE = 10048,
            WSAEADDRNOTAVAIL = 10049,
            WSAENETDOWN = 10050,
            WSAENETUNREACH = 10051,
            WSAENETRESET = 10052,
            WSAECONNABORTED = 10053,
            WSAECONNRESET = 10054,
            WSAENOBUFS = 10055,
            WSAEISCONN = 10056,
            WSAENOTCONN = 10057,
            WSAESHUTDOWN = 10058,
            WSAETIMEDOUT = 10060,
            WSAECONNREFUSED = 10061,
            WSAEHOSTDOWN = 10064,
            WSAEHOSTUNREACH = 10065,
            WSAEPROCLIM = 10067,
            WSASYSNOTREADY = 10091,
            WSAVERNOTSUPPORTED = 10092,
            WSANOTINITIALIZED = 10093,
            WSAEDISCON = 10101,
            WSATYPE_NOT_FOUND = 10109,
            WSAHOST_NOT_FOUND = 11001,
            WSATRY_AGAIN = 11002,
            WSANO_RECOVERY = 11003,
            WSANO_DATA = 11004
        }

        /// <summary>
        /// A single array of 128 slots passed to every ClientHandler; slots start null, and
        /// stopServer closes each filled slot across indices 0 to 127.
        /// </summary>
        public static Mutex[] mux = new Mutex[128];

        public SynchronousSocketListener()
        {
        }

        /// <summary>
        /// Runs on the finalizer thread and stops the static listener, if it was created.
        /// </summary>
        ~SynchronousSocketListener()
        {
            if (listener != null)
                listener.Stop();
            listener = null;
            EventLog.WriteEntry(NAME_SRV, "Chiudo socket listener");
        }

        public static void StartListening()
        {
            ClientHandler clientHandler;
            
            // Created once per run of this method and shared by every handler accepted during that
            // run.
            ixxat_interface ixxatInterface = new ixxat_interface();
            
            service_name = NAME_SRV;

            // Reads BindToPublic and ListenPort, which decide the address and port chosen below.
            UseRegistry(service_name);

            UseDNS();

            // A ListenPort of 0, which is also the result when the registry holds no value, falls
            // back to 2196; a stored 5000 listens on 5000.
            if (ListenPort != 0)
                portNum = ListenPort;
            else
                portNum = DEFAULT_PORT;

            // Any nonzero BindToPublic accepts connections on all local addresses; zero limits the
            // server to clients on the same machine.
            if (BindToPublic != 0)
            {
                listen_address = IPAddress.Parse(ALL_ADDRESS);                                
            }
            else
            {
                listen_address = IPAddress.Parse(DEFAULT_ADDRESS);
                
            }
            
                            listener = new TcpListener(listen_address, portNum);
            

            // Errors from Start, such as a port already in use, reach the general catch below.
            // That catch logs them and ends the thread, while OnStart has already reported
            // success.
            try
            {
                EventLog.WriteEntry(service_name, "Start listening on " + listen_address.ToString() + ":" + portNum.ToString());
                // Create a TCP/IP listener and start it
                listener.Start();

                EventLog.WriteEntry(service_name, "Waiting for a connection...");

                try
                {
                    ClientNbr = 0;

                    while (true)
                    {
                        // Polling Pending with a 1 ms sleep keeps the thread out of a blocking
                        // accept, so the Abort from stopServer lands during a sleep or a check.
                        if (listener.Pending())
                        {
                            handler = listener.AcceptTcpClient();

                            if (handler == null)
                                break;

                            EventLog.WriteEntry(service_name, "Client accepted.");

                            ClientNbr++;

                            clientHandler = new ClientHandler(handler, ClientNbr, canDriverIxxat, ixxatInterface, mux);
                            // The handler is initialised before it is added to client_connected,
                            // so broadcast loops never see it half set up; they walk the list
                            // under its lock.
                            clientHandler.Init_ClientHandler();

                            lock (client_connected)
                                client_connected.Add(clientHandler);

                            // Allows close_can_driver_ixxat_connection to dispose the CAN
                            // controller once the client list is empty again.
                            can_close_connection = true;
                        }
                        else
                            Thread.Sleep(1);
                    }
                }
                catch (ThreadAbortException e)
                {
                    // The runtime raises a ThreadAbortException again at the end of this catch, so
                    // an abort is logged here and once more by the outer handler.
                    EventLog.WriteEntry(service_name, e.ToString());
                    EventLog.WriteEntry(service_name, "Can Over Ip Close Sbagliata");
                }
            }
            catch (System.Threading.ThreadAbortException e)
            {
                EventLog.WriteEntry(service_name, e.ToString());
            }
            catch (Exception ex)
            {
                string err = ex.ToString();
                EventLog.WriteEntry(service_name, err);
            }
        }

        /// <summary>
        /// Returns the shared list itself, so callers see later additions and removals; the accept
        /// loop changes it only under its lock.
        /// </summary>
        public static List<ClientHandler> getInstanceList()
        {
            return client_connected;
        }

        public static TcpListener getInstanceListener()
        {
            return listener;
        }

        /// <summary>
        /// Returns true when the message identifier falls outside the filter and false when it
        /// passes, comparing only the bits set in the mask. For example, mask 0x7F0 with code 0x180
        /// lets 0x185 pass, since both sides give 0x180, but rejects 0x200. A mask and code that
        /// are both zero pass every identifier.
        /// </summary>
        public static bool analysis_cob_id(int temp_mask_id, UInt32 temp_code_id, UInt32 msg_id_queue)
        {
            bool analysis_result = false;

            int value_1 = temp_mask_id & (int)temp_code_id;
            int value_2 = temp_mask_id & (int)msg_id_queue;

            if (value_2 == value_1)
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
        /// Builds an RTR notice: carriage return, P, the interface number as two hex digits, a
        /// comma, the identifier, and a closing carriage return. For example, interface 1 and
        /// identifier 0x185 give "\rP,01,0185\r".
        /// </summary>
        public static StringBuilder transmit_rtr_cob(CanDriverIxxat t_canDriverIxxat, CanMessage queueCanMessage)
        {
            StringBuilder notice = new StringBuilder();
            notice.Append("\r");
            notice.Append("P,");
            StringBuilder md_num = new StringBuilder(t_canDriverIxxat.number_interface * 2);
            // The byte cast keeps only the low eight bits, so interface numbers above 255 wrap
            // around.
            byte number_interface = (byte)t_canDriverIxxat.number_interface;
            md_num.AppendFormat("{0:x2}", number_interface);
            notice.Append(md_num);
            notice.Append(",");

            byte[] bytes_num_cob = BitConverter.GetBytes(queueCanMessage.Identifier);
            StringBuilder md_id = new StringBuilder(bytes_num_cob.Length);

            // Reversing on little-endian hosts puts the most significant byte first, so the hex
            // text reads in the same order as the number.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes_num_cob);

            foreach (byte data in bytes_num_cob)
            {
                md_id.AppendFormat("{0:x2}", data);
            }

            // Drops the first four hex digits and keeps the low 16 bits: 0x00000185 becomes 0185,
            // and 0x18FF0001 becomes 0001.
            md_id.Remove(0, 4);
            notice.Append(md_id);
            notice.Append("\r");

            return notice;
        }

        /// <summary>
        /// Sends the P notice for one message to each client whose enable_tx_notification is 1, but
        /// only while at least one client has enable_RTR_notification set to 1. That count is taken
        /// once before the loop, so clearing a client's RTR flag in the finally block does not stop
        /// notices to the clients after it.
        /// </summary>
        public static void RTR_notification(CanDriverIxxat t_canDriverIxxat, CanMessage t_queueCanMessageSave)
        {
            StringBuilder notice = new StringBuilder();
            int local_rtr = 0;
            local_rtr = client_RTR_note_send();

            lock (client_connected)
            foreach (ClientHandler clientList in client_connected)
            {
                if (clientList.canOverIp.enable_tx_notification == 1 && local_rtr != 0)
                {
                    notice = transmit_rtr_cob(t_canDriverIxxat, t_queueCanMessageSave);  
                    byte[] notice_bytes = Encoding.ASCII.GetBytes(notice.ToString());

                    try
                    {
                        if (notice_bytes.Length > 0)
                        {
                            // Locking the stream keeps this notice from interleaving with the TX
                            // and status notices, which lock the same stream.
                            lock (clientList.networkStream)
                            {
                                clientList.networkStream.Write(notice_bytes, 0, notice_bytes.Length);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A broken socket surfaces from NetworkStream.Write as an IOException
                        // wrapping a SocketException, so the inner exception is checked; any other
                        // error is swallowed.
                        SocketException sock = ex.InnerException as SocketException;

                        // See if it is a WSAECONNABORTED error
                        if (sock != null && sock.ErrorCode == (int)SocketErrorCodes.WSAECONNABORTED)
                        {
                            int m_client_close = client_connected.Count;
                            for (int ct_long = 0; ct_long < m_client_close; ct_long++)
                            {
                                // The predicate matches the failing client, which is closed.
                                var client_close = client_connected.Find(delegate (ClientHandler client_find)
                                { return client_find.Number_of_Client == clientList.Number_of_Client; });
                                // Closing the socket and stream and clearing ContinueProcess marks
                                // the client as finished; this code does not remove it from
                                // client_connected.
                                if (client_close != null)
                                {
                                    client_close.ClientSocket.Close();
                                    client_close.networkStream.Close();
                                    client_close.ContinueProcess = false;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs after every attempt, whether the write succeeded or failed,
                        // clearing the client's response text, the driver's Tx_notification flag
                        // and this client's RTR request.
                        clientList.canOverIp.response.Length = 0;
                        t_canDriverIxxat.Tx_notification = false;
                        notice.Length = 0;
                        clientList.canOverIp.enable_RTR_notification = 0;

                    }
                }
            }
        }

        /// <summary>
        /// Builds an N notice with the same prefix as transmit_rtr_cob, then a comma, the first
        /// DataLength data bytes in hex and a carriage return. For example, interface 1, identifier
        /// 0x185 and data 11 22 33 give "\rN,01,0185,112233\r".
        /// </summary>
        public static StringBuilder transmit_COB_notification_local(CanDriverIxxat t_canDriverIxxat, CanMessage queueCanMessage)
        {
            StringBuilder notice = new StringBuilder();
            byte[] data_notifica = new byte[8];

            notice.Append("\r");
            notice.Append("N,");
            StringBuilder md_num = new StringBuilder(t_canDriverIxxat.number_interface * 2);
            byte number_interface = (byte)t_canDriverIxxat.number_interface;
            md_num.AppendFormat("{0:x2}", number_interface);
            notice.Append(md_num);
            notice.Append(",");

            byte[] bytes_num_cob = BitConverter.GetBytes(queueCanMessage.Identifier);
            StringBuilder md_id = new StringBuilder(bytes_num_cob.Length);

            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes_num_cob);

            foreach (byte data in bytes_num_cob)
            {
                md_id.AppendFormat("{0:x2}", data);
            }
            md_id.Remove(0, 4);
            notice.Append(md_id);
            notice.Append(",");

            try
            {
                StringBuilder md_data = new StringBuilder(queueCanMessage.DataLength);
                // All eight data slots are read and formatted as sixteen hex digits before the
                // part past DataLength is cut off.
                for (int idx = 0; idx < 8; idx++)
                {
                    data_notifica[idx] = queueCanMessage.get_Data(idx);
                }

                foreach (byte data in data_notifica)
                {
                    md_data.AppendFormat("{0:x2}", data);
                }
                // Keeps DataLength bytes' worth of digits, so a DataLength of 3 keeps six digits
                // and removes ten. A DataLength above 8 makes the count negative, so Remove throws
                // and the catch leaves the field after the comma empty.
                md_data = md_data.Remove(queueCanMessage.DataLength * 2, data_notifica.Length * 2 - (queueCanMessage.DataLength * 2));
                notice.Append(md_data);
            }
            catch { }
            
            notice.Append("\r");
            return notice;
        }
        /// <summary>
        /// Returns true when the table holds an entry whose msg_id equals the message identifier
        /// and whose client_number equals the given client; an empty table gives false.
        /// GetEnumerator rewinds Position to -1 and Reset then sets it to 0, so the do-while reads
        /// the first entry before its first MoveNext and checks each entry once.
        /// </summary>
        public static bool search_filter_msg_id(table_can_messages tableMessages, CanMessage queueCanMessage, int number_of_Client)
        {
            table_can_messages.client_messages message_to_find = new table_can_messages.client_messages();
            bool search = false;
            int num_to_search = tableMessages.table_Client_Messages.Count;

            if (num_to_search > 0)
            {
                IEnumerator tableForFilter = tableMessages.GetEnumerator();
                tableForFilter.Reset();

                do
                {
                    message_to_find = (table_can_messages.client_messages)tableForFilter.Current;
                    int client_n = message_to_find.client_number;
                    UInt32 id_can = message_to_find.msg_id;
                    UInt32 id_msg_queue_can = queueCanMessage.Identifier;


                    if (id_can == id_msg_queue_can && (client_n == number_of_Client))
                    {
                        search = true;
                        break;
                    }
                    else
                    {
                        search = false;
                    }

                } while (tableForFilter.MoveNext());
            }
            return search;
        }

        /// <summary>
        /// Builds an M notice in the same layout as the N notice; with a DataLength of 0 the data
        /// field stays empty, giving "\rM,01,0185,\r" for interface 1 and identifier 0x185.
        /// </summary>
        public static StringBuilder client_RX_COB_notification_local(CanDriverIxxat t_canDriverIxxat, CanMessage queueCanMessage)
        {
            
            StringBuilder notice = new StringBuilder();
            byte[] data_notifica = new byte[8];


            notice.Append("\r");
            notice.Append("M,");
            StringBuilder md_num = new StringBuilder(t_canDriverIxxat.number_interface * 2);
            byte number_interface = (byte)t_canDriverIxxat.number_interface;
            md_num.AppendFormat("{0:x2}", number_interface);
            notice.Append(md_num);
            notice.Append(",");

            byte[] bytes_num_cob = BitConverter.GetBytes(queueCanMessage.Identifier);
            StringBuilder md_id = new StringBuilder(bytes_num_cob.Length);

            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes_num_cob);

            foreach (byte data in bytes_num_cob)
            {
                md_id.AppendFormat("{0:x2}", data);
            }
            md_id.Remove(0, 4);
            notice.Append(md_id);
            notice.Append(",");

            try
            {
                StringBuilder md_data = new StringBuilder(queueCanMessage.DataLength);
                for (int idx = 0; idx < 8; idx++)
                {
                    data_notifica[idx] = queueCanMessage.get_Data(idx);
                }

                foreach (byte data in data_notifica)
                {
                    md_data.AppendFormat("{0:x2}", data);
                }
                md_data = md_data.Remove(queueCanMessage.DataLength * 2, data_notifica.Length * 2 - (queueCanMessage.DataLength * 2));
                if(md_data.Length != 0)
                    notice.Append(md_data);
            }
            catch { }
            
            notice.Append("\r");
            return notice;
        }

        /// <summary>
        /// Starts StartListening on a new thread kept in m_serverThread and returns at once;
        /// stopServer later aborts that thread.
        /// </summary>
        public void startServer(string name_service)
        {
            m_serverThread = new Thread(StartListening);
            m_serverThread.Start();

        }
        /// <summary>
        /// Shuts down in a fixed order: client sockets and their CAN threads, the CAN controller,
        /// the mutexes, the listening thread, the last accepted socket, then the listener. Any
        /// exception ends the sequence at that step and is only logged, so the later resources stay
        /// open.
        /// </summary>
        public void stopServer(string name_service)
        {
            bool abort_server = false;
            
            try
            {
                // The count is read once and each pass closes at most one client, so the loop can
                // reach every client that was open when it began.
                int client_len = client_connected.Count;
                for (int count_client = 0; count_client < client_len; count_client++)
                {
                    // Matches a client not closed yet; a match is closed and marked each pass, so
                    // every client is closed once.
                    var client_close = client_connected.Find(delegate (ClientHandler client_find)
                                                             { return client_find.ContinueProcess; });
                    if (client_close != null)
                    {
                        client_close.ClientSocket.Close();
                        client_close.networkStream.Close();
                        client_close.ContinueProcess = false;
                        EventLog.WriteEntry(NAME_SRV, "Close Client #");
                        if (client_close.sdoHandlerChannel.mCanChn_SDO_thread != null)
                        {
                            client_close.sdoHandlerChannel.mCanChn_SDO_thread.Dispose();
                            client_close.sdoHandlerChannel.mCanChn_SDO_thread = null;
                        }

                        if (client_close.mCanChn_thread != null)
                        {
                            client_close.mCanChn_thread.Dispose();
                        }

                        client_close = null;
                    }
                }
                EventLog.WriteEntry(NAME_SRV, "Chiudo CAN controller");

                // The controller is disposed only when the driver holds a bal object, and
                // Enable_interface is cleared along with it.
                if (canDriverIxxat.bal != null)
                {
                    canDriverIxxat.dispose_can_controller();
                    canDriverIxxat.Enable_interface = false;
                }


                for (int index = 0; index <= 127; index++)
                {
                    if (mux[index] != null)
                        mux[index].Close();
                }

                // Abort is repeated with 10 ms joins until the thread is gone; this comes before
                // listener.Stop, so the polling loop never calls Pending on a stopped listener,
                // which would throw InvalidOperationException.
                abort_server = m_serverThread.IsAlive;
                while (abort_server)
                {
                    m_serverThread.Abort();
                    m_serverThread.Join(10);
                    abort_server = m_serverThread.IsAlive;
                    EventLog.WriteEntry(NAME_SRV, "Chiudo thread principale");
                }
                // Only the most recently accepted client is closed here; earlier clients are
                // handled by the loop above.
                if (handler != null)
                {
                    handler.Close();
                    EventLog.WriteEntry(NAME_SRV, "Chiudo Handler TCP");
                }
                if (listener != null)
                {
                    listener.Stop();
                    EventLog.WriteEntry(NAME_SRV, "Chiudo Listener");
                }
            }
            catch
            {
                EventLog.WriteEntry(NAME_SRV, "Chiusura TRY/CATCH");
            }
        }

        /// <summary>
        /// Drains the driver's queueCanMessage into the logger, one line per message, stopping as
        /// soon as Dequeue reports failure. Each line gives the timestamp, identifier, length and
        /// data bytes in unpadded uppercase hex, each followed by a space. For example, timestamp
        /// 0x1A2B, identifier 0x185 and data 0A FF give "1A2B 185 2 A FF ".
        /// </summary>
        public void file_log_create(ILogger t_logger, CanDriverIxxat t_canDriverIxxat, CanMessage t_queueCanMessage)
        {
            if (t_canDriverIxxat.queueCanMessage != null)
            {
                if (t_canDriverIxxat.queueCanMessage.Count > 0)
                {
                    bool success = false;

                    for (; ; )
                    {
                        t_queueCanMessage = t_canDriverIxxat.queueCanMessage.Dequeue(ref success);

                        if (!success)
                        {
                            return;
                        }

                        StringBuilder strBuilder = new StringBuilder();
                        strBuilder.AppendFormat("{0:X} ", t_queueCanMessage.TimeStamp);
                        strBuilder.AppendFormat("{0:X} ", t_queueCanMessage.Identifier);
                        strBuilder.AppendFormat("{0:X} ", t_queueCanMessage.DataLength);

                        for (int i = 0; i < t_queueCanMessage.DataLength; i++)
                        {
                            strBuilder.AppendFormat("{0:X} ", t_queueCanMessage.get_Data(i));
                        }

                        t_logger.writeEntry(strBuilder.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Counts the clients whose enable_RTR_notification is exactly 1; any other value is not
        /// counted, and an empty list gives 0.
        /// </summary>
        public static int client_RTR_note_send()
        {
            int local_rtr = 0;

            lock (client_connected)
            foreach(var client in client_connected)
            {
                int c_e_rtr = client.canOverIp.enable_RTR_notification;
                if(c_e_rtr == 1)
                {
                    local_rtr += 1;
                }
            }

            return local_rtr;
        }

        /// <summary>
        /// When the passed driver has a TX queue and its Tx_notification flag is set, takes one
        /// message from the static canDriverIxxat's TX queue. It then sends that message's N notice
        /// to each client whose enable_tx_notification is 1. Further queued messages wait for later
        /// calls.
        /// </summary>
        public static void TX_notification(CanDriverIxxat t_canDriverIxxat, CanMessage t_queueCanMessageSave, CanMessage t_queueCanMessageSaveTX)
        {
            StringBuilder notice = new StringBuilder();
            if (t_canDriverIxxat.queueCanMessage_TX != null && t_canDriverIxxat.Tx_notification)
            {
                    bool getResult = false;
                    t_queueCanMessageSaveTX = canDriverIxxat.queueCanMessage_TX.Dequeue(ref getResult);

                    if (getResult)
                    {
                        foreach (ClientHandler clientList in client_connected)
                        {
                            if (clientList.canOverIp.enable_tx_notification == 1)
                            {
                                notice = transmit_COB_notification_local(t_canDriverIxxat, t_queueCanMessageSaveTX);
                                byte[] notice_bytes = Encoding.ASCII.GetBytes(notice.ToString());

                                try
                                {
                                    if (notice_bytes.Length > 0)
                                    {
                                        lock (clientList.networkStream)
                                        {
                                            clientList.networkStream.Write(notice_bytes, 0, notice_bytes.Length);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    SocketException sock = ex.InnerException as SocketException;
                                    if (sock != null && sock.ErrorCode == (int)SocketErrorCodes.WSAECONNABORTED)
                                    {
                                        for (var ct_long = 0; ct_long < client_connected.Count; ct_long++)
                                        {
                                            var client_close = client_connected.Find(delegate (ClientHandler client_find)
                                            { return client_find.Number_of_Client == clientList.Number_of_Client; });
                                            if (client_close != null)
                                            {
                                                client_close.ClientSocket.Close();
                                                client_close.networkStream.Close();
                                                client_close.ContinueProcess = false;
                                            }
                                        }
                                    }

                                }
                                finally
                                {
                                    // Tx_notification is cleared after the first attempt, but the
                                    // outer check has already passed, so each enabled client still
                                    // gets this message.
                                    clientList.canOverIp.response.Length = 0;
                                    t_canDriverIxxat.Tx_notification = false;
                                    notice.Length = 0;
                                }
                            }
                        }
                    }
            }
            // Clears the message variable whether or not a message was dequeued.
            t_queueCanMessageSaveTX.Clear();
        }

        /// <summary>
        /// Asks each client's canOverIp to refresh its status. When change_status is set, it writes
        /// under the stream lock and then clears change_status, so the write happens once per
        /// reported change. A write exception is not caught here and propagates to the caller.
        /// </summary>
        public static void status_notification(CanDriverIxxat t_canDriverIxxat)
        {
            StringBuilder notice = new StringBuilder();
            foreach (ClientHandler clientList in client_connected)
            {
                clientList.canOverIp.getStatusUpdate();
                if (clientList.canOverIp.change_status == true)
                {
                    // The notice is never filled, so the status write sends zero bytes.
                    byte[] notice_bytes = Encoding.ASCII.GetBytes(notice.ToString());

                    lock (clientList.networkStream)
                    {
                        clientList.networkStream.Write(notice_bytes, 0, notice_bytes.Length);
                    }
                    
                    clientList.canOverIp.response.Length = 0;
                    t_canDriverIxxat.Tx_notification = false;
                    notice.Length = 0;
                    clientList.canOverIp.change_status = false;
                }
            }
        }

        /// <summary>
        /// Once the last client is gone and the driver holds a bal object, restores the shared
        /// driver's defaults. These are the interface number reported by getInstance, a bit rate
        /// value of 125, the interface value false, change_filter and TX_COB_notification off, and
        /// empty receive and TX queues. While clients remain connected it does nothing.
        /// </summary>
        public static void reset_interface(CanDriverIxxat t_canDriverIxxat, List<ClientHandler> t_client_connected)
        {
            //Reset setting interface
            if (t_client_connected.Count == 0)
            {
                if (t_canDriverIxxat.bal != null)
                {
                    ixxat_interface.interface_available canAvailable = t_canDriverIxxat.getInstance();
                    t_canDriverIxxat.number_interface = canAvailable.interface_number;
                    t_canDriverIxxat.set_bitRate(125);
                    t_canDriverIxxat.set_value_interface(false);
                    t_canDriverIxxat.change_filter = false;
                    t_canDriverIxxat.TX_COB_notification = false;
                    
                    if (t_canDriverIxxat.queueCanMessage.Count > 0)
                        t_canDriverIxxat.queueCanMessage.cancel_list();

                    if (t_canDriverIxxat.queueCanMessage_TX.Count > 0)
                        t_canDriverIxxat.queueCanMessage_TX.cancel_list();
                }
            }
        }

        /// <summary>
        /// Disposes the CAN controller only when no clients are listed, the driver holds a bal
        /// object and the caller passes true; a disposal error is swallowed and
        /// can_close_connection is still cleared.
        /// </summary>
        public static void close_can_driver_ixxat_connection(CanDriverIxxat t_canDriverIxxat, bool t_can_connection)
        {
            int len_client = client_connected.Count;

            if (len_client == 0 && t_canDriverIxxat.bal != null)
            {
                if (t_can_connection)
                {
                    try
                    {
                        t_canDriverIxxat.dispose_can_controller();
                    }
                    catch
                    {
                    }
                    
                    can_close_connection = false;
                }
            }
        }

        /// <summary>
        /// Removes every client whose number differs from number_actual_client, one per pass. For
        /// example, with clients 1, 2 and 3 and 2 given, pass one removes 1, pass two removes 3 and
        /// pass three finds nothing, leaving only client 2.
        /// </summary>
        public static void close_tcp_Append(int number_actual_client)
        {
            int client_count = client_connected.Count;
            for (int ct_long = 0; ct_long < client_count; ct_long++)
            {
                var client_close = client_connected.Find(delegate (ClientHandler client_find)
                { return client_find.Number_of_Client != number_actual_client; });
                if (client_close != null)
                {
                    client_connected.Remove(client_close);
                }
            }
        }

        public static void close_message_Append(int actual_number_client)
        {
        }

        /// <summary>
        /// Resolves the local host name to its addresses and stores them in ips, printing the name
        /// to the console.
        /// </summary>
        public static void UseDNS()
        {
            string host = Dns.GetHostName();
            Console.WriteLine("Host Name = " + host);
            ips = Dns.GetHostAddresses(host);
        }
        /// <summary>
        /// Reads BindToPublic and ListenPort from the service's Parameters key under
        /// HKEY_LOCAL_MACHINE, keeping each field's current value as the default when a value is
        /// absent. A missing key leaves both unchanged. A value that is not a DWORD fails the int
        /// cast, and the empty catch keeps whatever was read before the failure.
        /// </summary>
        public static void UseRegistry(string service_name)
        {
            // Create the key and a subkey. 
            Microsoft.Win32.RegistryKey rmkLocal = Microsoft.Win32.Registry.LocalMachine;
            string strKeyName = "SYSTEM\\CurrentControlSet\\Services\\" + service_name + "\\Parameters";
            try
            {
                Microsoft.Win32.RegistryKey rmk = rmkLocal.OpenSubKey(strKeyName);
                if (rmk != null)
                {
                    BindToPublic = (int)rmk.GetValue("BindToPublic", BindToPublic);
                    ListenPort = (int)rmk.GetValue("ListenPort", ListenPort);
                    rmk.Close();
                }
                else
                {
                    rmkLocal.Close();
                }
                rmkLocal.Close();
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Asks WMI for the Win32_Service entries whose process id matches this process and returns
        /// the name of the last one found. It returns Srv_Not_Found when there is none, and the
        /// exception text on failure.
        /// </summary>
        public static string GetServiceName()
        {
            string srv_found = "Srv_Not_Found";
            int pid = Process.GetCurrentProcess().Id;
            System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(
                string.Format("SELECT * FROM Win32_Service where ProcessId  = {0}", pid));
            try
            {
                foreach (System.Management.ManagementObject service in searcher.Get())
                {
                    srv_found = service["Name"].ToString();
                }
            }
            catch (Exception ex)
            {
                srv_found = ex.ToString();
            }

            return srv_found;
        }
    }

    /// <summary>
    /// Runs StatusChecker.CheckStatus on a System.Threading.Timer, waits for it to signal and then
    /// disposes the timer.
    /// </summary>
    class TimerTest
    {
        public void TimerInit()
        {
            AutoResetEvent autoEvent = new AutoResetEvent(false);

            StatusChecker statusChecker = new StatusChecker(4);

            // Create the delegate that invokes methods for the timer.
            TimerCallback timerDelegate =
                new TimerCallback(statusChecker.CheckStatus);

            // Create a timer that signals the delegate to invoke 
            // CheckStatus after half a second, and every 1/4 second 
            // thereafter.
            Console.WriteLine("{0} Creating timer.\n",
                DateTime.Now.ToString("h:mm:ss.fff"));
            Timer stateTimer = new Timer(timerDelegate, autoEvent, 500, 250);

            // With a count of 4, the fourth callback, about 1250 ms after creation, sets the
            // event, so the wait normally ends well before its 5000 ms limit.
            autoEvent.WaitOne(5000, false);
            stateTimer.Dispose();
        }
    }

    /// <summary>
    /// Counts timer callbacks and signals the AutoResetEvent passed as state once every maxCount
    /// calls.
    /// </summary>
    class StatusChecker
    {
        private int invokeCount;
        private int maxCount;

        public StatusChecker(int count)
        {
            invokeCount = 0;
            maxCount = count;
        }

        // This method is called by the timer delegate.
        public void CheckStatus(Object stateInfo)
        {
            // The state object must be the AutoResetEvent given to the Timer, or this cast throws.
            AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;
            Console.WriteLine("{0} Checking status {1,2}.",
                DateTime.Now.ToString("h:mm:ss.fff"),
                (++invokeCount).ToString());

            if (invokeCount == maxCount)
            {
                // Reset the counter and signal the waiting thread.
                invokeCount = 0;
                autoEvent.Set();
            }
        }
    }
}
