// The phone's part, and no more: starts the stand-in platform with the devices of the file, sets the app's
// settings from the options, creates the app and runs it on the text platform until `quit` or the end of input.
using System;
using BT.Class;
using Plugin.BLE.Simulation;
using Xamarin.Forms.Platform.Text;

namespace BT.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project host -- DEVICES.json [--debug] [--server URL]");
                return 2;
            }
            SimulatedRadio.Load(args[0]);
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--debug")
                    Config.IsDebug = true;
                else if (args[i] == "--server" && i + 1 < args.Length)
                    Config.ServerUrl = args[++i];
            }
            TextPlatform.Start(() => new App(), Console.Out).Run(Console.In);
            return 0;
        }
    }
}
