/*
 * Kinds of player-list change, and the audio file types a project can hold.
 */
namespace MPPlayer.BL {
    public enum DeviceStatus {
        Added,
        Removed
    }

    public enum ProjectType {
        MP3,
        WMA,
        WAV
    }
}
