namespace BT.Class
{
    /// <summary>
    /// The firmware upgrade of a sensor: the picked file and the handshake that enables the bootloader.
    /// </summary>
    public class OtaUpdater
    {
        public FilePickerService filePicker { get; set; }

        public byte[] handshakeData { get; set; }
    }
}
