using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using TCP_server_service;
using Xunit;

namespace CanOverIpSrv.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        [Fact]
        public void StartsUnderTheServiceHostAndStopsOnTerm()
        {
            const int port = 2297;
            string registry = Path.Combine(Path.GetTempPath(), "canoveripsrv-" + Guid.NewGuid());
            string parameters = Path.Combine(registry, "LocalMachine/system/currentcontrolset/services/canoveripsrv/parameters");
            Directory.CreateDirectory(parameters);
            File.WriteAllText(Path.Combine(parameters, "values.xml"), "<values><value name=\"ListenPort\" type=\"int\">" + port + "</value></values>");
            string lockFile = Path.Combine(registry, "lock");
            var host = new ProcessStartInfo("mono-service", "-l:" + lockFile + " " + typeof(TCPServer).Assembly.Location) { UseShellExecute = false };
            host.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            Process.Start(host).WaitForExit();

            using (var client = new Client(port))
            {
                Assert.Equal("L,0,Interface Ixxat\r", client.Send("i"));
            }
            Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
            bool closed = false;
            for (int i = 0; i < 100 && !closed; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    Thread.Sleep(50);
                }
                catch (SocketException)
                {
                    closed = true;
                }
            }
            Assert.True(closed);
            Directory.Delete(registry, true);
        }

        [Fact]
        public void FindsTheAdapterAndEnablesTheLine()
        {
            using (var client = new Client())
            {
                Assert.Equal("L,0,Interface Ixxat\r", client.Send("i"));
                Assert.Equal("Z,0,1,007d,0,0,0\r", client.Send("a,0,1"));
            }
        }

        [Fact]
        public void LineChangeReachesEveryClientAndBadArgumentsAreRefused()
        {
            using (var sender = new Client())
            using (var other = new Client())
            {
                sender.Send("i");
                other.Send("i");
                Assert.Equal("Z,0,1,007d,0,0,0\r", sender.Send("a,0,1"));
                Assert.Equal("Z,0,1,007d,0,0,0\r", other.Read("\r"));
                Assert.Equal("Z,0,0,007d,0,0,0\r", sender.Send("a,0,0"));
                Assert.Equal("Z,0,0,007d,0,0,0\r", other.Read("\r"));
                Assert.Equal("E,0,Syntax error: command not valid.\r", sender.Send("a,0,2"));
                Assert.Equal("E,0,Interface Error Number. Interface doesn't exist.\r", sender.Send("a,1,1"));
            }
        }

        [Fact]
        public void BitRateShowsInTheStatusAndOnlyListedRatesAreTaken()
        {
            using (Client client = Client.Enabled())
            {
                Assert.Equal("Z,0,1,01f4,0,0,0\r", client.Send("b,0,1f4"));
                Assert.Equal("Z,0,1,01f4,0,0,0\r", client.Send("s,0"));
                Assert.Equal("E,0,Syntax error: data not valid.\r", client.Send("b,0,123"));
            }
        }

        [Fact]
        public void AnotherClientSeesSentFramesThatPassItsFilter()
        {
            using (Client sender = Client.Enabled())
            using (var receiver = new Client())
            {
                receiver.Send("i");
                Assert.Equal("O,0\r", receiver.Send("f,0,180,7f0"));
                sender.Send("t,0,185,0102", null);
                Assert.Equal("M,00,0185,0102\r", receiver.Read("\r"));
                sender.Send("t,0,285,01", null);
                Assert.Equal("", receiver.Read(null, 300));
                Assert.Equal("O,0\r", receiver.Send("f,0"));
                sender.Send("t,0,185,0102", null);
                Assert.Equal("", receiver.Read(null, 300));
                sender.Send("t,0,185,010", null);
                Assert.Contains("E,0,Number byte in tx message is NOT correct.\r", sender.Send("s,0", "correct.\r"));
            }
        }

        [Fact]
        public void QuitClosesOnlyThatConnection()
        {
            using (var staying = new Client())
            using (var leaving = new Client())
            {
                staying.Send("i");
                leaving.Send("i");
                leaving.Send("q", null);
                leaving.Read();
                Assert.True(leaving.Closed);
                Assert.Equal("L,0,Interface Ixxat\r", staying.Send("i"));
            }
        }

        [Fact]
        public void RefusesAnUnknownCommand()
        {
            using (var client = new Client())
            {
                Assert.Equal("E,0,Syntax error: command not valid.\r", client.Send("x"));
            }
        }
    }
}
