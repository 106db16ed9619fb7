/*
 * Contract for getting a valid license key, counting a use of a key, and updating a key's metadata
 * from lists of pending and completed pack names.
 */
using System.Collections.Generic;

namespace WirelessUSB {
  public interface ILicenseHandler {
    string GetValidLicense(out string errorMessage, List<string> pendingPacks, List<string> completedPacks);
    string IncrementLicenseUse(string licenseKey);
    string UpdateMetadata(string licenseKey, List<string> Pending, List<string> Completed);
  }
}
