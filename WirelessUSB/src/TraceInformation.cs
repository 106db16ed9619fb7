/*
 * Carries one line of trace text and the port it came from, as the payload of trace events.
 */
namespace WirelessUSB
{
    public class TraceInformation
    {
        public TraceInformation(string newTrace, USBConnectedDevice availableCOMPort)
        {
            Trace = newTrace;
            COMPort = availableCOMPort;
        }

        public string Trace { get; set; }
        public USBConnectedDevice COMPort { get; set; }
    }
}
