/*
 * Runs SDO uploads and downloads through the service's co command against an SdoNode that answers
 * as node 5 on the same bus. Each command carries node, hex index, subindex, data where needed and
 * a last hex field. Replies come back as P with the data, C for a finished download, A with R for
 * an abort sent by the node or L for no answer (0x05040000, the SDO timeout code), or E for a
 * command refused outright.
 */
using System.Text;
using System.Threading;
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
                // Four bytes go expedited. The service writes this reply with 00 in the second
                // field, while the segmented replies below have 0, and the test pins both forms.
                Assert.Equal("CO,00,P,5,92010200\r", client.Send("co,0,u,5,1000,00,7d0"));
                // The 15 ASCII bytes are more than 4, so the node answers with a segmented
                // transfer: segments of 7, 7 and 1 bytes, the last one with its end bit set.
                Assert.Equal("CO,0,P,5,43616e4f7665724970206e6f646535\r", client.Send("co,0,u,5,1008,00,7d0"));
                node.Od[(0x1009, 0)] = SdoNode.Hex("01020304050607");
                // Exactly 7 bytes fill one segment, so the first segment is also the last.
                Assert.Equal("CO,0,P,5,01020304050607\r", client.Send("co,0,u,5,1009,00,7d0"));
                // After the transfers the line is still enabled, as the unchanged status line
                // shows.
                Assert.Equal("Z,0,1,007d,0,0,0\r", client.Send("s,0"));
            }
        }

        [Fact]
        public void DownloadsExpedited()
        {
            using (Client client = Client.Enabled())
            using (var node = new SdoNode())
            {
                // Two data bytes 12 34 fit an expedited download, and the node stores them at
                // 0x2000/1 as sent.
                Assert.Equal("CO,0,C,5\r", client.Send("co,0,d,5,2000,01,1234,7d0"));
                Assert.Equal(SdoNode.Hex("1234"), node.Value(0x2000, 1));
                // The single digit "5" reaches the node as the one byte 05.
                Assert.Equal("CO,0,C,5\r", client.Send("co,0,d,5,2001,00,5,7d0"));
                Assert.Equal(new byte[] { 5 }, node.Value(0x2001, 0));
            }
        }

        [Fact]
        public void DownloadsSegmentedWithItsLastSegment()
        {
            using (Client client = Client.Enabled())
            using (var node = new SdoNode())
            {
                // Ten bytes need a segmented download: 7 bytes, then 3 with the end bit, which is
                // when the node stores the value.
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
                // The node answers the second upload segment with this abort frame: index 0x2008,
                // subindex 0 and, low byte first, code 0x08000000. The service reports that as
                // R,8000000.
                node.Interrupt = SdoNode.Hex("8008200000000008");
                Assert.Equal("CO,0,A,5,R,8000000\r", client.Send("co,0,u,5,2008,00,7d0"));
                // An empty Interrupt leaves the second segment unanswered, so the upload ends with
                // the timeout code after the shorter 1f4 wait.
                node.Interrupt = new byte[0];
                Assert.Equal("CO,0,A,5,L,5040000\r", client.Send("co,0,u,5,2008,00,1f4"));
                // With Interrupt cleared, the same 20 bytes come through in full, so the earlier
                // aborts left nothing behind.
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
                // The node holds no 0x3000 and aborts with 0x06020000.
                Assert.Equal("CO,0,A,5,R,6020000\r", client.Send("co,0,u,5,3000,00,7d0"));
                // No node 6 answers, so this ends with L and the timeout code.
                Assert.Equal("CO,0,A,6,L,5040000\r", client.Send("co,0,u,6,1000,00,1f4"));
            }
        }

        [Fact]
        public void ReceivesAgainAfterAStrayFrameDuringATransfer()
        {
            using (Client client = Client.Enabled())
            using (Client other = Client.Enabled())
            using (var node = new SdoNode())
            {
                node.Od[(0x1000, 0)] = SdoNode.Hex("92010200");
                // The upload to the absent node 6 is left waiting. Then the other client puts a
                // frame on 0x606, the request identifier of node 6, while the transfer is still
                // open.
                client.Send("co,0,u,6,1000,00,3e8", null);
                Thread.Sleep(300);
                other.Send("t,0,606,00", null);
                // The stray frame does not end the transfer early. It still times out, and the
                // next upload to node 5 is answered normally.
                Assert.Equal("CO,0,A,6,L,5040000\r", client.Read("\r"));
                Assert.Equal("CO,00,P,5,92010200\r", client.Send("co,0,u,5,1000,00,7d0"));
            }
        }

        [Fact]
        public void AnSdoCommandRefusedDoesNotHoldBackTheNext()
        {
            using (Client client = Client.Enabled())
            {
                // A co command without index, subindex and last field is refused. The following
                // commands still get their usual replies.
                Assert.Equal("CO,0,E,SDO_Command_not_valid\r", client.Send("co,0,u,5"));
                Assert.Equal("O,0\r", client.Send("v,0,1"));
                Assert.Equal("\rN,00,0185,01\r", client.Send("t,0,185,01", "01\r"));
                // The status line Z comes ahead of the O acknowledgement, so the read waits for O.
                Assert.Equal("Z,0,1,007d,0,0,0\rO,0\r", client.Send("v,0,0", "O,0\r"));
                // This node number is refused as an invalid SDO command rather than sent.
                Assert.Equal("CO,0,E,SDO_Command_not_valid\r", client.Send("co,0,u,80,1000,00,7d0"));
                Assert.Equal("E,0,Syntax error: command not valid.\r", client.Send("a,0,2"));
            }
        }
    }
}
