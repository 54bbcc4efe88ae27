// Stand-in for the BLE log web service: `dotnet run --project stubs/BleLogService -- [--port 5080] [--capacity N]`
// serves on http://127.0.0.1:PORT/ (POST: the app's records; GET: the records stored) and prints each record.
using System;
using System.Threading;

namespace BleLogService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5080;
            int capacity = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--capacity")
                    capacity = int.Parse(args[i + 1]);
            }
            using var server = new BleLogServer(port) { Capacity = capacity };
            server.RecordStored += record => Console.WriteLine("stored: " + record.ToString(Newtonsoft.Json.Formatting.None));
            server.Start();
            Console.WriteLine($"BLE log service on {server.Url} (the app's URL: {server.Url}TalveRa_WebService.svc/BLELog)");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }
    }
}
