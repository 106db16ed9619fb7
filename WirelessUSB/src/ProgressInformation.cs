/*
 * Carries a progress percentage and the port it belongs to, as the payload of the UpdatedProgress
 * event.
 */
namespace WirelessUSB
{
    public class ProgressInformation
    {
        private USBConnectedDevice ComPort;

        public ProgressInformation(int progress, USBConnectedDevice comPort)
        {
            Progress = progress;
            ComPort = comPort;
        }

        public double Progress { get; set; }
        public string ProgressText { set { } }
    }
}
