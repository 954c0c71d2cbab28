/*
 * Implements IClock with the machine's local time from DateTime.Now.
 */
namespace JalbeTra.LabelEngine.Core;

public sealed class SystemClock : IClock
{
    public DateTime Now => DateTime.Now;
}
