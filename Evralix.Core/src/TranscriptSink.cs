namespace Evralix.Core;

/// <summary>Takes transcript lines from sources other than the screen (voice) into the monitoring loop's transcript.</summary>
public interface ITranscriptSink
{
    void Publish(TranscriptLine line);
}
