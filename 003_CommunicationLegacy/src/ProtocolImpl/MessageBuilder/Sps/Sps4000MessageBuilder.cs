/*
 * Builds messages for the SPS 4000 controller with the shared base builder and differs from it
 * only in which commands it reports as supported.
 */
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;

namespace Communication.Legacy.ProtocolImpl.MessageBuilder.Sps
{
    internal class Sps4000MessageBuilder : AbstractMessageBuilder
    {
        public override bool IsCommandSupported(MessageBuilderDefs.CommandId cmd)
        {
            // Six commands are refused whatever the firmware version; every other command id is
            // supported, with no version check.
            return cmd switch
            {
                MessageBuilderDefs.CommandId.ExternalSubCommandAckError => false,
                MessageBuilderDefs.CommandId.SetHeatingTime => false,
                MessageBuilderDefs.CommandId.GetErrorsNew => false,
                MessageBuilderDefs.CommandId.SetBoilerConfiguration => false,
                MessageBuilderDefs.CommandId.GetInternalCounter => false,
                MessageBuilderDefs.CommandId.ResetToDefaultValues => false,
                _ => true
            };
        }
    }
}
