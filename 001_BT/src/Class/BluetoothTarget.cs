/*
 * Builds and checks command frames for the sensor link. CommandBytes turns a hex string led by
 * 0x31 into bytes and appends a CRC8Calc checksum over the whole frame. CreateCommandBytes and
 * HexToBytes build frames led by 0x0C, with a length byte and a checksum that skips that header.
 * IsPacketValid checks 0x0C frames with the bitwise CalculateCRC8 instead of CRC8Calc. The two
 * small classes at the end only hold a volume and a name.
 */
using System;
using System.Linq;

namespace BT.Class
{
    public static class BluetoothTarget
    {
        [System.Obsolete]
        public static MyBluetooth BTTarget { get; set; }

        /// <summary>
        /// 只能连接指定的蓝牙名字或MAC地址
        /// </summary>
        [System.Obsolete]
        public static string Address { get; set; }

        public static byte[] CommandBytes(string id, string commandType, string commandMsg = "")
        {
            // id, commandType and commandMsg are joined as hex text, so each must have an even
            // number of digits. For example, id "01" and type "23" give "310123", which becomes
            // bytes 31 01 23.
            byte[] command = StringToByteArray("31" + id + commandType + commandMsg);
            // Unlike HexToBytes, this checksum covers the leading 0x31 as well.
            byte crc = new CRC8Calc().Checksum(command);
            return command.Concat(new byte[] { crc }).ToArray();
        }

        private static byte[] StringToByteArray(string hex)
        {
            int numChars = hex.Length;
            byte[] bytes = new byte[numChars / 2];
            // With an odd-length string, the last Substring(i, 2) throws because only one
            // character is left.
            for (int i = 0; i < numChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }
        public static byte[] HexToBytes(string hexString)
        {
            // Splitting on single spaces gives empty tokens for doubled spaces or an empty
            // commandMsg; the Where drops them before Convert.ToByte.
            byte[] byteArray = hexString.Trim().Split(' ')
                            .Where(token => !string.IsNullOrEmpty(token))
                            .Select(token => Convert.ToByte(token, 16))
                            .ToArray();
            byte crc = new CRC8Calc().Checksum(byteArray.Skip(1).ToArray()); // 跳过校验头，计算除CRC外的所有数据
            byte[] byteArrayCRC = byteArray.Concat(new byte[] { crc }).ToArray();
            return byteArrayCRC;
        }
        public static byte[] CreateCommandBytes(BLEDevice devices, string commandType, string commandMsg = "")
        {
            // 计算数据部分长度，使用2字节十六进制表示
            string lengthHex = (5+commandMsg.Replace(" ", "").Length/2).ToString("x2"); // 数据长度
            // The length byte is 5 plus the byte count of commandMsg without spaces. For example,
            // "01 02" gives 5 + 4/2 = 7, written "07". IsPacketValid then expects the whole frame
            // to be that value + 2 bytes long.
            return HexToBytes($"0C {lengthHex} {devices.FuelIdHex} {commandType} {commandMsg}");
        }
        /// <summary>
        /// 验证报文是否符合定义
        /// </summary>
        /// <param name="packet">完整报文（包含头标识和校验码）</param>
        /// <returns>校验结果</returns>
        public static bool IsPacketValid(byte[] packet)
        {
            // 基础验证
            if (packet == null || packet.Length < 5)
                return false;
            // After the null, minimum-length and 0x0C checks, a frame passes only if its total
            // size is packet[1] + 2. Its last byte must also equal CalculateCRC8 over indexes 1 to
            // Length-2, which leaves out both the header and the CRC byte.
            if (packet[0] != 0x0C)  // 验证头标识
                return false;

            // 长度验证
            int dataLength = packet[1];
            if (packet.Length != (dataLength + 2))  // 总长度 = 长度字节的值 + 2
                return false;

            // CRC校验验证
            return CalculateCRC8(packet, 1, packet.Length - 2) == packet[packet.Length - 1];
        }
        /// <summary>
        /// 计算指定范围的CRC8值
        /// </summary>
        /// <param name="data">原始数据数组</param>
        /// <param name="startIndex">起始索引</param>
        /// <param name="length">计算长度</param>
        /// <returns>CRC8计算结果</returns>
        public static byte CalculateCRC8(byte[] data, int startIndex, int length)
        {
            byte crc = 0;
            // Covers indexes startIndex to startIndex + length - 1; a range past the array end
            // throws IndexOutOfRangeException.
            for (int i = startIndex; i < startIndex + length; i++)
            {
                crc ^= data[i];
                // Each byte is XORed in and then shifted right eight times, with 0x8C XORed in
                // whenever the bit shifted out is 1. The CRC starts at 0, so a zero length returns
                // 0.
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) == 1
                        ? (byte)((crc >> 1) ^ 0x8C)
                        : (byte)(crc >> 1);
                }
            }
            return crc;
        }
    }

    public class BluetoothBroadcastPower
    {
        private sbyte _volume;

        // 公共属性
        public sbyte Volume
        {
            get => _volume;
            set => _volume = value;
        }

        private string name;
        public string Name
        {
            get => name;
            set => name = value;
        }
    }

    public class BluetoothBroadcastDataProtocol
    {
        public int Volume { get; set; } = 0;  // 范围 -30 ~ +15 差值 45
        public string Name { get; set; }      // 最大 9 字节
    }
}
