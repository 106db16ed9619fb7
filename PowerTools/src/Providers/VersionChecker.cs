/*
 * Compares version numbers from an update feed with what is installed and fetches newer firmware
 * files. HandleUpdate maps a feed element name to an update type and asks GetLatestVersion for the
 * installed version. For the firmware type only, it downloads a newer build into the beltpack
 * tools folder and renames the old file.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using PowerTools.Enums;
using WirelessUSB.Providers;

namespace PowerTools.Providers
{
    internal class VersionChecker
    {
        public static Version GetLatestVersion(UpdateTypes updateType)
        {
            // Update types with no case here report 0.0.
            Version returnValue = new("0.0");
            switch (updateType)
            {
                case UpdateTypes.Application:
                    // The application version is a fixed value here rather than one read from the
                    // assembly.
                    return new Version("1.1");
                case UpdateTypes.FreeSpeakII:
                    returnValue = GetVersions.GetVersion();
                    break;
            }

            return returnValue;
        }

        internal static string HandleUpdate(Version version, string nodeName, string location)
        {
            StringBuilder sb = new StringBuilder();
            // Names that match no update type, compared case-sensitively, produce an empty report.
            if (Enum.TryParse(nodeName, out UpdateTypes updateType))
            {
                var latestVersion = VersionChecker.GetLatestVersion(updateType);
                sb.AppendLine($"Current version for {nodeName}: {latestVersion}, Latest version: {version}");
                if (version > latestVersion)
                {
                    switch (updateType)
                    {
                        case UpdateTypes.FreeSpeakII:
                            using (var client = new WebClient())
                            {
                                try
                                {
                                    // Dots in the version become underscores, so version 2.5 is
                                    // saved with the suffix 2_5.fws.
                                    var fsII_FileLocation = Path.Combine(GetDirectories.BeltpackTools(), "FSII_BP_1_9_Release_" + version.ToString().Replace(".", "_") + ".fws");
                                    client.DownloadFile(location, fsII_FileLocation);
                                    var oldVersionFile = Path.Combine(GetDirectories.BeltpackTools(), "FSII_BP_1_9_Release_" + latestVersion.ToString().Replace(".", "_"));
                                    // The previous build keeps its name but ends in .old instead
                                    // of .fws.
                                    if (File.Exists(oldVersionFile + ".fws"))
                                        File.Move(oldVersionFile+".fws", oldVersionFile + ".old");
                                    sb.AppendLine($"FreeSpeak II update {version} (up from {latestVersion}) downloaded to {fsII_FileLocation}");
                                }
                                catch (System.Exception)
                                {
                                    sb.AppendLine($"Error downloading FreeSpeak II update {version} (up from {latestVersion})");
                                }
                            }
                            break;
                    }
                }

            }
            return sb.ToString();
        }

        internal static Version ParseVersion(string file)
        {
            // Only the text after the last backslash is parsed, so a path ending in 2.5 gives 2.5.
            if (file.Contains("\\"))
            {
                file = file.Substring(file.LastIndexOf("\\") + 1);
            }
            if (!Version.TryParse(file, out Version? foundVersion))
            {
                // Text that isn't a version with at least major and minor parts, such as "3",
                // becomes 0.0.
                foundVersion = new Version("0.0");
            }
            return foundVersion;
        }


    }
}
