using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Reads the limits block: redLine, alarmOnNg, warningOnNg, then alarmOn and warningOn for
    /// gears 1 to 6, each as counter ticks that the configuration turns back into RPM.
    /// </summary>
    internal class ReadLimitsCommand : Command
    {
        private Configuration configuration;
        public Limits limits;

        public ReadLimitsCommand(Configuration configuration)
            : base(0x22)
        {
            this.configuration = configuration;
        }

        protected override uint ReplyLength
        {
            get { return 31; }
        }

        protected override void ReadReply(BinaryReader reply)
        {
            limits = new Limits();
            limits.redLine = configuration.GetRpmByCounterTicks(reply.ReadUInt16());
            limits.alarmOnNg = configuration.GetRpmByCounterTicks(reply.ReadUInt16());
            limits.warningOnNg = configuration.GetRpmByCounterTicks(reply.ReadUInt16());
            for (int i = 0; i < Settings.MaxGearPosition; i++)
            {
                limits.limitsOnGear[i].alarmOn = configuration.GetRpmByCounterTicks(reply.ReadUInt16());
                limits.limitsOnGear[i].warningOn = configuration.GetRpmByCounterTicks(reply.ReadUInt16());
            }
        }
    }
}
