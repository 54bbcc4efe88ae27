/*
 * Builds request frames for a sensor and decodes its replies, which arrive as hex strings. Each
 * command template becomes bytes plus a checksum byte, and most embed the shared
 * BluetoothTarget.Address as read at build time. FormatAddress can change that address, and
 * RefreshCommand must run before the address-bearing commands carry the new value. Each Format
 * method compares the reply's length with its command's answerLength, then slices two-character
 * bytes, reversing multi-byte fields from little-endian order before HexToInt. A wrong length or
 * an exception yields a fallback: 0, null, an empty result object or "Setup failed.".
 */
using BT.Class;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;

namespace BT.ViewModels
{
    public class TalveRaCommandViewModels
    {
        public CommandEntry ReadFuelVal { get; set; }
        public CommandEntry ReadSerialNumber { get; set; }
        public CommandEntry ReadAddress { get; set; }
        public CommandEntry FactoryRest { get; set; }
        public CommandEntry Restart { get; set; }
        public CommandEntry SetEmptyFrequency { get; set; }
        public CommandEntry ReadEmptyFrequency { get; set; }
        public CommandEntry SetFullFrequency { get; set; }
        public CommandEntry ReadFullFrequency { get; set; }
        public CommandEntry ReadCompletedConfig { get; set; }
        public CommandEntry ReadPCBVersion { get; set; }
        public CommandEntry FirmwareVersion { get; set; }
        public CommandEntry ReadCompletedParams { get; set; }
        public CommandEntry OutputVoltage { get; set; }
        public CommandEntry OutputVoltage_1 { get; set; }
        public CommandEntry GetBluethoothName { get; set; }
        public CommandEntry UpdateVersion { get; set; }
        /// <summary>
        /// Not set by the constructor, so it starts null, and the first RefreshCommand rebuilds the
        /// entries unless BluetoothTarget.Address is also null.
        /// </summary>
        public string currentAddress { get; set; }
        /// <summary>
        /// Captures BluetoothTarget.Address as it is now. The bytes do not follow later address
        /// changes until RefreshCommand rebuilds them.
        /// </summary>
        public TalveRaCommandViewModels()
        {
            // answerLength is the reply length in hex characters, which the Format methods check.
            // With two characters per byte, as BytesToHex writes them, 32 means a 16-byte reply.
            this.ReadFuelVal = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 1E"), answerLength = 32 };
            // These three and UpdateVersion put FF in the address slot, so RefreshCommand leaves
            // them alone.
            this.ReadSerialNumber = new CommandEntry { bytes = HexToBytes($"31 FF 02"), answerLength = 16 };
            this.ReadAddress = new CommandEntry { bytes = HexToBytes($"31 FF 04"), answerLength = 10 };
            this.FactoryRest = new CommandEntry { bytes = HexToBytes($"31 FF 18"), answerLength = 10 };
            this.Restart = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 4D"), answerLength = 0 };
            this.SetEmptyFrequency = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 08"), answerLength = 10 };
            this.ReadEmptyFrequency = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 51"), answerLength = 12 };
            this.SetFullFrequency = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 09"), answerLength = 10 };
            this.ReadFullFrequency = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 50"), answerLength = 12 };
            this.ReadCompletedConfig = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 05"), answerLength = 64 };
            this.ReadPCBVersion = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 44"), answerLength = 52 };
            this.FirmwareVersion = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 1C"), answerLength = 26 };
            this.ReadCompletedParams = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 23"), answerLength = 78 };
            this.OutputVoltage = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 54"), answerLength = 12 };
            this.GetBluethoothName = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 56"), answerLength = 50 };
            this.UpdateVersion = new CommandEntry { bytes = HexToBytes($"31 FF 4D"), answerLength = -1 };
        }

