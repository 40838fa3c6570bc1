/*
 * Asks the unit for its configuration block with command 0x20 and builds a fresh Configuration
 * from the reply. Fields are read in the layout WriteConfigurationCommand writes, little-endian as
 * BinaryReader reads them: the floats first, then two 16-bit limits, then one byte for each of the
 * two enums.
 */
using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Reads the configuration block: gearRatios[6], tireDiameter, the four scaling factors,
    /// rpmOffLimit, mphOffLimit, transmissionType and speedSignal.
    /// </summary>
    internal class ReadConfigurationCommand : Command
    {
        public Configuration configuration;

        public ReadConfigurationCommand()
            : base(0x20)
        {
        }

        /// <summary>
        /// 51 is the echoed command byte plus 50 data bytes: six four-byte gear ratios, five more
        /// floats, two 16-bit limits and two single bytes.
        /// </summary>
        protected override uint ReplyLength
        {
            get { return 51; }
        }

        protected override void ReadReply(BinaryReader reply)
        {
            configuration = new Configuration();
            for (int i = 0; i < Settings.MaxGearPosition; i++)
            {
                configuration.gearRatios[i] = reply.ReadSingle();
            }
            configuration.tireDiameter = reply.ReadSingle();
            configuration.rpmScalingFactorA = reply.ReadSingle();
            configuration.rpmScalingFactorB = reply.ReadSingle();
            configuration.mphScalingFactorA = reply.ReadSingle();
            configuration.mphScalingFactorB = reply.ReadSingle();
            configuration.rpmOffLimit = reply.ReadUInt16();
            configuration.mphOffLimit = reply.ReadUInt16();
            configuration.transmissionType = (Configuration.TransmissionType)reply.ReadByte();
            configuration.speedSignal = (Configuration.SpeedSignal)reply.ReadByte();
        }
    }
}
