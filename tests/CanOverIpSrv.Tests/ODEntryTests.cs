/*
 * Builds ODEntry objects from one-element XML parameter definitions. Checks the data type, size,
 * default text, low-byte-first bytes and decimal text they give, how values set as text become
 * bytes, and how a profile index compares.
 */
using System;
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
            // The default 3E8 is taken as hex: 0x03E8 is 1000, stored low byte first as E8 03,
            // while ToString gives the decimal 1000.
            Assert.Equal(new byte[] { 0xE8, 0x03 }, speed.getBytes());
            Assert.Equal("1000", speed.ToString());

            ODEntry small = Entry("<par val=\"Mode\" typ=\"u08\" def=\"7\"/>");
            Assert.Equal(ODEntry.DATA_TYPE_U08, small.getDataType());
            Assert.Equal(1, small.size());
            Assert.Equal(new byte[] { 7 }, small.getBytes());

            // A chr entry's size follows its default text, three characters here.
            Assert.Equal(3, Entry("<par val=\"Label\" typ=\"chr\" def=\"abc\"/>").size());
        }

        [Fact]
        public void ValuesSetAsTextGiveTheirBytes()
        {
            ODEntry speed = Entry("<par val=\"SpeedRef\" typ=\"u16\" def=\"3E8\"/>");
            // Text set later is read as decimal: 500 is 0x01F4, so F4 01.
            speed.setStringValue("500");
            Assert.Equal(new byte[] { 0xF4, 0x01 }, speed.getBytes());

            ODEntry gain = Entry("<par val=\"Gain\" typ=\"f32\" def=\"10\"/>");
            // The f32 default "10" yields the bytes of 16.0, so it is read as hex, while "1.5" set
            // as text is taken as the decimal value 1.5.
            Assert.Equal(BitConverter.GetBytes(16f), gain.getBytes());
            gain.setStringValue("1.5");
            Assert.Equal(BitConverter.GetBytes(1.5f), gain.getBytes());
        }

        [Fact]
        public void ProfileIndexesFrom8000SortAfterTheOthers()
        {
            var profile = new ODEntry(0x8000);
            Assert.Equal(0x8000, profile.getIndex());
            Assert.True(profile.CompareTo(new ODEntry(0x1000)) > 0);
        }
    }
}
