using Communication.Legacy.ProtocolImpl.MessageParser.Common;
using System.Collections.Generic;
using System.Linq;

namespace Communication.Legacy.ProtocolImpl.MessageParser {
    /// <summary>
    /// Represents a message frame i.e. the parsed message byte array received 
    /// from the boiler device.
    /// </summary>
    internal struct MessageFrame {
        /// <summary>
        /// One byte, so a frame holds at most 255 payload bytes.
        /// </summary>
        public byte PayloadLength;
        public MessageParserDefs.MessageId MessageId;
        public List<byte> Payload;
        public byte Crc;
    }
}
