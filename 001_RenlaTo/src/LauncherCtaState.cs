/*
 * Declares the states the launcher's main button can show.
 */
namespace RenlaTo {
    /// <summary>
    /// Represents the state of the launcher's call to action button
    /// </summary>
    public enum LauncherCtaState {
        /// <summary>
        /// Being first, this is zero, the enum's default.
        /// </summary>
        Checking,
        NeedsUpdate,
        Updating,
        Ready
    }
}
