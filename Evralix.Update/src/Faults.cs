namespace Evralix.Update;

/// <summary>
/// Shared instance whose At does nothing, so no fault point throws.
/// </summary>
public sealed class NoFaults : IFaults
{
    public static readonly NoFaults Instance = new();
    public void At(string point) { /* no-op — production แน่นอน */ }
}

/// <summary>
/// exception แบบ "จำลอง crash mid-point" — testing fault injection.
/// เลือก type เฉพาะเพื่อให้ test match ได้แม่น
/// </summary>
public sealed class SimulatedCrash(string point) : Exception("simulated crash at " + point);
