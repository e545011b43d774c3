/*
 * Keeps a list of per-client CAN message entries, each pairing a client number with a message
 * identifier, mask and notification fields, and enumerates them through the class itself.
 * search_filter_msg_id walks the list with GetEnumerator, Reset and MoveNext.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Tcp_server_queue
{
    /// <summary>
    /// Serves as both the collection and its own enumerator, so two enumerations of one instance
    /// share a single Position, which GetEnumerator rewinds.
    /// </summary>
    public class table_can_messages : IEnumerable, IEnumerator
    {
        public client_messages Messages;
        public client_messages Messages_to_eliminate;
        public client_messages Messages_to_find;

        public List<client_messages> table_Client_Messages;

        int Position = -1;

        public table_can_messages()
        {
            Messages = new client_messages();
            Messages_to_eliminate = new client_messages();
            Messages_to_find = new client_messages();

            table_Client_Messages = new List<client_messages>();
        }

        public IEnumerator GetEnumerator()
        {
            // Each enumeration starts again before the first entry.
            Position = -1;
            return this;
        }

        /// <summary>
        /// Advances while another entry remains: with three entries, Position moves from -1 through
        /// 0, 1 and 2, then MoveNext returns false.
        /// </summary>
        public bool MoveNext()
        {
            if (Position < table_Client_Messages.Count - 1)
            {
                Position++;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Moves to 0, the first entry, rather than before it, so Current is readable at once and
        /// the next MoveNext goes to the second entry.
        /// </summary>
        public void Reset()
        {
            Position = 0;
        }

        public object Current
        {
            // Indexes the list directly, so reading at Position -1 or past the end throws
            // ArgumentOutOfRangeException.
            get { return table_Client_Messages[Position]; }
        }

        /// <summary>
        /// A value type, so entries read through Current are copies, and changing one leaves the
        /// stored entry as it was.
        /// </summary>
        public struct client_messages
        {
            public int client_number;
            public int tx_notification;
            public int mask_id;
            public int rx_Cob;
            public UInt32 msg_id;
            public client_messages(int client_number, UInt32 msg_id, int tx_notification, int mask_id, int rx_Cob)
            {
                this.client_number = client_number;
                this.msg_id = msg_id;
                this.tx_notification = tx_notification;
                this.mask_id = mask_id;
                this.rx_Cob = rx_Cob;
            }
        };
    }
}
