using WirelessUSB.Enums;

namespace WirelessUSB.Processors
{
    /// <summary>
    /// One detected beltpack and the step it needs next. It has a programmer instance of its own,
    /// as one instance runs one command at a time.
    /// </summary>
    public class ConnectedBeltpack
    {
        public ConnectedBeltpack(USBConnectedDevice bpSerialPort)
        {
            BPSerialPort = bpSerialPort;
        }

        public USBConnectedDevice BPSerialPort { get; }
        public NextStep NextStep { get; set; }
        public ProcessCommunication ProcessCommunication { get; } = new ProcessCommunication();
        public string ID { get; set; }
    }
}
