using System.IO;
using WirelessUSB;
using WirelessUSB.Providers;

namespace Tests
{
    /// <summary>
    /// Puts a simulated beltpack on a port by writing its state file where both stand-ins read it.
    /// </summary>
    internal static class Beltpack
    {
        internal const string Bluetooth = "firmware=2.10\nipei=0012AB34F1\nlinkdate=23 5 17 10 30\ncsr=1.0.0.1\nenable=0\nstate=2\n";

        internal static USBConnectedDevice Attach(int port, string state)
        {
            File.WriteAllText(StateFile(port), state);
            return new USBConnectedDevice(port);
        }

        internal static USBConnectedDevice Missing(int port)
        {
            File.Delete(StateFile(port));
            return new USBConnectedDevice(port);
        }

        internal static string StateFile(int port)
        {
            return Path.Combine(GetDirectories.BeltpackTools(), $"COM{port}.txt");
        }
    }
}
