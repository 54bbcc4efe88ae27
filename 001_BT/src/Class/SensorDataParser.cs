/*
 * Decodes sensor reply payloads and prepares firmware update packets. SensorDataParser writes the
 * configuration reply (ParseEvent0x05Data) and the live-reading reply (ParseEvent0x23Data) into
 * one shared WorkParameters object, reading multi-byte fields low byte first. The 0x23 decoder
 * reads FirmwareVersion from that same object to pick the fuel volume width, so the version must
 * be set before it runs. FilePickerService loads a hex-text .enc file, splits it into records and
 * each record into CRC-closed DD frames, then hands out records one at a time with progress and
 * timeout tracking. HexConverter, EnumExtensions and CRC8Calc are standalone helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading.Tasks;

namespace BT.Class
{
    public class SensorDataParser
    {
        // 事件0x23的解析结果
        /// <summary>
        /// 解析协议0x23响应数据
        /// </summary>
        /// <param name="data">要解析的字节数组 收到的回复数据，一定要34字节以上</param>
        /// <returns>解析是否成功</returns>
        public bool ParseEvent0x23Data(byte[] data)
        {
            // Only a null or short array is rejected; no header or CRC is checked here, and
            // Checksum is simply copied from the last byte.
            if (data == null || data.Length < 34) // 检查数据长度
            {
                Console.WriteLine($"Invalid data length for event 0x23");
                return false;
            }

            
            // 每2字节解析为一个数字
            // 1.1: 液位读数（百分比） byte[0-1]
            workParameters.FuelPercent = Convert.ToInt16(MyBluetooth.ByteToHex(data.Take(2).Reverse().ToArray()), 16);
            
            // 1.2: 温度（摄氏度) byte[2-3]
            string TemperatureStr = MyBluetooth.ByteToHex(data.Skip(2).Take(2).Reverse().ToArray());
            // Each slice is reversed so its second byte becomes the high byte. Base-16
            // Convert.ToInt16 reads the result as signed, so bytes 34 09 give 0x0934 = 2356, or
            // 23.56, and bytes 9C FF give 0xFF9C = -100, or -1.00.
            workParameters.Temperature = Convert.ToInt16(TemperatureStr, 16) / 100.0f;
            
            // 1.3: 满液位频率（Hz） byte[4-5]
            workParameters.FullFrequency = Convert.ToUInt16(MyBluetooth.ByteToHex(data.Skip(4).Take(2).Reverse().ToArray()), 16);
            
            // 1.4: 空液位频率（Hz） byte[6-7]
            workParameters.EmptyFrequency = Convert.ToUInt16(MyBluetooth.ByteToHex(data.Skip(6).Take(2).Reverse().ToArray()), 16);
            
            // 2.1: 实时频率（Hz） byte[8-11]
            workParameters.CurrentFrequency = Convert.ToUInt32(MyBluetooth.ByteToHex(data.Skip(8).Take(4).Reverse().ToArray()), 16);
            
            // 2.2: 补偿频率（Hz） byte[12-15]
            workParameters.CompensationFrequency = Convert.ToUInt32(MyBluetooth.ByteToHex(data.Skip(12).Take(4).Reverse().ToArray()), 16);
            
            // 2.3: 液位输出(mm) byte[16-17]
            workParameters.LevelOutput = Convert.ToInt16(MyBluetooth.ByteToHex(data.Skip(16).Take(2).Reverse().ToArray()), 16);
            
            // 2.4: 燃油损量（升） byte[18-21]
            try
            {
                // 定义正则表达式模式，匹配 "V" 后跟数字和点的模式
                string pattern = @"V(\d+\.\d+)";
                // A null FirmwareVersion makes Regex.Match throw. The catch below then logs the
                // message, and the fuel volume, voltage output and height keep their earlier
                // values while the method still returns true.
                Match match = Regex.Match(workParameters.FirmwareVersion, pattern);
                // 如果找不到"030"字符且能从FirmwareVersion提取到V后面的版本号，版本号大于3.2，则取4字节，否则取2字节
                if (workParameters.FirmwareVersion.IndexOf("030") == -1 && match.Success)
                {
                    // The version is compared as a number, not as text. "V3.24" gives 3.24 > 3.2
                    // and reads four bytes, while "V3.2" and "V3.10" (3.1) read two. Any version
                    // containing "030", or with no V-number match, also reads two.
                    if (double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) > 3.2)
                    {
                        workParameters.FuelVolumeLiter = Convert.ToUInt32(MyBluetooth.ByteToHex(data.Skip(18).Take(4).Reverse().ToArray()), 16);
                    }
                    else
                    {
                        workParameters.FuelVolumeLiter = Convert.ToUInt32(MyBluetooth.ByteToHex(data.Skip(18).Take(2).Reverse().ToArray()), 16);
                    }
                }
                else
                {
                    workParameters.FuelVolumeLiter = Convert.ToUInt32(MyBluetooth.ByteToHex(data.Skip(18).Take(2).Reverse().ToArray()), 16);
                }
                // 2.5: 电压输出(mV) byte[24-25]
                workParameters.VoltageOutput = Convert.ToInt16(MyBluetooth.ByteToHex(data.Skip(24).Take(2).Reverse().ToArray()), 16);
        
                // 2.6: 实时高度(mm) byte[32-33]
                workParameters.Height = Convert.ToUInt16(MyBluetooth.ByteToHex(data.Skip(32).Take(2).Reverse().ToArray()), 16);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            // 校验和
            workParameters.Checksum = data[data.Length - 1];
            return true;
        }

        // 事件0x05的解析结果
        public bool ParseEvent0x05Data(byte[] data)
        {
            // Thirty bytes cover every offset read below, up to byte 29.
            if (data == null || data.Length < 30) // 检查数据长度
            {
                Console.WriteLine($"Invalid data length for event 0x25");
                return false;
            }

            // 通用配置
            workParameters.SerialNumber = Convert.ToUInt64(MyBluetooth.ByteToHex(data.Take(4).Reverse().ToArray()), 16); // 获取序列号
            workParameters.MaxOutputFrequency = Convert.ToInt16(MyBluetooth.ByteToHex(data.Skip(4).Take(2).Reverse().ToArray()), 16); // 获取最大输出频率
            workParameters.MinOutputFrequency = Convert.ToInt16(MyBluetooth.ByteToHex(data.Skip(6).Take(2).Reverse().ToArray()), 16); // 获取最小输出频率
            workParameters.Full = Convert.ToUInt16(MyBluetooth.ByteToHex(data.Skip(8).Take(2).Reverse().ToArray()), 16); // 获取满液位频率
            workParameters.Empty = Convert.ToUInt16(MyBluetooth.ByteToHex(data.Skip(10).Take(2).Reverse().ToArray()), 16); // 获取空液位频率
            workParameters.MaxValueFuelHeight = Convert.ToInt16(MyBluetooth.ByteToHex(data.Skip(12).Take(2).Reverse().ToArray()), 16); // 获取液位高度的最大输出 mm
            workParameters.OutputType = data.Skip(14).Take(1).ToArray()[0]; // 输出类型
            byte slave_id = data.Skip(15).Take(1).ToArray()[0]; // 从站地址, 暂时不解析
            byte autocalib_mode = data.Skip(16).Take(1).ToArray()[0]; // 自动校准模式
            // Any mode byte above 1 is stored as 0 (for example, 2 becomes 0), so AutocalibMode
            // only ever holds 0 or 1 from this path.
            workParameters.AutocalibMode = autocalib_mode > 1 ? (byte)0x00 : autocalib_mode; // 设置 autocalib_mode 的值
            workParameters.fuel_unit = data.Skip(17).Take(1).ToArray()[0]; // 燃油单位

            // 频率输出、电流输出、电压输出、RS485配置
            workParameters.MaxOutputVoltage = Convert.ToInt16(MyBluetooth.ByteToHex(data.Skip(18).Take(2).Reverse().ToArray()), 16); // 获取最大输出电压 mV
            workParameters.MinOutputVoltage = Convert.ToInt16(MyBluetooth.ByteToHex(data.Skip(20).Take(2).Reverse().ToArray()), 16); // 获取最小输出电压 mV
            workParameters.filter_time = data.Skip(22).Take(1).ToArray()[0]; // 滤波时间，单位10ms
            // Three version bytes become text such as "V3.24" from bytes 3, 2, 4. The second and
            // third are joined with no separator, which is the V-digits.digits form the pattern in
            // ParseEvent0x23Data matches.
            byte[] firmwareVersion = data.Skip(23).Take(3).ToArray();
            string firmwareVersionStr = $"V{firmwareVersion[0]}.{firmwareVersion[1]}{firmwareVersion[2]}"; // 固件版本号
            workParameters.SensorType = data.Skip(26).Take(1).ToArray()[0]; // 传感器类型：0 磁致伸缩 1 压感 3 差分电容
            workParameters.AutoSetFull = data.Skip(27).Take(1).ToArray()[0]; // 自动设置满校准状态，0表示关闭，1表示开启  3.24新增的字段
            if (data.Length > 29)
            {
                workParameters.MessageInterval = data.Skip(28).Take(1).ToArray()[0]; // 3.24新增的字段，消息间隔时间，单位10ms
                workParameters.periodic_data_output = data.Skip(29).Take(1).ToArray()[0]; // 3.24新增的字段，周期数据输出，单位秒
            }

            // 校验和
            workParameters.Checksum = data[data.Length - 1];
            return true;

        }

        /// <summary>
        /// Both Parse methods write into this single instance. Replacing it discards every decoded
        /// value, including the FirmwareVersion the 0x23 decoder depends on.
        /// </summary>
        public WorkParameters workParameters { get; set; } = new WorkParameters();
        /// <summary>
        /// Holds every value decoded from the sensor plus the command/reply counters; nothing here
        /// checks ranges.
        /// </summary>
        public class WorkParameters
        {
            public byte MessageInterval { get; set; }            
            public byte periodic_data_output { get; set; }        
            public byte AutoSetFull { get; set; }                
            public short filter_time { get; set; }              
            public byte AutocalibMode { get; set; }             
            public byte fuel_unit { get; set; }                   
            public ushort Full { get; set; }                      
            public ushort Empty { get; set; }                    
            public short MaxOutputFrequency { get; set; }       
            public short MinOutputFrequency { get; set; }       
            public short MaxValueFuelHeight { get; set; }      
            public short MinValueFuelHeight { get; set; }       
            public short MaxOutputVoltage { get; set; }         
            public short MinOutputVoltage { get; set; }         
            public byte OutputType { get; set; }    
            public byte SensorType { get; set; }                
            public short FuelPercent { get; set; }             
            public double Temperature { get; set; }             
            public int VoltageOutput { get; set; }              
            public int Height { get; set; }                     
            public uint CurrentFrequency { get; set; }          
            public uint CompensationFrequency { get; set; }    // 频率补偿
            public ushort FullFrequency { get; set; }           
            public ushort EmptyFrequency { get; set; }           
            public uint FuelVolumeLiter { get; set; }           
            public short LevelOutput { get; set; }     
            public ulong SerialNumber { get; set; }             
            public string PCSVersion { get; set; }           
            public int SendCommandTimes { get; set; }             // 向Android板发送获取数据命令次数   
            public int ReceiveDataTimes { get; set; }            
            /// <summary>
            /// True once sent commands exceed received replies by three or more. For example, 5
            /// sent and 2 received gives 3 &gt; 2, while 4 sent and 2 received does not.
            /// </summary>
            public bool IsNoReceiveData => this.SendCommandTimes - this.ReceiveDataTimes > 2;            
            /// <summary>
            /// Zeroing both counters restarts the gap that IsNoReceiveData measures.
            /// </summary>
            public void ResetTimes()
            {
                this.SendCommandTimes = 0;
                this.ReceiveDataTimes = 0;
            }
            public string FirmwareVersion { get; set; }         
            public float SensorHeight { get; set; }             
            public int Reserved1 { get; set; }               
            public int Reserved2 { get; set; }               
            public byte Checksum { get; set; }                   
            /// <summary>
            /// Clamps value into fromMin..fromMax, then maps it linearly and rounds. For example,
            /// 50 in 0..100 mapped to 0..1000 gives 500, and 1 in 0..3 mapped to 0..10 gives 3.33,
            /// which rounds to 3.
            /// </summary>
            public  int LinearConvert(int value, int fromMin, int fromMax, int toMin, int toMax)
            {
                // 数值限制在输入范围内
                if (value < fromMin)
                    return toMin;
    
                if (value > fromMax)
                    return toMax;

                // 计算缩放比例
                double scale = (double)(toMax - toMin) / (fromMax - fromMin);
                
                // 线性映射计算
                return toMin + (int)Math.Round((value - fromMin) * scale);
            }
        }
    }

    /// <summary>
    /// A lenient hex parser that logs bad input rather than throwing.
    /// </summary>
    public static class HexConverter
    {
        /// <summary>
        /// 将16进制字符串转换为字节数组
        /// </summary>
        /// <param name="hex">16进制字符串</param>
        /// <returns>字节数组</returns>
        public static byte[] HexToBytes(string hex)
        {
            // Null or empty input returns an empty array.
            if (string.IsNullOrEmpty(hex))
                return Array.Empty<byte>();

            // 移除分隔符（-和空格）
            hex = hex.Replace("-", "").Replace(" ", "");

            // 检查奇数长度字符串
            if (hex.Length % 2 != 0)
                Console.WriteLine("Hex string must have an even length.");

            // With an odd digit count, halving drops the final lone digit. For example, "0C-1A 2"
            // becomes "0C1A2" and yields 0C 1A.
            byte[] bytes = new byte[hex.Length / 2];

            // A pair that fails TryParse is logged and left as 0, because TryParse writes 0 to its
            // out slot on failure.
            for (int i = 0; i < bytes.Length; i++)
            {
                // 截取子字符串数组
                string byteValue = hex.Substring(i * 2, 2);

                // 兼容.NET Standard 2.0 的byte.TryParse方法
                if (!byte.TryParse(byteValue, System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                    Console.WriteLine("Invalid hex character: " + byteValue);
            }

            return bytes;
        }
    }

    /// <summary>
    /// Keeps one update file as a list of records, each a list of ready-to-send frames, together
    /// with a read cursor, a resend counter and a wait deadline for the sending loop.
    /// </summary>
    public class FilePickerService
    {
        public string FileName { get; set; } // 文件名
        public int length { get; set; } // 文件长度
        private int startIndex { get; set; } = 0;// 从第几个数据开始发送,非常重要
        private int resendTimes { get; set; } = 0;
        public int TimeOutSeconds { get; set; }
        public string data { get; set; } // 文件数据, 长度length
        public string error { get; set; } // 错误信息
        public bool IsENCFile { get; set; } = false; // 是否ENC格式文件

        /// <summary>
        /// DateTime.MinValue means no wait has started, so IsTimeOut stays false until
        /// ResetWaitTime sets a real time.
        /// </summary>
        private DateTime wait77TimeOut { get; set; } = DateTime.MinValue;	// 向板发送更新包后读取状态时的超时时间设置
        // 二维列表，用来存放待发送的数据
        private List<List<byte[]>> dataByte = new();

        /// <summary>
        /// data and IsENCFile are cleared first, so a cancelled pick leaves them empty. Only a .enc
        /// extension, in any letter case, is loaded.
        /// </summary>
        public async Task PickFileAsync()
        {
            try
            {
                data = "";
                IsENCFile = false;
                var result = await Xamarin.Essentials.FilePicker.PickAsync();
                if (result != null)
                {
                    FileName = result.FileName;
                    if (Path.GetExtension(result.FileName).ToLower() == ".enc")
                    {
                        // length is the file's raw byte count, while data is the same file read as
                        // UTF-8 text and parsed as hex by SetData. Any parse error thrown there is
                        // stored in error by the catch.
                        var bytes = File.ReadAllBytes(result.FullPath);
                        length = bytes.Length;
                        SetData(File.ReadAllText(result.FullPath, System.Text.Encoding.UTF8));
                        IsENCFile = true;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
        }

        /// <summary>
        /// Takes two hex digits at each even offset; an odd-length string throws on the last
        /// Substring.
        /// </summary>
        public byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length).
                    Where(x => x % 2 == 0).
                    Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).
                    ToArray();
        }

        /// <summary>
        /// 从原始字符串加载数据
        /// </summary>
        public void SetData(string data)
        {
            // Each record starts with 4 hex digits giving its byte count N and spans N*2+4
            // characters; for example, "0003AABBCC" has count 3 and length 10. A record that runs
            // past the end takes whatever text remains. Fewer than 4 digits left, or non-hex text,
            // throws.
            int startPos = 0;
            this.data = data;
            // Clearing the list and the cursor makes SetData replace any earlier file rather than
            // append to it.
            dataByte.Clear();
            startIndex = 0;
            while (startPos < this.data.Length)
            {
                var length = Convert.ToInt32(this.data.Substring(startPos, 4), 16);
                length = length * 2 + 4; // 字节数换算为十六进制字符数，再加上4个字符的长度字段
                string _data = "";
                if (startPos + length < this.data.Length)
                    _data = this.data.Substring(startPos, length);
                else
                    _data = this.data.Substring(startPos);
                startPos += _data.Length;
                var OTACommand = concatenation(_data);
                dataByte.Add(OTACommand);
            }
        }
        
        // 将字符串按176个字符分片，并封装为带CRC的OTA命令
        private List<byte[]> concatenation(string originalString)
        {
            // 176 hex characters are 88 bytes per frame, so the length byte below never exceeds
            // 90.
            int chunkSize = 176; // 每个子字符串的最大长度
            int totalLength = originalString.Length; // 原始字符串长度
            int numberOfChunks = (totalLength + chunkSize - 1) / chunkSize; // 计算需要切割的子字符串数量
            string[] resultArray = new string[numberOfChunks]; // 初始化结果数组
            List<byte[]> cmdMastList = new List<byte[]>();
            for (int i = 0; i < numberOfChunks; i++) // 切割字符串
            {
                int startIndex = i * chunkSize;
                int length = Math.Min(chunkSize, totalLength - startIndex);
                resultArray[i] = originalString.Substring(startIndex, length); // 从原始字符串中提取子字符串
            }
            int restTimes = resultArray.Length - 1;// 剩余指令数，ota进度
            // Each frame is DD, a byte holding data length + 2, the count of frames still to come
            // (ending at 0), the data, and a CRC over everything but DD. For example, a
            // 200-character record gives two frames: DD 5A 01 with 88 bytes, then DD 0E 00 with 12
            // bytes.
            for (int i = 0; i < resultArray.Length; i++) // 生成命令
            {
                // 命令头DD + 长度 + 剩余指令数 + 数据
                byte[] cmdMastByte = HexStringToByteArray(string.Format("DD{0:X2}{1:X2}{2}",(resultArray[i].Length / 2) + 2, restTimes, resultArray[i]));
                byte crc = new CRC8Calc().Checksum(cmdMastByte.Skip(1).ToArray()); // 跳过命令头，计算其余数据
                byte[] cmdMastByteCRC = cmdMastByte.Concat(new byte[] { crc }).ToArray();
                cmdMastList.Add(cmdMastByteCRC);
                restTimes--;
            }
            return cmdMastList;
        }

        private static byte[] HexStringToByteArray(string hex)
        {
            if (hex.Length % 2 != 0)
                Console.WriteLine("Hex string length must be even.");

            return Enumerable.Range(0, hex.Length / 2).
                    Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).
                    ToArray();
        }

        /// <summary>
        /// 数据总条数
        /// </summary>
        public int Total
        {
            get => dataByte.Count;
        }

        /// <summary>
        /// 从最后下标开始读取数据
        /// </summary>
        public List<byte[]> GetNextData
        {
            // Returns the record at the cursor and advances the cursor. Reading past the end
            // throws, so check IsNextData first.
            get => dataByte[startIndex++];
        }

        /// <summary>
        /// 是否有下一个
        /// </summary>
        public bool IsNextData
        {
            get => dataByte.Count > startIndex;
        }

        public int CurrentIndex
        {
            // The getter gives percent done (cursor 3 of 12 records gives 25), but the setter
            // takes a raw record index, not a percentage.
            get => (int)(((double)startIndex / (double)dataByte.Count) * 100);
            set => startIndex = value;
        }

        public void ResetWaitTime()
        {
            // Starts the wait window that IsTimeOut measures from.
            wait77TimeOut = DateTime.Now;
        }

        public int ResendTimes
        {
            get => resendTimes;
            set
            {
                resendTimes = value;
            }
        }
        public bool IsTimeOut()
        {
            if (wait77TimeOut != DateTime.MinValue)
            {
                // With TimeOutSeconds 5, this is true only once more than 5 s have passed since
                // the last ResetWaitTime.
                if (DateTime.Now > wait77TimeOut.AddSeconds(TimeOutSeconds))
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsFirst
        {
            // True before the first GetNextData and right after it, while the cursor is 0 or 1.
            get => startIndex <= 1;
        }
    }
    
    public static class EnumExtensions
    {
        /// <summary>
        /// Returns the enum member's Description attribute text, or its plain name when the member
        /// has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = (System.ComponentModel.DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute));
            return attribute?.Description ?? value.ToString();
        }
    }
    public class CRC8Calc
    {
        /// <summary>
        /// Works one byte at a time: the incoming byte is XORed with the running CRC, then a fixed
        /// constant is XORed in for each set bit of that result.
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
            // Starts from 0, so an empty array returns 0.
            byte crc = 0x0;
            foreach (byte d in val)
            {
                crc = CRC8(d, crc);
            }
            return crc;
        }
    }
}
