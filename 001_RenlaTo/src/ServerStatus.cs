/*
 * Declares the server statuses the launcher can show.
 */
namespace RenlaTo {
    /// <summary>
    /// Represents the server online/offline status
    /// </summary>
    public enum ServerStatus {
        /// <summary>
        /// Being first, this is zero, the enum's default.
        /// </summary>
        Checking,
        Online,
        Offline
    }
}
