/*
 * Supplies the current time so that payload and field resolvers read it from one injected source.
 */
namespace JalbeTra.LabelEngine.Core;

public interface IClock
{
    DateTime Now { get; }
}
