using System.Threading;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Tcp_server_queue
{
    /// <summary>Provides access to Win32 high-resolution timer API</summary>
    public class QueryPerformanceTimer
    {
        [DllImport("Kernel32.dll")]
        private static  extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);
        private long startTime, stopTime;
        private long freq;

        /// <summary>Creates a QueryPerformanceTimer object</summary>
        public QueryPerformanceTimer()
        {
            startTime = 0;
            stopTime = 0;

            // A false return means no high-resolution counter, so construction fails rather than
            // later dividing by a zero frequency.
            if (QueryPerformanceFrequency(out freq) == false)
            {
                // high-performance counter not supported 
                throw new Win32Exception();
            }
        }

        /// <summary>Starts or resumes measuring elapsed time</summary>
        public void Start()
        { 
            // lets some threads to responds.
            Thread.Sleep(0);

            // record start time
            QueryPerformanceCounter(out startTime);
        }

        /// <summary>Stops measuring elapsed time</summary>
        public void Stop()
        {
            QueryPerformanceCounter(out stopTime );
        }

        /// <summary>Gets the duration of measurement in seconds</summary>
        public double Duration
        { 
            get
            {
                // Ticks divided by ticks per second, e.g. 3,000,000 ticks at 10,000,000 Hz gives
                // 0.3 s. Without a Stop after Start the result is stale or negative.
                return (double) (stopTime - startTime) / (double) freq; 
            }
        }
    }
}
