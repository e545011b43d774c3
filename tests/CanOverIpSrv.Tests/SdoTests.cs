using System.Text;
using Xunit;

namespace CanOverIpSrv.Tests
{
    [Collection("service")]
    public class SdoTests
    {
        [Fact]
        public void UploadsExpeditedThenSegmented()
        {
            using (Client client = Client.Enabled())
            using (var node = new SdoNode())
            {
                node.Od[(0x1000, 0)] = SdoNode.Hex("92010200");
                node.Od[(0x1008, 0)] = Encoding.ASCII.GetBytes("CanOverIp node5");
                Assert.Equal("CO,00,P,5,92010200\r", client.Send("co,0,u,5,1000,00,7d0"));
                Assert.Equal("CO,0,P,5,43616e4f7665724970206e6f646535\r", client.Send("co,0,u,5,1008,00,7d0"));
                node.Od[(0x1009, 0)] = SdoNode.Hex("01020304050607");
                Assert.Equal("CO,0,P,5,01020304050607\r", client.Send("co,0,u,5,1009,00,7d0"));
                Assert.Equal("Z,0,1,007d,0,0,0\r", client.Send("s,0"));
            }
        }

        [Fact]
        public void DownloadsExpedited()
        {
            using (Client client = Client.Enabled())
            using (var node = new SdoNode())
            {
                Assert.Equal("CO,0,C,5\r", client.Send("co,0,d,5,2000,01,1234,7d0"));
                Assert.Equal(SdoNode.Hex("1234"), node.Value(0x2000, 1));
            }
        }

        [Fact]
        public void DownloadsSegmentedWithItsLastSegment()
        {
            using (Client client = Client.Enabled())
            using (var node = new SdoNode())
            {
                Assert.Equal("CO,0,C,5\r", client.Send("co,0,d,5,2004,00,0102030405060708090a,7d0"));
                Assert.Equal(SdoNode.Hex("0102030405060708090a"), node.Value(0x2004, 0));
            }
        }

        [Fact]
        public void SegmentedUploadEndsOnAbortOrSilenceOfTheNode()
        {
            using (Client client = Client.Enabled())
            using (var node = new SdoNode())
            {
                node.Od[(0x2008, 0)] = Encoding.ASCII.GetBytes("0123456789abcdefghij");
                node.Interrupt = SdoNode.Hex("8008200000000008");
                Assert.Equal("CO,0,A,5,R,8000000\r", client.Send("co,0,u,5,2008,00,7d0"));
                node.Interrupt = new byte[0];
                Assert.Equal("CO,0,A,5,L,5040000\r", client.Send("co,0,u,5,2008,00,1f4"));
                node.Interrupt = null;
                Assert.Equal("CO,0,P,5,303132333435363738396162636465666768696a\r", client.Send("co,0,u,5,2008,00,7d0"));
            }
        }

        [Fact]
        public void ReportsAbortFromTheNodeAndTimeoutWithoutOne()
        {
            using (Client client = Client.Enabled())
            using (new SdoNode())
            {
                Assert.Equal("CO,0,A,5,R,6020000\r", client.Send("co,0,u,5,3000,00,7d0"));
                Assert.Equal("CO,0,A,6,L,5040000\r", client.Send("co,0,u,6,1000,00,1f4"));
            }
        }
    }
}
