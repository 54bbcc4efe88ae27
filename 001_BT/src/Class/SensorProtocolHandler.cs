/*
 * Builds request frames and unpacks reply frames for the sensor protocol. A request is 0x31, an
 * address (0xFF unless one is given), the event byte, an optional payload and a CRC over all
 * earlier bytes. A reply is read as 0x3E, address, event, payload and a trailing CRC. Both
 * directions use the nested CRC8Calc, which inside this class takes precedence over the
 * BT.Class.CRC8Calc of the same name. A reply with a mismatched CRC is still returned, marked
 * through IsValid.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;

namespace BT.Class
{
    /// <summary>
    /// 传感器协议处理器 - 构建请求数据包并解析应答数据
    /// </summary>
    public class SensorProtocolHandler
    {
        #region 常量定义
        /// <summary>
        /// Requests always start with HEAD, and ParseResponsePacket rejects any reply whose first
        /// byte is not ResponseHEAD.
        /// </summary>
        private const byte HEAD = 0x31;
        private const byte ResponseHEAD = 0x3E;
        private const byte DEFAULT_ADDRESS = 0xFF;
        
        // CRC计算器
        private readonly CRC8Calc _crcCalculator = new CRC8Calc();
        #endregion

        #region 请求数据包相关

        /// <summary>
        /// 创建请求数据包
        /// </summary>
        /// <param name="eventType">事件类型</param>
        /// <param name="data">数据部分(超过128字节时输出提示)</param>
        /// <param name="address">设备类型域</param>
        /// <returns>完整的请求数据包</returns>
        public byte[] CreateRequestPacket(EventType eventType, byte[] data = null, byte address = DEFAULT_ADDRESS)
        {
            // A null payload becomes empty, so for example ReadWorkParam with no data gives 31 FF
            // 23 plus its CRC.
            if (data == null) data = Array.Empty<byte>();
            // Oversized data is only logged; the frame is still built with all of it.
            if (data.Length > 128) Console.WriteLine("Data length cannot exceed 128 bytes");

            // 构建数据包
            var packet = new List<byte> { HEAD, address, (byte)eventType };
            packet.AddRange(data);
            
            // 计算CRC8（使用CRC8Calc类计算）
            byte crc = _crcCalculator.Checksum(packet.ToArray());
            packet.Add(crc);

            return packet.ToArray();
        }

        #endregion

        #region 应答数据包解析

        /// <summary>
        /// 解析应答数据包
        /// </summary>
        /// <param name="response">接收到的应答数据</param>
        /// <returns>解析后的应答对象</returns>
        public ResponsePacket ParseResponsePacket(byte[] response)
        {
            // Four bytes is the smallest reply: header, address, event and CRC, with an empty
            // payload.
            if (response == null || response.Length < 4)
            {
                Console.WriteLine("Invalid response packet length");
                return null;
            }

            // 验证数据头
            if (response[0] != ResponseHEAD)
            {
                Console.WriteLine("Invalid packet header");
                return null;
            }
            // 提取CRC并验证
            byte receivedCrc = response[response.Length - 1];
            // response[..^1] is every byte but the last, so the header is part of the check, just
            // as HEAD is in requests.
            byte calculatedCrc = _crcCalculator.Checksum(response[..^1]); // 计算除CRC外的所有数据
            
            // The packet is returned even when the two CRCs differ, so callers must check IsValid.
            // An event byte outside EventType is still cast and keeps its numeric value.
            return new ResponsePacket
            {
                Address = response[1],
                EventType = (EventType)response[2],
                Data = response.Skip(3).Take(response.Length - 4).ToArray(),
                IsValid = receivedCrc == calculatedCrc,
                ReceivedCrc = receivedCrc,
                CalculatedCrc = calculatedCrc
            };
        }
        
        /// <summary>
        /// 应答数据包类
        /// </summary>
        public class ResponsePacket
        {
            public byte Address { get; set; }
            public EventType EventType { get; set; }
            public byte[] Data { get; set; }
            public bool IsValid { get; set; }
            public byte ReceivedCrc { get; set; }
            public byte CalculatedCrc { get; set; }
            
            /// <summary>
            /// 获取事件描述
            /// </summary>
            public string GetEventDescription()
            {
                // Only four event types have descriptions; the rest fall back to the enum name, or
                // to the number for undefined values.
                return EventDescriptions.TryGetValue(EventType, out var description) 
                    ? description 
                    : EventType.ToString();
            }
        }
        /// <summary>
        /// 事件描述映射
        /// </summary>
        private static readonly Dictionary<EventType, string> EventDescriptions = new()
        {
            { EventType.WriteId, "写入ID" },
            { EventType.ReadId, "读取ID" },
            { EventType.ReadVolume, "读取燃油数值" },
            { EventType.ReadWorkParam, "读取实时数据" }
        };
        #endregion

        #region CRC计算
        /// <summary>
        /// CRC8计算器
        /// </summary>
        public class CRC8Calc
        {
            /// <summary>
            /// Uses the same per-bit constant scheme as BT.Class.CRC8Calc.
            /// </summary>
            private byte CRC8(byte data, byte crc)
            {
                byte crcData = (byte)(data ^ crc); // ^表示异或运算
                crc = 0;
                if ((crcData & 0x01) > 0) crc ^= 0x5E;
                if ((crcData & 0x02) > 0) crc ^= 0xBC;
                if ((crcData & 0x04) > 0) crc ^= 0x61;
                if ((crcData & 0x08) > 0) crc ^= 0xC2;
                if ((crcData & 0x10) > 0) crc ^= 0x9D;
                if ((crcData & 0x20) > 0) crc ^= 0x23;
                if ((crcData & 0x40) > 0) crc ^= 0x46;
                if ((crcData & 0x80) > 0) crc ^= 0x8C;
                return crc;
            }
            public byte Checksum(byte[] val)
            {
                byte crc = 0x0;
                foreach (byte d in val)
                {
                    crc = CRC8(d, crc);
                }
                return crc;
            }
        }
        #endregion

        #region 事件类型枚举
        /// <summary>
        /// 事件类型枚举
        /// </summary>
        public enum EventType : byte
        {
            /// <summary>
            /// Each value is the exact byte sent third in a request and read third in a reply, so
            /// renumbering changes what goes on the wire.
            /// </summary>
            WriteId = 0x01,
            ReadId = 0x02,
            WriteNetAddr = 0x03,
            ReadNetAddr = 0x04,
            ReadAllConfig = 0x05,
            ReadVolume = 0x06,
            PeriodicDataOutput = 0x07,
            WriteMinimum = 0x08,
            WriteMaximum = 0x09,
            WriteTempCorrection = 0x0A,
            WriteMinCaliFreq = 0x0B,
            WriteMaxCaliFreq = 0x0C,
            WriteBaudrate = 0x0E,
            WriteCalibrationTable = 0x10,
            WriteFiterationTime = 0x11,
            ReadCalibrationTable = 0x12,
            WriteParaInterval = 0x13,
            ReadFiterationTime = 0x14,
            ReadPassword = 0x15,
            WritePassword = 0x16,
            WriteAutoTranMode = 0x17,
            WriteFactoryReset = 0x18,
            ReadTotalFuelVolume = 0x19,
            ReadFirmwareData = 0x1A,
            ReadFirmwareTime = 0x1B,
            ReadFirmwareVer = 0x1C,
            ReadBootloaderVer = 0x1D,
            ReadFuel = 0x1E,
            ReadVolume1 = 0x1F,
            Connect = 0x20,
            ConnectControl = 0x21,
            ReadWorkParam = 0x23,
            ReadOutputSignal = 0x24,
            WriteOutputSignal = 0x25,
            ReadMessage = 0x26,
            WriteMessage = 0x27,
            ReadAsciiPrePost = 0x34,
            WriteAsciiPrePost = 0x35,
            ReadPcbVer = 0x44,
            LearnEmpty = 0x45,
            LearnFull = 0x46,
            LedConnect = 0x47,
            WriteTempValueN = 0x4A,
            WriteTempValueP = 0x4B,
            CalibrateOnOff = 0x4C,
            ResetFuelSensor = 0x4D,
            ResetFuelControl = 0x4E,
            QueryTempValue = 0x4F,
            QueryFullValue = 0x50,
            QueryEmptyValue = 0x51,
            ClearAllValue = 0x52,
            QueryCalibrate = 0x53,
            WriteEmpty = 0x9B,
            WriteFull = 0x9C,
            CheckPassword = 0x9D
        }

        #endregion
    }
}
