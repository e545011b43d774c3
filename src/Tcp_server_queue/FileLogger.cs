using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic; // Required for List<>
using System.Collections;


namespace Tcp_server_queue
{
   /// <summary>
   /// All instances share one static writer and one static mutex, so every logger writes to
   /// whichever file was opened last.
   /// </summary>
   public class FileLogger : ILogger
   {
       
       public static StreamWriter output;
 
     public FileLogger(string filename)
      {
         // Opens in append mode with UTF-8 and a 512-byte buffer; constructing a second logger
         // replaces the shared writer without closing the previous one.
         output = new StreamWriter(filename, true, System.Text.Encoding.UTF8, 512);
      }
 
     public static Mutex mutex = new Mutex();
     public void writeEntry(ArrayList entry)
     {
        // Only one thread can execute here at once
        mutex.WaitOne();
 
        System.Collections.IEnumerator enumer = entry.GetEnumerator();
        while (enumer.MoveNext())
        {
           output.WriteLine(enumer.Current);
        }
       // A blank line after the items separates one multi-line entry from the next.
       output.WriteLine();
        // Ensure the output is written
       output.Flush();
 
       // Release the Mutex.
       mutex.ReleaseMutex();
     }
 
     public void writeEntry(string entry)
     {
        // Only one thread can execute here at once
        mutex.WaitOne();
 
        output.WriteLine(entry);
 
       // Ensure the output is written
       output.Flush();
 
       // Release the Mutex.
       mutex.ReleaseMutex();
     }
   }
}
