/*
 * Resolves the Beltpack Tools folder beside the running assembly, where the tool and firmware
 * files are looked up.
 */
using System.IO;
using System.Reflection;

namespace WirelessUSB.Providers
{
    public class GetDirectories
    {
        public static string BeltpackTools()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Beltpack Tools");
        }
    }
}
