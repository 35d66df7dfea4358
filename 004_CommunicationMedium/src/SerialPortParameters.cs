/*
 * Plain holder for the settings that CreateSerialPort applies each time it builds a SerialPort.
 */
namespace Communication.Medium
{
    using System.IO.Ports;

    internal struct SerialPortParameters
    {
        public string PortName;
        public int BaudRate;
        public int DataBits;
        public Parity Parity;
        public StopBits StopBits;
        public int WriteBufferSize;
        public int WriteTimeout;
    }
}
