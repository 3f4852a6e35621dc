namespace DeidaraMod
{
    // One gesture over the base clips, as CharVisual.PlayGesture plays it. Frames are at 30 per
    // second into `clip`; times are in seconds.
    public sealed class Gesture
    {
        public string clip;
        // startF to endF plays over playSeconds, with hitF landing at hitFrac of it; then on to
        // tailF over tailSeconds.
        public float startF, endF, hitF, hitFrac, playSeconds, tailF, tailSeconds;
        // The whole gesture lasts duration, faded in and out over these.
        public float duration, fadeIn, fadeOut;
        // Takes the whole body while the character stands still.
        public bool fullBodyWhenStill;
        // The legs follow the gesture from legsFrom to legsUntil seconds into it.
        public float legsFrom, legsUntil;
    }
}
