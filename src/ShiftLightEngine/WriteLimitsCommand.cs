/*
 * Sends the limits block with command 0x23 in the layout ReadLimitsCommand reads. It holds
 * redline, no-gear alarm and warning, then an alarm and warning pair per gear, each turned into
 * counter ticks by the given Configuration.
 */
using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Writes the limits block in the order that ReadLimitsCommand reads it, as counter ticks
    /// made with the configuration.
    /// </summary>
    internal class WriteLimitsCommand : Command
    {
        private Limits limits;
        private Configuration configuration;

        public WriteLimitsCommand(Limits limits, Configuration configuration)
            : base(0x23)
        {
            this.limits = new Limits(limits);
            // The configuration is kept as given and used only when Execute writes the arguments,
            // so its scaling at send time decides the ticks.
            this.configuration = configuration;
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            request.Write(configuration.GetCounterTicksByRpm(limits.redLine));
            request.Write(configuration.GetCounterTicksByRpm(limits.alarmOnNg));
            request.Write(configuration.GetCounterTicksByRpm(limits.warningOnNg));
            for (int i = 0; i < Settings.MaxGearPosition; i++)
            {
                request.Write(configuration.GetCounterTicksByRpm(limits.limitsOnGear[i].alarmOn));
                request.Write(configuration.GetCounterTicksByRpm(limits.limitsOnGear[i].warningOn));
            }
        }
    }
}
