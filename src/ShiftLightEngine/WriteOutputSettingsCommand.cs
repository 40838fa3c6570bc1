/*
 * Sends the output settings with command 0x2B in the layout ReadOutputSettingsCommand reads. It
 * holds status, the RPM limits and then the MPH limits as counter ticks from the given
 * Configuration, and then the RPM and MPH condition bytes.
 */
using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Writes the output settings block in the order that ReadOutputSettingsCommand reads it.
    /// </summary>
    internal class WriteOutputSettingsCommand : Command
    {
        private OutputSettings settings;
        private Configuration configuration;

        public WriteOutputSettingsCommand(OutputSettings settings, Configuration configuration)
            : base(0x2B)
        {
            this.settings = new OutputSettings(settings);
            this.configuration = configuration;
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            request.Write(settings.status);
            for (int i = 0; i < OutputSettings.Count; i++)
            {
                request.Write(configuration.GetCounterTicksByRpm(settings.rpmLimits[i]));
            }
            for (int i = 0; i < OutputSettings.Count; i++)
            {
                // MPH limits use the MPH tick conversion, matching GetMphByCounterTicks on the
                // reading side.
                request.Write(configuration.GetCounterTicksByMph(settings.mphLimits[i]));
            }
            for (int i = 0; i < OutputSettings.Count; i++)
            {
                // Conditions go out as single bytes, as the reader casts them back from ReadByte.
                request.Write((byte)settings.rpmLimitConditions[i]);
            }
            for (int i = 0; i < OutputSettings.Count; i++)
            {
                request.Write((byte)settings.mphLimitConditions[i]);
            }
        }
    }
}
