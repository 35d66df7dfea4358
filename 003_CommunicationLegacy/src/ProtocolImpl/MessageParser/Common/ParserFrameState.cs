/*
 * Lists frame parsing stages in declared order: start bytes, mode, length, command, data, CRC.
 */
namespace Communication.Legacy.ProtocolImpl.MessageParser.Common
{
    internal enum ParserFrameState
    {
        StartWordByte1,
        StartWordByte2,
        Mode,
        PayloadLength,  // Aka 'Length'
        Message,        // Aka 'Command'
        Data,
        CRC
    }
}