        /// <summary>
        /// Rebuilds every address-bearing entry when BluetoothTarget.Address differs from the last
        /// one seen. New objects replace the old ones, so code still holding a previous
        /// CommandEntry keeps the old bytes.
        /// </summary>
        public void RefreshCommand()
        {
            if (currentAddress != BluetoothTarget.Address)
            {
                currentAddress = BluetoothTarget.Address;
                this.ReadFuelVal = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 1E"), answerLength = 32 };

                this.Restart = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 4D"), answerLength = 0 };
                this.SetEmptyFrequency = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 08"), answerLength = 10 };
                this.ReadEmptyFrequency = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 51"), answerLength = 12 };
                this.SetFullFrequency = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 09"), answerLength = 10 };
                this.ReadFullFrequency = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 50"), answerLength = 12 };
                this.ReadCompletedConfig = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 05"), answerLength = 64 };
                this.ReadPCBVersion = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 44"), answerLength = 52 };
                this.FirmwareVersion = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 1C"), answerLength = 26 };
                this.ReadCompletedParams = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 23"), answerLength = 78 };
                this.OutputVoltage = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 54"), answerLength = 12 };
                this.GetBluethoothName = new CommandEntry { bytes = HexToBytes($"31 {BluetoothTarget.Address} 56"), answerLength = 50 };
            }
        }

        /// <summary>
        /// Splits on spaces, drops empty tokens, parses each token as a base-16 byte and appends
        /// CRC8Calc's checksum of those bytes, so "31 FF 02" gives four bytes. An empty address
        /// turns the template into "31  1E", whose empty token is dropped, leaving two bytes plus
        /// the checksum. A token that is not hex or exceeds FF throws.
        /// </summary>
        public byte[] HexToBytes(string hexString)
        {
            var bytes = hexString.Split(' ')
                            .Where(token => !string.IsNullOrEmpty(token))
                            .Select(token => Convert.ToByte(token, 16)).ToArray();
            var checksum = new CRC8Calc().Checksum(bytes);
            return bytes.Concat(new byte[] { checksum }).ToArray();
        }

        /// <summary>
        /// Reads two hex characters per byte and decodes the bytes with the system default
        /// encoding. An empty input returns empty, and an odd-length input throws on its last lone
        /// character.
        /// </summary>
        public string HexToText(string hexString)
        {
            if (hexString.Length == 0)
                return string.Empty;

            byte[] raw = new byte[hexString.Length / 2];

            for (int i = 0; i < hexString.Length; i = i + 2)
            {
                raw[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }
            return System.Text.Encoding.Default.GetString(raw);
        }

        /// <summary>
        /// Parses base-16. An eight-digit value with the top bit set comes back negative, as
        /// "ffffffff" gives -1.
        /// </summary>
        public int HexToInt(string hexString)
        {
            return Convert.ToInt32(hexString, 16);
        }

        /// <summary>
        /// Lower-case with no separators: bytes 0A FF give "0aff", the form the Format methods
        /// slice.
        /// </summary>
        public string BytesToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes, 0).Replace("-", string.Empty).ToLower();
        }

