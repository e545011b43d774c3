using System.Collections;
using Ixxat.Vci3;
using Ixxat.Vci3.Bal;
using Ixxat.Vci3.Bal.Can;

namespace Tcp_server_queue
{
    public class QueueCanMessage
    {
        /// <summary>
        /// Public, so code that uses it directly skips the locking done by these methods.
        /// </summary>
        public System.Collections.Queue CanQueue = new System.Collections.Queue();
        public QueueCanMessage()
        {
        }
        // Producer
        public void Enqueue(CanMessage canMessageCode)
        {
            // We need to SyncLock the CanTransmitLister queue (like a critcal section) to avoid
            // the Can_ReceiveThread and the CanTransmitLister thread from accessing
            // it at the same time.
            lock (CanQueue.SyncRoot)
            {
                CanQueue.Enqueue(canMessageCode);
            }
        }

        // Consumer
        public CanMessage Dequeue( ref bool valid)
        {
            // A default message is returned when the queue is empty; callers must check valid, not
            // the message.
            CanMessage res=new CanMessage();
            // We need to SyncLock the CanTransmitLister queue (like a critcal section) to avoid
            // the Can_ReceiveThread and the CanTransmitLister thread from accessing
            // it at the same time.
            lock (CanQueue.SyncRoot)
            {
                if (CanQueue.Count > 0 )
                {
                    res = (CanMessage)CanQueue.Dequeue();
                    valid = true;
                }
                else
                    valid = false;
            }
            return res;
        }
        /// <summary>
        /// Same as Dequeue but leaves the message in the queue; another thread may remove it before
        /// the next call.
        /// </summary>
        public CanMessage Peek(ref bool valid)
        {
            CanMessage res = new CanMessage();
            // We need to SyncLock the CanTransmitLister queue (like a critcal section) to avoid
            // the Can_ReceiveThread and the CanTransmitLister thread from accessing
            // it at the same time.
            lock (CanQueue.SyncRoot)
            {
                if (CanQueue.Count > 0)
                {
                    res = (CanMessage)CanQueue.Peek();
                    valid = true;
                }
                else
                    valid = false;
            }
            return res;
        }
        // Determine the number of waiting messages
        public int Count
        {
            // The count can change as soon as the lock is released, so it is only a snapshot.
            get
            {
                lock (CanQueue.SyncRoot)
                {
                    return CanQueue.Count;
                }
            }
        }
        /// <summary>
        /// Drops all pending messages under the same lock that producers and consumers use.
        /// </summary>
        public void cancel_list()
        {
            lock (CanQueue.SyncRoot)
            {
            CanQueue.Clear();
            }
        }
    }
}
