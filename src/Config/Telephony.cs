namespace PELDEBEX.Client.Config
{
    /// <summary>
    /// Telephony settings that the client program sets. The device names are matched exactly
    /// against the names of the engine's sound devices; null selects the default device.
    /// </summary>
    public static class Telephony
    {
        public static string RecordingDevice { get; set; }

        public static string PlaybackDevice { get; set; }
    }
}
