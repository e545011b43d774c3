/*
 * Checks the echo of sent frames: with v,0,1 a client's own frame comes back as an N line and its
 * remote request as a P line, and after v,0,0 nothing comes back.
 */
using Xunit;

namespace CanOverIpSrv.Tests
{
    [Collection("service")]
    public class NotificationTests
    {
        [Fact]
        public void NotifiesSentFramesWhileTransmitNotificationIsOn()
        {
            using (Client client = Client.Enabled())
            {
                Assert.Equal("O,0\r", client.Send("v,0,1"));
                Assert.Equal("\rN,00,0185,0102\r", client.Send("t,0,185,0102", "0102\r"));
                Assert.Equal("\rP,00,0185\rZ,0,1,007d,0,0,0\r", client.Send("r,0,185", "Z,0,1,007d,0,0,0\r"));
                Assert.Equal("O,0\r", client.Send("v,0,0"));
                client.Send("t,0,187,04", null);
                Assert.Equal("", client.Read(null, 300));
            }
        }
    }
}
