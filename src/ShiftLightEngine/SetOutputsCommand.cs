using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Sends the outputs as one byte, bit i set when output i is on.
    /// </summary>
    internal class SetOutputsCommand : Command
    {
        private byte outputs;

        public SetOutputsCommand(bool[] outputStatus)
            : base(0x17)
        {
            for (int i = 0; i < outputStatus.Length; i++)
            {
                if (outputStatus[i])
                {
                    outputs |= (byte)(1 << i);
                }
            }
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            request.Write(outputs);
        }
    }
}
