using System.Xml;
using CANStack;
using LORRETOR.Parser;
using Xunit;

namespace CanOverIpSrv.Tests
{
    public class ODEntryTests
    {
        private static ODEntry Entry(string definition)
        {
            var document = new XmlDocument();
            document.LoadXml(definition);
            return new ODEntry(new BasicObject(document.DocumentElement));
        }

        [Fact]
        public void EntryFromAParameterDefinitionTakesItsTypeSizeAndDefault()
        {
            ODEntry speed = Entry("<par val=\"SpeedRef\" typ=\"u16\" accrea=\"2\" accwri=\"2\" def=\"3E8\"/>");
            Assert.Equal(ODEntry.DATA_TYPE_U16, speed.getDataType());
            Assert.Equal(2, speed.size());
            Assert.True(speed.isVariable());
            Assert.Equal("3E8", speed.getValue());
            Assert.Equal(new byte[] { 0xE8, 0x03 }, speed.getBytes());

            ODEntry small = Entry("<par val=\"Mode\" typ=\"u08\" def=\"7\"/>");
            Assert.Equal(ODEntry.DATA_TYPE_U08, small.getDataType());
            Assert.Equal(1, small.size());
        }
    }
}
