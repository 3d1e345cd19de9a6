namespace Evralix.Capture.Screen;

/// <summary>What one frame shows.</summary>
public enum FrameKind { Normal, Black, Blank, Garbage, ColourSuspect, LoadingLike, DarkScene }

/// <summary>The verdict on a stream of frames.</summary>
public enum HealthKind { Unknown, NoFrames, Healthy, Black, Garbage, Frozen, DarkOrLoading }

/// <summary>SHQueryUserNotificationState's answer (QUNS_*).</summary>
public enum UserNotificationState
{
    NotPresent = 1, Busy = 2, RunningD3DFullScreen = 3, PresentationMode = 4, AcceptsNotifications = 5, QuietTime = 6, App = 7,
}
