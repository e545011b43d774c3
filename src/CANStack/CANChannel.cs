/*
 * Holds the latest payload for one CAN identifier and moves it both ways: Receive copies an
 * incoming frame into the shared data buffer and then runs the subscribed callbacks, while
 * Transmit builds a data frame from that same buffer and sends it through the writer given to
 * SetMessageWriter, which must be called before Transmit.
 */
using System;
using System.Collections.Generic;

using Ixxat.Vci3.Bal.Can;

namespace CANStack
{
    public class CANchannel
    {
        public byte chnNo;
        public UInt32 COBID;
        public UInt32 mask;
        public UInt16 dataLength;
        public delegate void ReceiveCallback();
        private event ReceiveCallback receiveCallbacks;
        public event ReceiveCallback callback
        {
            add
            {
                ReceiveCallback current, expected;

                current = receiveCallbacks;
                // Lock-free subscribe: combine against a snapshot and store the result only if the
                // field still holds that snapshot; otherwise CompareExchange returns the newer
                // value and the loop retries, so concurrent adds and removes are not lost.
                do
                {
                    expected = current;
                    ReceiveCallback updated = (ReceiveCallback)Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<ReceiveCallback>(ref receiveCallbacks, updated, expected);

                } while (current != expected);
            }

            remove
            {
                ReceiveCallback current, expected;

                current = receiveCallbacks;
                do
                {
                    expected = current;
                    ReceiveCallback updated = (ReceiveCallback)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<ReceiveCallback>(ref receiveCallbacks, updated, expected);
                  
                } while (current != expected);
            }
        }

        /// <summary>
        /// Holds up to eight bytes; dataLength tells how many leading bytes are valid.
        /// </summary>
        public Byte[] data = new Byte[8];
        public CanMessage messageReceive = new CanMessage();

        private ICanMessageWriter messageWriter;

        public CANchannel(byte chnNo, UInt32 COBID, UInt32 mask) 
        {
            this.chnNo = chnNo;
            this.COBID = COBID;
            this.mask = mask;
        }

        public void ReceiveDefault()
        {
        }

        public void SetMessageWriter(ICanMessageWriter messageWriter)
        {
            this.messageWriter = messageWriter;
        }

       

        public void Receive(CanMessage message)
        {
            
            // Copying and callbacks share one lock, so a handler reads one complete frame, never a
            // mix of two.
            lock(this)
            {
 
              messageReceive = message;

              dataLength = message.DataLength;

              for (int i = 0; i < (message.DataLength); i++)
              {
                     data[i] = message[i];
              }

              receiveCallbacks();

            }
                
        }

        public Boolean Transmit()
        {
            CanMessage txMsg = new CanMessage();

            /* send message to all stations */
            txMsg.TimeStamp = 0;
            txMsg.Identifier = COBID;
            txMsg.FrameType = CanMsgFrameType.Data;
            txMsg.DataLength = (byte)dataLength;
            // Self reception asks the controller to hand this frame back to the receive side as
            // well.
            txMsg.SelfReceptionRequest = true;

            for (int k = 0; k < (dataLength); k++)
            {
                txMsg[k] = data[k];
            }

            return messageWriter.SendMessage(txMsg);
        }

    }
}
