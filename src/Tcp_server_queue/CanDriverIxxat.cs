/*
 * Drives one IXXAT VCI device for CAN traffic through public fields shared by all its methods.
 * SelectDevice enumerates the VCI devices and records one as mDevice. InitSocket then opens the
 * bus access layer and the control socket on it, sets the operating mode, bitrate and acceptance
 * filter, starts the line and creates the two message queues. TransmitData builds frames and sends
 * them through a writer passed in by the caller, and the filter methods change the open socket's
 * filter. dispose_can_controller cancels the queues, stops the line and releases the handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ixxat.Vci3;
using Ixxat.Vci3.Bal;
using Ixxat.Vci3.Bal.Can;
using CANStack;


namespace Tcp_server_queue
{
    public class CanDriverIxxat
    {
        /// <summary>
        /// Device chosen by SelectDevice; InitSocket and TransmitData use it, so SelectDevice must
        /// have returned true first.
        /// </summary>
        public IVciDevice mDevice;
        public ICanControl mCanCtl;
        public ICanChannel mCanChn;
        /// <summary>
        /// Bitrate applied by InitLine; it starts at 125 kbit and is changed through set_bitRate.
        /// </summary>
        public CanBitrate canbitRate = CanBitrate.Cia125KBit;


        /// <summary>
        /// Channels created by OpenChannel, at most one per COBID.
        /// </summary>
        public LinkedList<CANchannel> channelList;
        public IBalObject    bal;

        /// <summary>
        /// One-shot flag: when set, the next InitSocket skips installing the zero acceptance filter
        /// and clears the flag.
        /// </summary>
        public Boolean    change_filter;

        public ixxat_interface interfaces_Ixxat;

        public bool TX_COB_notification;

        public bool Tx_notification;

        public bool Enable_interface;

        public QueueCanMessage queueCanMessage;

        public QueueCanMessage queueCanMessage_TX;

        public int number_interface;

        public int free;

        public CanDriverIxxat()
        {
            channelList = new LinkedList<CANchannel>();
        }


        public Boolean SelectDevice()
        {
            IVciDeviceManager vciDeviceManager = null;
            IVciDeviceList vciDeviceList = null;
            System.Collections.IEnumerator vciDeviceListEnumerator = null;
            bool retval = false;
            

            try
            {
                vciDeviceManager = VciServer.GetDeviceManager();

                /* access the list of all valid devices */
                vciDeviceList = vciDeviceManager.GetDeviceList();

                /* enumerate the list */
                vciDeviceListEnumerator = vciDeviceList.GetEnumerator();

                // Each pass clears the list if it already has entries before adding, so after the
                // loop the list holds one entry built from the last device enumerated, and mDevice
                // is that device; with no device, retval stays false.
                while (vciDeviceListEnumerator.MoveNext())
                {
 

                    /* attach current device */

                    if (interfaces_Ixxat == null)
                        interfaces_Ixxat = new ixxat_interface();

                    if (interfaces_Ixxat.list_ixxat_interfaces.Count > 0)
                    {
                        interfaces_Ixxat.list_ixxat_interfaces.Clear();
                        mDevice = vciDeviceListEnumerator.Current as IVciDevice;
                        number_interface = 0;
                        interfaces_Ixxat.ixxat_interfaces.device_avalaible = mDevice;
                        interfaces_Ixxat.ixxat_interfaces.interface_number = number_interface;
                        interfaces_Ixxat.list_ixxat_interfaces.Add(interfaces_Ixxat.ixxat_interfaces);
                        retval = true;
                    }

                    else
                    {
                        mDevice = vciDeviceListEnumerator.Current as IVciDevice;
                        number_interface = 0;
                        interfaces_Ixxat.ixxat_interfaces.device_avalaible = mDevice;
                        interfaces_Ixxat.ixxat_interfaces.interface_number = number_interface;
                        interfaces_Ixxat.list_ixxat_interfaces.Add(interfaces_Ixxat.ixxat_interfaces);
                        retval = true;
                    }              
                }

              
                /* read the serial number of the device */
                if (retval == true)
                {
                    Object SerialNumber = mDevice.UniqueHardwareId;
                    GetSerialNumberText(ref SerialNumber);

                    return true;
                }

                else
                    return false;
            }
            catch (Exception)
            {

                // Any failure, including one from the device manager, reports false; the finally
                // block still disposes the three VCI objects.
                return false;
            }
            finally
            {
                DisposeVciObject(vciDeviceManager);
                DisposeVciObject(vciDeviceList);
                DisposeVciObject(vciDeviceListEnumerator);
            }
        }

        public Boolean InitSocket(byte canNo)
        {
            bool retval = false;

            try
            {
                /* open for bus communication */
                if (bal != null)
                {
                    bal.Dispose();

                    bal = null;

                    bal = mDevice.OpenBusAccessLayer();

                }
                else

                    bal = mDevice.OpenBusAccessLayer();


                if (mCanCtl == null)
                {

                    mCanCtl = bal.OpenSocket(canNo, typeof(ICanControl)) as ICanControl;

                }
                else
                {
                    mCanCtl.Dispose();
                    mCanCtl = null;
                    mCanCtl = bal.OpenSocket(canNo, typeof(ICanControl)) as ICanControl;
                }


                    // The line is stopped before InitLine, so the new operating mode and bitrate
                    // are applied to a stopped controller; it is started again once the filter is
                    // set.
                    mCanCtl.StopLine();

                /* set operation mode to standard + error frames */
             mCanCtl.InitLine(CanOperatingModes.Standard | CanOperatingModes.ErrFrame, canbitRate);

              
                // With change_filter set, this call leaves out the filter setup and clears the
                // flag. Otherwise the standard-ID acceptance filter gets code and mask zero, so no
                // identifier bit is compared and every standard frame is accepted.
                if (change_filter == true)
                {
                    change_filter = false;
                }
                else

                    mCanCtl.SetAccFilter(CanFilter.Std, 0X00000000, 0x00000000);

 
                mCanCtl.StartLine();

               retval = true;

               // The queues are created only on the first pass that gets this far, so messages
               // already queued survive a later reinitialization.
               if (queueCanMessage == null)
                   queueCanMessage = new QueueCanMessage();

               if (queueCanMessage_TX == null)
                   queueCanMessage_TX = new QueueCanMessage();

            }
            catch(Exception)
            {

            }
            finally
            {
                DisposeVciObject(bal);
            }
            return retval; 
        }

        /// <summary>
        /// Looks channels up by COBID alone. A second call with the same COBID returns the first
        /// channel and keeps its original chnNo and mask; for example, OpenChannel(1, 0x181, 0)
        /// then OpenChannel(2, 0x181, 0x7FF) both return the channel numbered 1.
        /// </summary>
        public CANchannel OpenChannel(byte chnNo, UInt32 COBID, UInt32 mask)
        {
            foreach(CANchannel channel in channelList)
            {
                if (channel.COBID == COBID)
                    return channel;
            }

            CANchannel outp = new CANchannel(chnNo, COBID, mask);

            channelList.AddLast(outp);

            return outp;
        }

        /// <summary>
        /// data_tx must hold at least data_to_send bytes. The method returns false when txChannel
        /// is null, when the device has no equipment info, or when SendMessage fails.
        /// </summary>
        public Boolean TransmitData(UInt32 msg_id, byte[] data_tx, bool flag_rtr, int data_to_send, ICanMessageWriter txChannel)
        {
            bool flag_return = false;
            CanMessage txMsg = new CanMessage();

            /* send message to all stations */
            txMsg.TimeStamp = 0;
            txMsg.Identifier = msg_id; 
            txMsg.FrameType = CanMsgFrameType.Data;
            txMsg.DataLength = (byte)data_to_send;
            txMsg.SelfReceptionRequest = false;
            
            txMsg.RemoteTransmissionRequest = flag_rtr;

            // A remote request carries no payload, so the data copy is skipped and the length is
            // forced to 0 whatever data_to_send was.
            if (txMsg.RemoteTransmissionRequest == false)
            {
                for (int k = 0; k < data_to_send; k++)
                {
                    txMsg[k] = data_tx[k];
                }
            }

            else
            {
                txMsg.DataLength = 0x00;
            }

            if (txChannel != null)
            {
                //Safety check
                if (this.mDevice.Equipment != null)
                {
                    //Lock the writer for waiting threads
                    lock (txChannel)
                    {
                        // Sending and queuing happen under the same lock, so frames enter
                        // queueCanMessage_TX in the order they were sent by the threads sharing
                        // this writer.
                        flag_return = txChannel.SendMessage(txMsg);
                        // While transmit notification is on, the sent frame waits in
                        // queueCanMessage_TX for its "N," or "P," line.
                        if (flag_return && TX_COB_notification)
                            queueCanMessage_TX.Enqueue(txMsg);
                    }
                }
                else
                    flag_return = false;
            }

            return flag_return;
        }



        /// <summary>
        /// Adds an identifier code and mask pair to the standard-ID filter of the open control
        /// socket, so InitSocket must have run first; remove_filter_mask takes the same pair to
        /// undo it.
        /// </summary>
        public void set_filter_mask(uint data_code, uint mask_code)
        {

            mCanCtl.AddFilterIds(CanFilter.Std, data_code, mask_code);
        }

        public void remove_filter_mask(uint data_code, uint mask_code)
        {

            mCanCtl.RemFilterIds(CanFilter.Std, data_code, mask_code);
        }


        /// <summary>
        /// Both line-status readers query mCanChn, not the control socket, so that channel must be
        /// open.
        /// </summary>
        public bool get_transmitted_pending()
        {
            return mCanChn.LineStatus.IsTransmitPending;
        }

        public CanCtrlStatus get_status_line()
        {
            return mCanChn.LineStatus.ControllerStatus;
        }


        /// <summary>
        /// Returns the last entry of the interface list; Enumerable.Last throws on an empty list,
        /// so SelectDevice must have found a device.
        /// </summary>
        public ixxat_interface.interface_available getInstance()
        {
            
            return interfaces_Ixxat.list_ixxat_interfaces.Last();
        }

        /// <summary>
        /// Does nothing before SelectDevice has created interfaces_Ixxat; otherwise it writes the
        /// flag on the shared ixxat_interfaces entry.
        /// </summary>
        public void set_value_interface(Boolean value)
        {
            if (interfaces_Ixxat != null)
                interfaces_Ixxat.ixxat_interfaces.enable_interface = value;
        }

        public Boolean get_value_interface(ixxat_interface.interface_available ixxat_interfaces)
        {
            if (interfaces_Ixxat != null)
                return interfaces_Ixxat.ixxat_interfaces.enable_interface;
            else

                return false;
        }



        /// <summary>
        /// A Guid whose first two bytes are 'H' and 'W' is read as ASCII text up to the first zero
        /// byte or all 16 bytes. Any other Guid uses its standard string form, and a non-Guid value
        /// is cast to string and cut at its first NUL character.
        /// </summary>
        private static string GetSerialNumberText(ref object serialNumberGuid)
        {
            string SerialNumber;

            /* check now the data type */
            if (serialNumberGuid.GetType() == System.Type.GetType("System.Guid"))
            {
                System.Guid SerGuid = (System.Guid)serialNumberGuid;

                byte[] Data = SerGuid.ToByteArray();

                if ((Data[0] == (byte)'H') && (Data[1] == (byte)'W'))
                {
                    /* it's the new harware ID */
                    SerialNumber = "";

                    int index = 0;

                    do
                    {
                        if (Data[index] == 0)
                            break;

                        SerialNumber = SerialNumber + (char)Data[index++];

                    } while (index != Data.Length);
                }
                else
                {
                    /* guid is manfuacture def */
                    SerialNumber = serialNumberGuid.ToString();
                }
            }
            else
            {
                /* must be the old serial number */
                string SerStr = (string)serialNumberGuid;

                SerialNumber = "";

                for (int index = 0; index < SerStr.Length; index++)
                {
                    if (SerStr[index] == 0)
                        break;

                    SerialNumber = SerialNumber + SerStr[index]; /* append */

                } /* for */

            } /* else if */


            return SerialNumber;
        }

        /// <summary>
        /// Disposes only objects that implement IDisposable; null and non-disposable objects are
        /// ignored.
        /// </summary>
        public void DisposeVciObject(object obj)
        {
            /* already disposed */
            if (obj != null)
            {
                /* check if IDispose is supported */
                IDisposable IDisposeObj = obj as IDisposable;

                if (IDisposeObj != null)
                {
                    /* dispose now */
                    IDisposeObj.Dispose();
                    obj = null;
                } /* if */
            } /* if */
        } /* DisposeVciObject */

        /// <summary>
        /// Reverse of set_bitRate: each supported rate maps back to its kbit number, and a rate not
        /// listed yields 0.
        /// </summary>
        public int get_bitRate()
        {
            int bitrate = 0;
            if (canbitRate == CanBitrate.Cia10KBit)
                bitrate = 10;
             if (canbitRate == CanBitrate.Cia20KBit)
                 bitrate = 20 ;
             if (canbitRate == CanBitrate.Cia50KBit)
                 bitrate = 50;
             if (canbitRate == CanBitrate._100KBit)
                 bitrate = 100;
             if (canbitRate == CanBitrate.Cia250KBit)
                 bitrate =250;
             if (canbitRate == CanBitrate.Cia125KBit)
                 bitrate = 125;
             if (canbitRate == CanBitrate.Cia500KBit)
                 bitrate = 500;
             if (canbitRate == CanBitrate.Cia800KBit)
                 bitrate = 800;
             if (canbitRate == CanBitrate.Cia1000KBit)
                 bitrate = 1000;

            return bitrate;
        }

        /// <summary>
        /// Values other than the nine listed leave canbitRate unchanged; for example,
        /// set_bitRate(300) keeps the previous rate, and get_bitRate still reports it. A new rate
        /// takes effect at the next InitSocket.
        /// </summary>
        public void set_bitRate(int baudrate)
        {
            switch (baudrate)
            {
                case 10: /* 10kBaud */
                     canbitRate = CanBitrate.Cia10KBit;
                    break;

                case 20: /* 20kBaud */
                    canbitRate = CanBitrate.Cia20KBit;
                    break;

                case 50: /* 50kBaud */
                     canbitRate = CanBitrate.Cia50KBit;
                    break;

                case 100: /* 100kBaud */
                    canbitRate = CanBitrate._100KBit;
                    break;

                case 125: /* 125kBaud */
                    canbitRate = CanBitrate.Cia125KBit;
                    break;

                case 250: /* 250kBaud */
                     canbitRate = CanBitrate.Cia250KBit;
                    break;

                case 500: /* 500kBaud */
                    canbitRate = CanBitrate.Cia500KBit;
                    break;

                case 800: /* 800kBaud */
                     canbitRate = CanBitrate.Cia800KBit;
                    break;

                case 1000: /* 1MBaud */
                    canbitRate =CanBitrate.Cia1000KBit;
                    break;

            }


        }

        /// <summary>
        /// Calls cancel_list on each existing queue first, then stops and resets the line before
        /// the control socket and the bus access layer are disposed.
        /// </summary>
        public void dispose_can_controller()
        {
            if (queueCanMessage != null)
            {
                queueCanMessage.cancel_list();
            }

            if (queueCanMessage_TX != null)
            {
                queueCanMessage_TX.cancel_list();
            }

            if (mCanCtl != null)
            { 
                // Errors from stopping or resetting the line are swallowed, so shutdown goes on to
                // dispose the control socket and the bus access layer.
                try
                {
                    mCanCtl.StopLine();
                    mCanCtl.ResetLine();
                }
                catch{}
                DisposeVciObject(mCanCtl);
            }

            if (bal != null)
            {
                DisposeVciObject(bal);
            }

        }



    }
}
