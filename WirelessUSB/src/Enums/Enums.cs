/*
 * Named value sets for beltpack connection and activity, wireless device kind, firmware update
 * outcome, and CSR commands and states. Each is an int enum numbered from 0 in declared order, so
 * its first member is the default value.
 */
namespace WirelessUSB.Enums {
  public enum BeltpackConnectionState { Unknown, Connecting, Connected, Disconnecting, Disconnected }
  public enum BeltpackActivity { NoActivity, WaitingForUser, ActivelyWorking }
  public enum WirelessDeviceType { Unknown, PP, RFP }
  public enum WirelessUpdateStatus { Unknown, Ready, Updating, Complete, Failed, UpToDate, Aborted }
  public enum CSRCommand { GetVersion, GetCSR, ChipFirmware, BTEnable, BTDisable, MainFirmware, GetRfID, CombinedFirmware }
  public enum CSRStates { CSR_STATE_INIT, CSR_STATE_QUERY, CSR_STATE_IDLE, CSR_STATE_ERROR, CSR_STATE_UPGRADE_PENDING, CSR_STATE_UPGRADE_IN_PROGRESS, CSR_STATE_REBOOT, CSR_STATE_OFF, CSR_STATE_FORCED, CSR_STATE_UNKNOWN, NOT_PRESENT }
  /// <summary>
  /// Holds one follow-up action at a time; the members are not flags and cannot be combined.
  /// </summary>
  public enum NextStep { NoneRequired, RebootRequired, FWUpgradeRequired, BTUpgradeRequired, BTEnableRequired, LicenseRequired, AddAdditionalDataToFirmware }
}
