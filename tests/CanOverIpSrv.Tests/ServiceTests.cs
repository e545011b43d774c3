/*
 * Drives the service over TCP as its users do. Most tests use the listener that ServiceFixture
 * shares on port 2296. The ones that stop the service or reset a connection run their own
 * mono-service process on ports 2297 and 2298. Tests check replies to interface, line, bit rate,
 * filter and quit commands, replies broadcast to other clients, and that one client leaving does
 * not disturb the rest.
 */
using Xunit;

namespace CanOverIpSrv.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        [Fact]
        public void StartsUnderTheServiceHostAndStopsOnTerm()
        {
            // The service runs here as a separate process, so stopping it does not touch the
            // shared listener.
            using (var service = new MonoService(2297))
            {
                using (var client = new Client(2297))
                {
                    Assert.Equal("L,0,Interface Ixxat\r", client.Send("i"));
                }
                // Three connections are still open when SIGTERM arrives. Each must see the service
                // close it: Read returns early once the peer closes.
                var connected = new[] { new Client(2297), new Client(2297), new Client(2297) };
                foreach (Client client in connected)
                    client.Send("i");
                Assert.True(service.Stop());
                foreach (Client client in connected)
                {
                    client.Read();
                    Assert.True(client.Closed);
                    client.Dispose();
                }
            }
        }

        [Fact]
        public void FindsTheAdapterAndEnablesTheLine()
        {
            using (var client = new Client())
            {
                Assert.Equal("L,0,Interface Ixxat\r", client.Send("i"));
                // In Z, the second field is the line state (1 enabled) and 007d is the bit rate
                // the later bit-rate test changes to 01f4.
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
                // The other client gets the same status line without asking for it.
                Assert.Equal("Z,0,1,007d,0,0,0\r", other.Read("\r"));
                Assert.Equal("Z,0,0,007d,0,0,0\r", sender.Send("a,0,0"));
                Assert.Equal("Z,0,0,007d,0,0,0\r", other.Read("\r"));
                Assert.Equal("E,0,Syntax error: command not valid.\r", sender.Send("a,0,2"));
                // Only interface 0 exists, so interface 1 is refused with its own message.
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
                // 0x123 is not one of the listed rates, so it is refused and the bit rate stays as
                // it was.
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
                // Filter code 0x180 with mask 0x7f0: 0x185 & 0x7f0 = 0x180 passes, while 0x285 &
                // 0x7f0 = 0x280 does not.
                Assert.Equal("O,0\r", receiver.Send("f,0,180,7f0"));
                sender.Send("t,0,185,0102", null);
                Assert.Equal("M,00,0185,0102\r", receiver.Read("\r"));
                sender.Send("t,0,285,01", null);
                Assert.Equal("", receiver.Read(null, 300));
                // A filter command with no pairs leaves this client receiving nothing, as the next
                // frame shows.
                Assert.Equal("O,0\r", receiver.Send("f,0"));
                sender.Send("t,0,185,0102", null);
                Assert.Equal("", receiver.Read(null, 300));
                // Three hex digits are not whole bytes. The error reaches the sender together with
                // the status reply to s,0, hence Contains.
                sender.Send("t,0,185,010", null);
                Assert.Contains("E,0,Number byte in tx message is NOT correct.\r", sender.Send("s,0", "correct.\r"));
            }
        }

        [Fact]
        public void AFilterWithSeveralPairsPassesTheFramesOfEachPair()
        {
            using (Client sender = Client.Enabled())
            using (var receiver = new Client())
            {
                receiver.Send("i");
                // Two pairs, each with mask 0x700: 0x123 falls under 0x100 and 0x234 under 0x200,
                // but 0x345 gives 0x300 and matches neither.
                Assert.Equal("O,0\r", receiver.Send("f,0,100,700,200,700"));
                sender.Send("t,0,123,01", null);
                sender.Send("t,0,234,02", null);
                sender.Send("t,0,345,03", null);
                Assert.Equal("M,00,0123,01\rM,00,0234,02\r", receiver.Read(null, 300));
                // A pair with a non-hex code is refused. 0x385 matches neither the earlier pairs
                // nor 0x180/0x7f0.
                Assert.Equal("E,0,Syntax error: data not valid.\r", receiver.Send("f,0,180,7f0,zz,0"));
                sender.Send("t,0,385,04", null);
                Assert.Equal("", receiver.Read(null, 300));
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
                // Read waits until the service closes the quitting connection.
                leaving.Send("q", null);
                leaving.Read();
                Assert.True(leaving.Closed);
                Assert.Equal("L,0,Interface Ixxat\r", staying.Send("i"));
            }
        }

        [Fact]
        public void ClientsKeepNumbersOfTheirOwnWhenOthersLeave()
        {
            // The first two clients are not in using blocks, because Quit disposes them part-way
            // through.
            var first = new Client();
            var second = new Client();
            using (var third = new Client())
            {
                first.Send("i");
                second.Send("i");
                third.Send("i");
                Quit(first);
                using (var fourth = new Client())
                using (var fifth = new Client())
                {
                    fourth.Send("i");
                    fifth.Send("i");
                    Quit(second);
                    // Connections quit between newer ones, and the last client still gets its
                    // replies both before and after the others leave.
                    Assert.Equal("Z,0,1,007d,0,0,0\r", fifth.Send("a,0,1"));
                    Quit(third);
                    Quit(fourth);
                    Assert.Equal("Z,0,1,007d,0,0,0\r", fifth.Send("s,0"));
                }
            }
        }

        private static void Quit(Client client)
        {
            client.Send("q", null);
            client.Dispose();
        }

        [Fact]
        public void AClientResetWithRepliesDueEndsOnlyItsConnection()
        {
            const int port = 2298;
            // A client on a non-default port finds no Handler in this process, so its Dispose does
            // not wait for the service. Reset's 200 ms pause stands in for that.
            using (new MonoService(port))
            using (var staying = new Client(port))
            {
                staying.Send("i");
                using (var leaving = new Client(port))
                {
                    leaving.Send("i");
                    // The three status requests go in one write, then the connection is reset
                    // before their replies are read.
                    leaving.Reset("s,0\rs,0\rs,0");
                }
                Assert.Equal("L,0,Interface Ixxat\r", staying.Send("i"));
                using (var leaving = new Client(port))
                {
                    leaving.Send("i");
                    leaving.Send("a,0,1");
                    // The status broadcast from enabling the line is read off here. Otherwise the
                    // later s,0 on this client would return that line first.
                    staying.Read("\r");
                    leaving.Reset("s,0\rs,0\rs,0");
                }
                // The line stays enabled after the client that enabled it was reset.
                Assert.Equal("Z,0,1,007d,0,0,0\r", staying.Send("s,0"));
                using (var newcomer = new Client(port))
                {
                    // New connections are still served after both resets.
                    Assert.Equal("L,0,Interface Ixxat\r", newcomer.Send("i"));
                }
            }
        }

        [Fact]
        public void RefusesAnUnknownCommand()
        {
            using (var client = new Client())
            {
                // An unknown letter gets the same syntax error as bad arguments.
                Assert.Equal("E,0,Syntax error: command not valid.\r", client.Send("x"));
            }
        }
    }
}
