// Replacement for the Spyder client library's drawing data, with only what Preset Recall reads;
// it is not the maker's library.
using System.Collections.Generic;

namespace Spyder.Client.Net.DrawingData
{
    /// <summary>
    /// A snapshot of the server's drawing state.
    /// </summary>
    public class DrawingData
    {
        public Dictionary<int, DrawingKeyFrame> DrawingKeyFrames { get; } = new Dictionary<int, DrawingKeyFrame>();
    }

    /// <summary>
    /// The script and cue that last ran on a key frame; LastScript is -1 when none ran.
    /// </summary>
    public class DrawingKeyFrame
    {
        public int LastScript { get; set; }
        public int LastCue { get; set; }
    }
}
