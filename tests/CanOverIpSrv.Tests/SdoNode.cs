using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace CanOverIpSrv.Tests
{
    /// <summary>
    /// Plays a CANopen node as one more client of the service: it receives every frame
    /// (f,0,0,0), answers the SDO requests sent to it with t,0,58x,... and keeps its object
    /// dictionary in Od. Values up to 4 bytes go expedited, longer ones segmented; an index it
    /// does not hold is aborted with 0x06020000.
    /// </summary>
    public sealed class SdoNode : IDisposable
    {
        public readonly ConcurrentDictionary<(int, int), byte[]> Od = new ConcurrentDictionary<(int, int), byte[]>();
        /// <summary>When set, every upload segment after the first is answered with it; empty is no answer.</summary>
        public volatile byte[] Interrupt;
        private readonly Client client = new Client();
        private readonly Thread thread;
        private readonly int nodeId;
        private volatile bool stop;
        private byte[] upload;
        private int uploadPos;
        private (int, int) downloadKey;
        private List<byte> download;

        public SdoNode(int nodeId = 5)
        {
            this.nodeId = nodeId;
            client.Send("i");
            client.Send("f,0,0,0", "O,0\r");
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        private void Run()
        {
            string pending = "";
            var request = new Regex(string.Format("M,00,{0:x4},(\\w{{16}})", 0x600 + nodeId));
            while (!stop)
            {
                pending += client.Read(null, 50);
                for (Match m = request.Match(pending); m.Success; m = request.Match(pending))
                {
                    pending = pending.Substring(m.Index + m.Length);
                    byte[] reply = Answer(Hex(m.Groups[1].Value));
                    if (reply.Length > 0)
                        client.Send(string.Format("t,0,{0:x},{1}", 0x580 + nodeId, BitConverter.ToString(reply).Replace("-", "")), null);
                }
            }
        }

        private byte[] Answer(byte[] d)
        {
            var key = (d[1] | d[2] << 8, (int)d[3]);
            switch (d[0] >> 5)
            {
                case 2: // initiate upload
                    if (!Od.TryGetValue(key, out upload))
                        return new byte[] { 0x80, d[1], d[2], d[3], 0, 0, 2, 6 };
                    uploadPos = 0;
                    if (upload.Length <= 4)
                        return new byte[] { 0x43, d[1], d[2], d[3] }.Concat(upload).Concat(new byte[4 - upload.Length]).ToArray();
                    return new byte[] { 0x41, d[1], d[2], d[3], (byte)upload.Length, (byte)(upload.Length >> 8), 0, 0 };
                case 3: // upload segment
                    if (Interrupt != null && uploadPos > 0)
                        return Interrupt;
                    byte[] chunk = upload.Skip(uploadPos).Take(7).ToArray();
                    uploadPos += chunk.Length;
                    int last = uploadPos >= upload.Length ? 1 : 0;
                    return new[] { (byte)((d[0] & 0x10) | (7 - chunk.Length) << 1 | last) }.Concat(chunk).Concat(new byte[7 - chunk.Length]).ToArray();
                case 1: // initiate download
                    if ((d[0] & 2) != 0)
                        Od[key] = d.Skip(4).Take((d[0] & 1) != 0 ? 4 - ((d[0] >> 2) & 3) : 4).ToArray();
                    else
                    {
                        downloadKey = key;
                        download = new List<byte>();
                    }
                    return new byte[] { 0x60, d[1], d[2], d[3], 0, 0, 0, 0 };
                default: // download segment
                    download.AddRange(d.Skip(1).Take(7 - ((d[0] >> 1) & 7)));
                    if ((d[0] & 1) != 0)
                        Od[downloadKey] = download.ToArray();
                    return new byte[] { (byte)(0x20 | (d[0] & 0x10)), 0, 0, 0, 0, 0, 0, 0 };
            }
        }

        /// <summary>Waits up to 2 s for the node to hold a value at key.</summary>
        public byte[] Value(int index, int subIndex)
        {
            byte[] value = null;
            for (int i = 0; i < 200 && !Od.TryGetValue((index, subIndex), out value); i++)
                Thread.Sleep(10);
            return value;
        }

        public static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        public void Dispose()
        {
            stop = true;
            thread.Join();
            client.Dispose();
        }
    }
}
