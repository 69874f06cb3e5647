// Stand-in for Windows Media Center's SDK: the playback types that BoxeeLauncher uses.
namespace Microsoft.MediaCenter
{
    public class MediaCenterEnvironment
    {
        /// <summary>
        /// Null when nothing plays.
        /// </summary>
        public MediaExperience MediaExperience { get; set; }
    }

    public class MediaExperience
    {
        public MediaTransport Transport { get; set; }
    }

    public class MediaTransport
    {
        public float PlayRate { get; set; }
    }
}
