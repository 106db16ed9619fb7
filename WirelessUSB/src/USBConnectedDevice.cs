namespace WirelessUSB
{
    /// <summary>
    /// The serial port a beltpack is attached to, e.g. 5 for COM5.
    /// </summary>
    public class USBConnectedDevice
    {
        public USBConnectedDevice(int portNumber)
        {
            PortNumber = portNumber;
        }

        public int PortNumber { get; set; }

        public override string ToString()
        {
            return $"COM{PortNumber}";
        }
    }
}
