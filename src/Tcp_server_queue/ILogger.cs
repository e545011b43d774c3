/*
 * Declares how an entry, as one string or an ArrayList, reaches a log.
 */
using System.Collections;

namespace Tcp_server_queue
{
    public interface ILogger
    {
        void writeEntry(ArrayList entry);
        void writeEntry(string entry);
    }
}
