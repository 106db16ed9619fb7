/*
 * Finds the highest firmware version among the matching .fws files in the Beltpack Tools folder by
 * turning each file name into a Version.
 */
using System;
using System.IO;
using System.Linq;
using WirelessUSB;
using WirelessUSB.Providers;

namespace WirelessUSB.Providers
{
    public class GetVersions
    {
        public static Version GetVersion()
        {
            var fileList = Directory.GetFiles(GetDirectories.BeltpackTools(), "FSII_BP_1_9_Release_*.fws");

            // With no files, or none that parse, 0.0 is returned.
            Version highestVersion = new Version("0.0");

            foreach (var file in fileList)
            {
                // For a file ending "FSII_BP_1_9_Release_2_3.fws", the lowercased path loses its
                // prefix and extension and its underscores become dots. ParseVersion then keeps
                // only the file-name part, "2.3".
                Version version = ParseVersion(file.ToLower().Replace("fsii_bp_1_9_release_", "").Replace(".fws", "").Replace("_", "."));
                
                if (version > highestVersion)
                {
                    highestVersion = version;
                }
            }

            return highestVersion;
        }

        internal static Version ParseVersion(string file)
        {
            // drop any directory part of the path
            file = Path.GetFileName(file);

            // Unparseable names give 0.0, which never exceeds the starting value, so they are
            // ignored.
            if (!Version.TryParse(file, out var version))
            {
                return new Version("0.0");
            }

            return version;
        }
    }
}
