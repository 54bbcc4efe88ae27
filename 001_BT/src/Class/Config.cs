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

        /// <summary>
        /// Debug mode: the main screen's debug panel and exports, the sensor's Log tab, the BLE log uploads.
        /// </summary>
        public static bool IsDebug { get; set; }

        /// <summary>
        /// The BLE log web service's URL; null for the one in WebServiceViewModel.
        /// </summary>
        public static string ServerUrl { get; set; }
    }
}
