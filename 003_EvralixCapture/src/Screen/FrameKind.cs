namespace Evralix.Capture.Screen;

/// <summary>What one frame shows.</summary>
public enum FrameKind { Normal, Black, Blank, Garbage, ColourSuspect, LoadingLike, DarkScene }

/// <summary>The verdict on a stream of frames.</summary>
public enum HealthKind { Unknown, NoFrames, Healthy, Black, Garbage, Frozen, DarkOrLoading }
