using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TCP_server_service;
using Tcp_server_queue;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CanOverIpSrv.Tests
{
    /// <summary>
    /// Starts the real listener once for the whole run, on a port of its own, and stops it at the
    /// end; the listener's state is static, so it lives for the process.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const int Port = 2296;
        private readonly SynchronousSocketListener server = new SynchronousSocketListener();

        public ServiceFixture()
        {
            SynchronousSocketListener.ListenPort = Port;
            server.startServer("CanOverIpSrv");
        }

        public void Dispose()
        {
            server.stopServer("CanOverIpSrv");
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The service as its users start it: mono-service runs the exe in a process of its own, with
    /// a registry (MONO_REGISTRY_PATH) that gives it the ListenPort. Dispose stops it if it still
    /// runs (mono-service removes its lock file on exit).
    /// </summary>
    public sealed class MonoService : IDisposable
    {
        private readonly string registry = Path.Combine(Path.GetTempPath(), "canoveripsrv-" + Guid.NewGuid());
        private readonly string lockFile;
        private readonly int port;

        public MonoService(int port)
        {
            this.port = port;
            lockFile = Path.Combine(registry, "lock");
            string parameters = Path.Combine(registry, "LocalMachine/system/currentcontrolset/services/canoveripsrv/parameters");
            Directory.CreateDirectory(parameters);
            File.WriteAllText(Path.Combine(parameters, "values.xml"), "<values><value name=\"ListenPort\" type=\"int\">" + port + "</value></values>");
            var host = new ProcessStartInfo("mono-service", "-l:" + lockFile + " " + typeof(TCPServer).Assembly.Location) { UseShellExecute = false };
            host.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            Process.Start(host).WaitForExit();
        }

        /// <summary>Sends SIGTERM and tells whether the port is closed within 5 s.</summary>
        public bool Stop()
        {
            Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    Thread.Sleep(50);
                }
                catch (SocketException)
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            if (File.Exists(lockFile))
                Stop();
            Directory.Delete(registry, true);
        }
    }

    /// <summary>A TCP client of the service, as its users have it.</summary>
    public sealed class Client : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly byte[] buffer = new byte[8192];

        public Client(int port = ServiceFixture.Port)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    tcp = new TcpClient("127.0.0.1", port);
                    break;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(50);
                }
            }
            for (int i = 0; i < 200 && port == ServiceFixture.Port && Handler == null; i++)
            {
                Handler = SynchronousSocketListener.client_connected.Find(h => h != null && h.ClientSocket.Client.RemoteEndPoint.Equals(tcp.Client.LocalEndPoint));
                Thread.Sleep(Handler == null ? 10 : 0);
            }
        }

        public bool Closed { get; private set; }

        /// <summary>The service's handler of this connection, when it runs in this process.</summary>
        public ClientHandler Handler { get; private set; }

        /// <summary>A client that has found the adapter and enabled the line.</summary>
        public static Client Enabled()
        {
            var client = new Client();
            client.Send("i");
            client.Send("a,0,1");
            return client;
        }

        /// <summary>Reads until the text holds <paramref name="until"/>, the peer closes, or ms pass.</summary>
        public string Read(string until = null, int ms = 3000)
        {
            var text = new StringBuilder();
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(ms);
            while (!Closed && DateTime.UtcNow < deadline && (until == null || !text.ToString().Contains(until)))
            {
                if (!tcp.Client.Poll(10000, SelectMode.SelectRead))
                    continue;
                int n = tcp.GetStream().Read(buffer, 0, buffer.Length);
                Closed = n == 0;
                text.Append(Encoding.ASCII.GetString(buffer, 0, n));
            }
            return text.ToString();
        }

        public string Send(string command, string until = "\r")
        {
            byte[] line = Encoding.ASCII.GetBytes(command + "\r");
            tcp.GetStream().Write(line, 0, line.Length);
            return until == null ? "" : Read(until);
        }

        /// <summary>
        /// Sends the commands, closes at once with a reset, leaving their replies unread, and
        /// gives the service 200 ms to handle that.
        /// </summary>
        public void Reset(string commands)
        {
            tcp.Client.LingerState = new LingerOption(true, 0);
            Send(commands, null);
            Dispose();
            Thread.Sleep(200);
        }

        /// <summary>Closes the connection and waits until the service has cleaned up after it.</summary>
        public void Dispose()
        {
            tcp.Close();
            Handler?.ThreadTask.Join(5000);
        }
    }
}
