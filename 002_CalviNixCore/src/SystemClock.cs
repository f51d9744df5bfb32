/*
 * Clock that reports the current system time in UTC.
 */
namespace CalviNix.Core;

public sealed class SystemClock : IClock
{
    public DateTimeOffset Now => DateTimeOffset.UtcNow;
}
