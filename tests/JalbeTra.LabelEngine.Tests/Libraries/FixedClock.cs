using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Tests.Libraries;

/// <summary>A clock fixed at one instant, so payloads and fields that use "now" can be checked.</summary>
public sealed class FixedClock(DateTime now) : IClock
{
    public DateTime Now { get; } = now;
}
