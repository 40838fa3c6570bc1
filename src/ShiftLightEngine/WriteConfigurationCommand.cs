/*
 * Sends the configuration with command 0x21, field by field in the layout ReadConfigurationCommand
 * reads back. No reply is read, since ReplyLength stays 0.
 */
using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Writes the configuration block in the order that ReadConfigurationCommand reads it.
    /// </summary>
    internal class WriteConfigurationCommand : Command
    {
        private Configuration configuration;

        public WriteConfigurationCommand(Configuration configuration)
            : base(0x21)
        {
            this.configuration = new Configuration(configuration);
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            for (int i = 0; i < Settings.MaxGearPosition; i++)
            {
                request.Write(configuration.gearRatios[i]);
            }
            request.Write(configuration.tireDiameter);
            request.Write(configuration.rpmScalingFactorA);
            request.Write(configuration.rpmScalingFactorB);
            request.Write(configuration.mphScalingFactorA);
            request.Write(configuration.mphScalingFactorB);
            request.Write(configuration.rpmOffLimit);
            request.Write(configuration.mphOffLimit);
            // The enums go out as one byte each, matching the ReadByte calls on the reading side.
            request.Write((byte)configuration.transmissionType);
            request.Write((byte)configuration.speedSignal);
        }
    }
}
