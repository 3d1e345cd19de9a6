/*
 * Supplies the real current UTC time wherever an IClock is needed.
 */
namespace Evralix.Update;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
