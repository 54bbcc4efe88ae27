// Starts the app as the host does: the simulated radio with the test's own devices, the app's settings, the App
// on the text platform; then types commands and reads the screen.
using System;
using System.Linq;
using BT.Class;
using Plugin.BLE;
using Plugin.BLE.Simulation;
using Xamarin.Forms.Platform.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BT.Tests
{
    /// <summary>
    /// The radio's devices and Config are static and shared by every run, which is why the assembly
    /// attribute keeps tests from running side by side.
    /// </summary>
    public sealed class AppRun : IDisposable
    {
        public TextPlatform Platform { get; }

        /// <summary>devices: the devices file's JSON, or the path of a devices file (which the radio reads again when it changes).</summary>
        public AppRun(string devices, bool debug = false, string server = null)
        {
            if (System.IO.File.Exists(devices))
                SimulatedRadio.Load(devices);
            else
                SimulatedRadio.LoadJson(devices);
            Config.IsDebug = debug;
            Config.ServerUrl = server;
            // Config is set before the App is built, so the App sees these values from its start.
            Platform = TextPlatform.Start(() => new App());
        }

        public T Device<T>(int index = 0) where T : SimulatedDevice => SimulatedRadio.Devices.OfType<T>().ElementAt(index);

        public string Do(string command) => Platform.Execute(command);

        /// <summary>Waits until the screen holds every text given and returns it; fails with the last screen.</summary>
        public string WaitFor(params string[] texts)
        {
            string screen = null;
            // The predicate stores each screen it checks, so the text returned is the one that
            // matched.
            if (Platform.WaitFor(s => texts.All((screen = s).Contains), TimeSpan.FromSeconds(25)))
                return screen;
            Assert.Fail($"Waited for \"{string.Join("\", \"", texts)}\"; the screen:\n{Platform.Screen}");
            // Assert.Fail throws; this return only satisfies the compiler.
            return null;
        }

        /// <summary>Waits for the device's row on the list, taps it and waits for the texts of its first tab.</summary>
        public string Connect(string row, params string[] tab)
        {
            WaitFor(row);
            Do("tap " + row);
            return WaitFor(tab);
        }

        public void Dispose()
        {
            // A phone ends the app with its process. Here the links drop, so that the app's live-data reads and uploads
            // end with the run; its scan goes on, on a radio that the next run's devices no longer use.
            foreach (var device in SimulatedRadio.Devices)
                CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(device).Wait();
            Platform.Quit();
            // Back to the values a run without debug or server gets, so the next run does not
            // inherit them.
            Config.IsDebug = false;
            Config.ServerUrl = null;
        }
    }
}
