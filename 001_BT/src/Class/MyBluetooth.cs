using System;
using System.ComponentModel;
using System.Text;

namespace BT.Class
{
    /// <summary>
    /// Hex helpers for the Bluetooth frames and advertisements.
    /// </summary>
    public class MyBluetooth
    {
        /// <summary>
        /// Bytes as upper-case hex without separators.
        /// </summary>
        public static string ByteToHex(byte[] bytes)
        {
            return bytes == null ? "" : BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// The float held by 4 bytes of hex; reverse: the hex holds the bytes little-endian (as the sensor answers do).
        /// </summary>
        public static float HexToFloat(string hex, bool reverse = true)
        {
            byte[] bytes = HexConverter.HexToBytes(hex);
            if (reverse != BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>
        /// The inverse of HexToFloat: the float's bytes as hex, little-endian when reverse, padded to length characters.
        /// </summary>
        public static string FloatToHex(float value, int length, bool reverse)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (reverse != BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return ByteToHex(bytes).PadLeft(length, '0');
        }

        /// <summary>
        /// Reverses the byte order of a hex string ("C800" -> "00C8").
        /// </summary>
        public static string ReverseHex(string hex)
        {
            hex = hex.Replace(" ", "");
            var reversed = new StringBuilder(hex.Length);
            for (int i = hex.Length - 2; i >= 0; i -= 2)
            {
                reversed.Append(hex, i, 2);
            }
            return reversed.ToString();
        }
    }

    /// <summary>
    /// Sensor commands; the Description is the command byte.
    /// </summary>
    public enum CommandType
    {
        [Description("01")] Restart,
        [Description("02")] PowerSavingMode,
        [Description("03")] ChangeID,
        [Description("04")] RestoreFactoryDefaults,
        [Description("05")] SetEmpty,
        [Description("06")] SetFull,
        [Description("07")] Read_PCS_FREQ,
        [Description("0B")] SetAfterPowerCycle,
        [Description("0D")] All,
        [Description("0E")] SetBroadcastInterval,
        [Description("0F")] SetBroadcastPower,
        [Description("10")] ChangeOutputMode,
        [Description("11")] OpenOrCloseLED,
        [Description("12")] VerifyPassword,
        [Description("13")] SetPassword,
        [Description("14")] GetData,
        [Description("15")] GetCalibrationData,
        [Description("16")] WriteCalibrationData,
        [Description("1B")] Read0To5000,
        [Description("20")] ReadMacAddress,
        [Description("21")] GetBroadcastProtocol,
        [Description("21")] SetBroadcastProtocol
    }

    public enum BluetoothTypeEnum
    {
        Null,
        BluetoothSensor,
        BluetoothConfigurator
    }
}
