/*
 * Fixed float codes for the Media Center transport PlayRate property, grouped as stop, pause,
 * play, then three steps each of fast-forward, rewind and slow motion.
 */
namespace BoxeeLauncher
{    
    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/bb413458.aspx#play_rate_values
    /// </summary>
    public static class PlayRate
    {
        /// <summary>
        /// GoToMenu uses only this value, setting it to halt playback before it starts the external
        /// program.
        /// </summary>
        public const float Stop         = 0.0f;
        public const float Pause        = 1.0f;
        public const float Play         = 2.0f;
        public const float FastFoward1  = 3.0f;
        public const float FastFoward2  = 4.0f;
        public const float FastFoward3  = 5.0f;
        public const float Rewind1      = 6.0f;
        public const float Rewind2      = 7.0f;
        public const float Rewind3      = 8.0f;
        public const float SlowMotion1  = 9.0f;
        public const float SlowMotion2  = 10.0f;
        public const float SlowMotion3  = 11.0f;
    }
}
