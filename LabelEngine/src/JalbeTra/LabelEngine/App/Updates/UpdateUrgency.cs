/*
 * Marks an update as either optional or required, with no level in between.
 */
namespace JalbeTra.LabelEngine.App.Updates;

public enum UpdateUrgency
{
    Optional,
    Required
}
