using Xunit;

namespace CanOverIpSrv.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        [Fact]
        public void FindsTheAdapterAndEnablesTheLine()
        {
            using (var client = new Client())
            {
                Assert.Equal("L,0,Interface Ixxat\r", client.Send("i"));
                Assert.Equal("Z,0,1,007d,0,0,0\r", client.Send("a,0,1"));
            }
        }
    }
}
