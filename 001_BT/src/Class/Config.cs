namespace BT.Class
{
    /// <summary>
    /// The app's settings.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Offer the next fuel ID (ID) in the Fuel ID popup.
        /// </summary>
        public static bool IsAutoID { get; set; }

        public static int ID { get; set; }

        /// <summary>
        /// 1024 until the Setting page remembers the sensor's interval.
        /// </summary>
        public static int DefaultBroadcastInterval { get; set; } = 1024;

        public static sbyte DefaultBroadcastDataProtocol { get; set; }
    }
}
