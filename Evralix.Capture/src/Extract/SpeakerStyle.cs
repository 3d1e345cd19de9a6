namespace Evralix.Capture.Extract;

/// <summary>How a chat line names its speaker.</summary>
public enum SpeakerStyle { Auto, Angle, Bracket, Colon, Header, Bubble }
