namespace ShiftLightEngine
{
    /// <summary>
    /// This enum provides the list of states
    /// the application can be in
    /// </summary>
    public enum State
    {
        DISCONNECTED,
        ENTERING_BOOT,
        BOOT,
        ENTERING_NORMAL,
        NORMAL,
        COLOR_MODE,
        OUTPUT_MODE
    }

    /// <summary>
    /// This class provides the static settings used by other
    /// classes within this layer
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Upper bound for gear positions: the gears that limits and gear ratios are kept for.
        /// </summary>
        public const int MaxGearPosition = 6;
        public const bool IsBoardSimulated = false;
        public const bool DumpProtocol = false;
    }
}
