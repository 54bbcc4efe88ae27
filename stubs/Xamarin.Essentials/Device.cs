// Stand-in for Xamarin.Essentials device services: Clipboard (kept in memory) and DeviceDisplay (a fixed phone screen).
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Clipboard
    {
        private static string text;

        public static Task SetTextAsync(string value)
        {
            text = value;
            return Task.CompletedTask;
        }

        public static Task<string> GetTextAsync() => Task.FromResult(text);
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// This stub always reports the same fixed screen, whereas Xamarin.Essentials reports the
        /// device's real display.
        /// </summary>
        public static DisplayInfo MainDisplayInfo { get; } = new DisplayInfo(1080, 2340, 2.75);
    }
}
