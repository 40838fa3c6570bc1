/*
 * Reads the output settings block with command 0x2A into a fresh OutputSettings. The unit gives
 * RPM and MPH limits as counter ticks, and the Configuration passed in turns them back, so it must
 * hold the unit's current scaling for the numbers to make sense. Condition bytes are cast straight
 * to their enum.
 */
using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Reads the output settings block: status, rpmLimits[4] and mphLimits[4] as counter ticks
    /// that the configuration turns back, rpmLimitConditions[4] and mphLimitConditions[4].
    /// </summary>
    internal class ReadOutputSettingsCommand : Command
    {
        private Configuration configuration;
        public OutputSettings settings;

        public ReadOutputSettingsCommand(Configuration configuration)
            : base(0x2A)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// 26 is the command byte, the status byte, four 16-bit RPM limits, four 16-bit MPH limits,
        /// then eight condition bytes.
        /// </summary>
        protected override uint ReplyLength
        {
            get { return 26; }
        }

        protected override void ReadReply(BinaryReader reply)
        {
            settings = new OutputSettings();
            settings.status = reply.ReadBoolean();
            for (int i = 0; i < OutputSettings.Count; i++)
            {
                settings.rpmLimits[i] = configuration.GetRpmByCounterTicks(reply.ReadUInt16());
            }
            for (int i = 0; i < OutputSettings.Count; i++)
            {
                settings.mphLimits[i] = configuration.GetMphByCounterTicks(reply.ReadUInt16());
            }
            for (int i = 0; i < OutputSettings.Count; i++)
            {
                settings.rpmLimitConditions[i] = (OutputSettings.Condition)reply.ReadByte();
            }
            for (int i = 0; i < OutputSettings.Count; i++)
            {
                settings.mphLimitConditions[i] = (OutputSettings.Condition)reply.ReadByte();
            }
        }
    }
}
