/*
 * Adapts the stored license list and the Keygen API to the license-handler interface that the
 * connection manager takes. Selection reads licenses fresh through Licenses.GetLicenseDetails,
 * picks the first usable one and merges pack hashes into its pending and completed lists. Counting
 * a use and replacing metadata go straight to Keygen with a key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using WirelessUSB;
using PowerTools.Providers;
using KeygenAPI;
using System.Collections.Generic;

namespace PowerTools
{
    class LicenseHandler: ILicenseHandler
    {
        public string IncrementLicenseUse(string licenseKey)
        {
            return Keygen.IncrementLicenseUses(licenseKey);
        }
        /// <summary>
        /// Returns the ID of the first valid, unsuspended license that has uses left, or an empty
        /// string. In that case errorMessage describes the last license checked, and it stays empty
        /// when no licenses are known.
        /// </summary>
        public string GetValidLicense(out string errorMessage, List<string>? pendingPacks = null, List<string>? completedPacks = null)
        {
            var licenses = Licenses.GetLicenseDetails();
            errorMessage = string.Empty;
            foreach (var license in licenses)
            {
                if (license.Valid && !license.Suspended)
                {
                    if (license.Uses < license.MaxUses)
                    {
                        // For example, 3 uses of a 5-use license gives "Have used 3 of 5 uses",
                        // and this license is returned.
                        errorMessage = $"Have used {license.Uses} of {license.MaxUses} uses";

                        if(pendingPacks != null)
                        {
                            // Hashes already present are skipped, so repeated calls add no
                            // duplicates.
                            foreach (string md5 in pendingPacks)
                            {
                                if (!license.Pending.Contains(md5))
                                {
                                    license.Pending.Add(md5);
                                }
                            }
                        }

                        if (completedPacks != null)
                        {
                            foreach (string md5 in completedPacks)
                            {
                                if (!license.Completed.Contains(md5))
                                {
                                    license.Completed.Add(md5);
                                }
                            }
                        }
                        return license.ID;
                    }
                    else
                    {
                        errorMessage = $"License has reached maximum uses";
                    }
                }
                else
                {
                    errorMessage = $"License is not valid";
                }
            }
            return string.Empty;
        }
        public string UpdateMetadata(string licenseKey, List<string> Pending, List<string> Completed)
        {
            return Keygen.ReplaceLicenseMetadata(licenseKey, Pending, Completed);
        }
    }
}
