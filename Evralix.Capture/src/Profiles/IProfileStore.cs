namespace Evralix.Capture.Profiles;

/// <summary>The live profile set; the cloud's profile push reaches it through its one Update method.</summary>
public interface IProfileStore
{
    bool Update(int version, string json);
}

/// <summary>The root of a profile document.</summary>
public sealed class ProfileSet
{
    public List<AppProfile> Profiles { get; set; } = new();
}