        /// <summary>
        /// Needs a 32-character reply, with the 16-bit value in bytes 13 and 14, low byte first.
        /// Characters "e803" are swapped to "03e8", which gives 1000. A wrong length or an
        /// exception returns 0, the same as a real zero.
        /// </summary>
        public int FormatFuelVal(string hex)
        {
            try
            {
                if (hex.Length != this.ReadFuelVal.answerLength)
                {
                    return 0;
                }
                else
                {
                    return this.HexToInt($"{hex.Substring(28, 2)}{hex.Substring(26, 2)}");
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads bytes 3 to 6 low byte first: "78563412" at characters 6 to 13 becomes "12345678",
        /// giving 305419896.
        /// </summary>
        public int FormatSerialNumber(string hex)
        {
            try
            {
                if (hex.Length != this.ReadSerialNumber.answerLength)
                {
                    return 0;
                }
                else
                {
                    return this.HexToInt($"{hex.Substring(12, 2)}{hex.Substring(10, 2)}{hex.Substring(8, 2)}{hex.Substring(6, 2)}");
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Writes the shared BluetoothTarget.Address: byte 3 of a 10-character reply, otherwise
        /// "01". Exceptions, such as one from a null reply, are swallowed and leave the address
        /// unchanged. The command entries keep the old address until RefreshCommand runs.
        /// </summary>
        public void FormatAddress(string hex)
        {
            string address = string.Empty;
            try
            {
                if (hex.Length == this.ReadAddress.answerLength)
                {
                    address = hex.Substring(6, 2);
                }
                else
                {
                    address = "01";
                }

                BluetoothTarget.Address = address;
                Console.WriteLine("ads+{0}", BluetoothTarget.Address);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Succeeds only when the reply has 10 characters and byte 3 is "00". Every other outcome
        /// gives "Setup failed.".
        /// </summary>
        public string FormatFactoryRest(string hex)
        {
            try
            {
                if (hex.Length != this.FactoryRest.answerLength)
                {
                    return "Setup failed.";
                }
                else
                {
                    if (hex.Substring(6, 2) == "00")
                    {
                        return "SET OK";
                    }
                    else
                    {
                        return "Setup failed.";
                    }
                }
            }
            catch (Exception ex)
            {
                return "Setup failed.";
            }
        }

        /// <summary>
        /// A wrong length returns null here, while a non-zero status byte or an exception returns
        /// "Setup failed.".
        /// </summary>
        public string FormatSetEmptyFrequency(string hex)
        {
            try
            {
                if (hex.Length != this.SetEmptyFrequency.answerLength)
                {
                    return null;
                }
                else
                {
                    if (hex.Substring(6, 2) == "00")
                    {
                        return "SET OK";
                    }
                    else
                    {
                        return "Setup failed.";
                    }
                }
            }
            catch (Exception ex)
            {
                return "Setup failed.";
            }
        }

        /// <summary>
        /// Takes bytes 3 and 4 of a 12-character reply, low byte first: "1027" becomes "2710",
        /// giving 10000.
        /// </summary>
        public int FormatReadEmptyFrequency(string hex)
        {
            try
            {
                if (hex.Length != this.ReadEmptyFrequency.answerLength)
                {
                    return 0;
                }
                else
                {
                    return this.HexToInt($"{hex.Substring(8, 2)}{hex.Substring(6, 2)}");
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Same check as FormatFactoryRest, against SetFullFrequency's length of 10.
        /// </summary>
        public string FormatSetFullFrequency(string hex)
        {
            try
            {
                if (hex.Length != this.SetFullFrequency.answerLength)
                {
                    return "Setup failed.";
                }
                else
                {
                    if (hex.Substring(6, 2) == "00")
                    {
                        return "SET OK";
                    }
                    else
                    {
                        return "Setup failed.";
                    }
                }
            }
            catch (Exception ex)
            {
                return "Setup failed.";
            }
        }

        /// <summary>
        /// Same layout as FormatReadEmptyFrequency: bytes 3 and 4, low byte first.
        /// </summary>
        public int FormatReadFullFrequency(string hex)
        {
            try
            {
                if (hex.Length != this.ReadFullFrequency.answerLength)
                {
                    return 0;
                }
                else
                {
                    return this.HexToInt($"{hex.Substring(8, 2)}{hex.Substring(6, 2)}");
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Decodes a 64-character reply. A wrong length gives an empty object of zeros and nulls,
        /// but an exception gives null, so callers need both checks.
        /// </summary>
        public ReadCompletedConfig FormatReadCompletedConfig(string hex)
        {
            try
            {
                if (hex.Length != this.ReadCompletedConfig.answerLength)
                {
                    return new ReadCompletedConfig();
                }
                else
                {
                    string sensorType = string.Empty;
                    // Byte 29 selects the sensor type. Any code other than 01, 02 or 03 leaves it
                    // empty.
                    string sensorTypeCode = hex.Substring(58,2);
                    switch (sensorTypeCode)
                    {
                        case "01":
                            sensorType = "AG-AF";
                            break;
                        case "02":
                            sensorType = "AG-RS232";
                            break;
                        case "03":
                            sensorType = "AG-RS485";
                            break;
                        default:
                            break;
                    }
                    // Fields are consecutive little-endian slices starting at byte 3, and bytes
                    // 20, 26 to 28, and 30 onward are not read. Height is divided by 10, so 1200
                    // gives 120.0. The voltages use integer division by 1000, so 3500 gives 3. The
                    // address stays as its two hex characters.
                    return new ReadCompletedConfig
                    {
                        serialNumber = this.HexToInt($"{hex.Substring(12, 2)}{hex.Substring(10, 2)}{hex.Substring(8, 2)}{hex.Substring(6, 2)}"),
                        maxFrequency = this.HexToInt($"{hex.Substring(16, 2)}{hex.Substring(14, 2)}"),
                        minFrequency = this.HexToInt($"{hex.Substring(20, 2)}{hex.Substring(18, 2)}"),
                        fullFrequency = this.HexToInt($"{hex.Substring(24, 2)}{hex.Substring(22, 2)}"),
                        emptyFrequency = this.HexToInt($"{hex.Substring(28, 2)}{hex.Substring(26, 2)}"),
                        height = this.HexToInt($"{hex.Substring(32, 2)}{hex.Substring(30, 2)}") / 10f,
                        outputType = this.HexToInt($"{hex.Substring(34, 2)}"),
                        address = $"{hex.Substring(36, 2)}",
                        autocalibMode = this.HexToInt($"{hex.Substring(38, 2)}"),
                        maxVoltage = this.HexToInt($"{hex.Substring(44, 2)}{hex.Substring(42, 2)}") / 1000,
                        minVoltage = this.HexToInt($"{hex.Substring(48, 2)}{hex.Substring(46, 2)}") / 1000,
                        filterTime = this.HexToInt($"{hex.Substring(50, 2)}"),
                        sensorType = sensorType,
                    };
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// A 52-character reply holds 22 bytes of text starting at byte 3, decoded by HexToText.
        /// The last byte is left out.
        /// </summary>
        public string FormatPCBVersion(string hex)
        {
            try
            {
                if (hex.Length != this.ReadPCBVersion.answerLength)
                {
                    return null;
                }
                else
                {
                    return this.HexToText(hex.Substring(6, 44));
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// A 26-character reply holds 9 bytes of text starting at byte 3. The last byte is left
        /// out.
        /// </summary>
        public string FormatFirmwareVersion(string hex)
        {
            try
            {
                if (hex.Length != this.FirmwareVersion.answerLength)
                {
                    return null;
                }
                else
                {
                    return this.HexToText(hex.Substring(6, 18));
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes a 78-character reply into seven fields, while voltageOutput, serialNumber and
        /// sensorType stay at their defaults. As with the config reader, a wrong length gives an
        /// empty object and an exception gives null.
        /// </summary>
        public ReadCompletedParams FormatReadCompletedParams(string hex)
        {
            try
            {
                if (hex.Length != this.ReadCompletedParams.answerLength)
                {
                    return new ReadCompletedParams();
                }
                else
                {
                    // Temperature is read as a signed 16-bit value over 100: "18fc" becomes
                    // "fc18", which is -1000, so -10.0. The frequency spans four bytes, 11 to 14,
                    // and sensorHeight is stored unscaled.
                    return new ReadCompletedParams
                    {
                        fuelPercent = this.HexToInt($"{hex.Substring(8, 2)}{hex.Substring(6, 2)}"),
                        temperature = (Convert.ToInt16($"{hex.Substring(12, 2)}{hex.Substring(10, 2)}", 16)) / 100f,
                        fullFrequency = this.HexToInt($"{hex.Substring(16, 2)}{hex.Substring(14, 2)}"),
                        emptyFrequency = this.HexToInt($"{hex.Substring(20, 2)}{hex.Substring(18, 2)}"),
                        frequency = this.HexToInt($"{hex.Substring(28, 2)}{hex.Substring(26, 2)}{hex.Substring(24, 2)}{hex.Substring(22, 2)}"),
                        levelOutput = this.HexToInt($"{hex.Substring(40, 2)}{hex.Substring(38, 2)}"),
                        sensorHeight = HexToInt($"{hex.Substring(72, 2)}{hex.Substring(70, 2)}"),
                    };
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads bytes 3 and 4 as written, high byte first, unlike the swapped fields elsewhere,
        /// then scales by 9000/2940. For example, 0126 is 294, which gives 900.
        /// </summary>
        public decimal FormatOutputVoltage(string hex)
        {
            try
            {
                if (hex.Length != this.OutputVoltage.answerLength)
                {
                    return 0;
                }
                else
                {
                    int hexInt = this.HexToInt($"{hex.Substring(6, 4)}");
                    return hexInt * 9000m / 2940;
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        #region 设置配置
        /// <summary>
        /// Expects a fixed 10-character reply and counts "01" in byte 3 as success, where the other
        /// setters count "00".
        /// </summary>
        public string FormatSetParameters(string hex)
        {
            try
            {
                if (hex.Length != 10)
                {
                    return "Setup failed.";
                }
                else
                {
                    if (hex.Substring(6, 2) == "01")
                    {
                        return "SET OK";
                    }
                    else
                    {
                        return "Setup failed.";
                    }
                }
            }
            catch (Exception ex)
            {
                return "Setup failed.";
            }
        }

        /// <summary>
        /// A 10-character reply with "00" at byte 3 means success. Any other reply or an exception
        /// gives "Setup failed.".
        /// </summary>
        public string FormatSetAddress(string hex)
        {
            try
            {
                if (hex.Length != 10)
                {
                    return "Setup failed.";
                }
                else
                {
                    if (hex.Substring(6, 2) == "00")
                    {
                        return "SET OK";
                    }
                    else
                    {
                        return "Setup failed.";
                    }
                }
            }
            catch (Exception ex)
            {
                return "Setup failed.";
            }
        }

        /// <summary>
        /// Uses a hard-coded length of 10, since no CommandEntry for this command is built here.
        /// </summary>
        public string FormatSetBaudRate(string hex)
        {
            try
            {
                if (hex.Length != 10)
                {
                    return "Setup failed.";
                }
                else
                {
                    if (hex.Substring(6, 2) == "00")
                    {
                        return "SET OK";
                    }
                    else
                    {
                        return "Setup failed.";
                    }
                }
            }
            catch (Exception ex)
            {
                return "Setup failed.";
            }
        }

        #endregion
    }

    /// <summary>
    /// One request. The bytes already carry the trailing checksum from HexToBytes, and answerLength
    /// is the expected reply length in hex characters.
    /// </summary>
    public class CommandEntry
    {
        public byte[] bytes { get; set; }
        public int answerLength { get; set; }
        public CommandEntry()
        {
        }
    }

    /// <summary>
    /// Result of FormatReadCompletedConfig. A default instance, all zeros and nulls, stands for a
    /// reply of the wrong length.
    /// </summary>
    public class ReadCompletedConfig
    {
        public int serialNumber { get; set; }
        public int maxFrequency { get; set; }
        public int minFrequency { get; set; }
        public int fullFrequency { get; set; }
        public int emptyFrequency { get; set; }
        public float height { get; set; }
        public int outputType { get; set; }
        public string address { get; set; }
        public int autocalibMode { get; set; }
        public int maxVoltage { get; set; }
        public int minVoltage { get; set; }
        public int filterTime { get; set; }
        public string sensorType { get; set; }
        public ReadCompletedConfig()
        {
        }
    }

    /// <summary>
    /// Result of FormatReadCompletedParams. sensorHeight is a float but receives a whole number
    /// there.
    /// </summary>
    public class ReadCompletedParams
    {
        public int fuelPercent { get; set; }
        public float temperature { get; set; }
        public int fullFrequency { get; set; }
        public int emptyFrequency { get; set; }
        public int frequency { get; set; }
        public int levelOutput { get; set; }
        public decimal voltageOutput { get; set; }
        public float sensorHeight { get; set; }
        public int serialNumber { get; set; }
        public string sensorType { get; set; }
        public ReadCompletedParams()
        {
        }
    }
}
