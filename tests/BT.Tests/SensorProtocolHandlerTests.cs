/*
 * Checks SensorProtocolHandler's packets in both directions: a request is 0x31, address, event
 * code and data, followed by the CRC8Calc checksum of those bytes, and an answer of 0x3E, address,
 * event code and data is valid only when its last byte matches that checksum.
 */
using BT.Class;
using Xunit;
using static BT.Class.SensorProtocolHandler;

namespace BT.Tests
{
    public class SensorProtocolHandlerTests
    {
        private readonly SensorProtocolHandler handler = new SensorProtocolHandler();

        [Fact]
        public void RequestIsHeaderAddressEventDataAndCrc()
        {
            byte[] packet = handler.CreateRequestPacket(EventType.WriteNetAddr, new byte[] { 0x05 }, 0xFF);
            Assert.Equal(new byte[] { 0x31, 0xFF, 0x03, 0x05 }, packet[..^1]);
            Assert.Equal(new BT.Class.CRC8Calc().Checksum(packet[..^1]), packet[^1]);
        }

        [Fact]
        public void AnswerIsReadBackWithItsCrcChecked()
        {
            byte[] body = { 0x3E, 0x01, 0x02, 0x39, 0x30, 0x00, 0x00 };
            byte crc = new BT.Class.CRC8Calc().Checksum(body);
            ResponsePacket answer = handler.ParseResponsePacket([.. body, crc]);
            Assert.True(answer.IsValid);
            Assert.Equal(0x01, answer.Address);
            Assert.Equal(EventType.ReadId, answer.EventType);
            Assert.Equal(new byte[] { 0x39, 0x30, 0x00, 0x00 }, answer.Data);

            // Flipping one bit of the checksum is enough to make the answer invalid.
            Assert.False(handler.ParseResponsePacket([.. body, (byte)(crc ^ 1)]).IsValid);
        }
    }
}
