namespace ShiftLightEngine
{
    /// <summary>
    /// This enum provides the list of states the board can be in
    /// </summary>
    public enum BoardState
    {
        /// <summary>
        /// BOARD_DISCONNECTED is also what a failed board query is reported as by
        /// ConnectivityControl.
        /// </summary>
        BOARD_DISCONNECTED,
        BOARD_NORMAL,
        BOARD_BOOT
    }

    /// <summary>
    /// Delegate for getting synchronized with board values
    /// </summary>
    /// <param name="boardSync"></param>
    public delegate void BoardSyncDelegate(bool boardSync);
    /// <summary>
    /// Export data delegate
    /// </summary>
    /// <returns></returns>
    public delegate bool ExportChangedDataDelegate();
    /// <summary>
    /// Get current settings delegate
    /// </summary>
    public delegate void GetCurrentDataDelegate();
    /// <summary>
    /// Import data delegate
    /// </summary>
    /// <returns></returns>
    public delegate bool ImportDataDelegate();
    /// <summary>
    /// Report error delegate
    /// </summary>
    /// <param name="error"></param>
    /// <param name="description"></param>
    public delegate void ReportErrorDelegate(ShiftlightError error, string description);
    /// <summary>
    /// Save data delegate
    /// </summary>
    /// <returns></returns>
    public delegate bool SaveChangedDataDelegate();

    /// <summary>
    /// Errors that could occur
    /// </summary>
    public enum ShiftlightError
    {
        /// <summary>
        /// Raised when export of changed data to the board does not succeed.
        /// </summary>
        ExportFailed,
        InvalidData
    }
}
