namespace Evralix.Pipeline.Typing;

/// <summary>One typed line of a planned segment: an <see cref="Core.AnalyzeLine"/> before it is numbered.</summary>
public sealed record PlannedLine(long T, string Who, string Src, string Text, string[]? Tags, string? Id, bool? Ctx, bool? Child, string? App);

public static class KeyBaseline
{
    /// <summary>The spelling of a process name that typing notes are keyed by: file name without extension, lower-cased.</summary>
    public static string Norm(string process) => Path.GetFileNameWithoutExtension(process ?? "").ToLowerInvariant();
}

public static class TypingStores
{
    /// <summary>Deletes the typed-input stores (typed-text and tamper buffers) kept under <c>typing</c> in the data folder.</summary>
    public static void DeleteAll(string dataDir)
    {
        var dir = Path.Combine(dataDir, "typing");
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
