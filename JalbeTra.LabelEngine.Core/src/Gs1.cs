/*
 * Holds the group separator byte and the row field keys that Build240_90_250 reads.
 */
namespace JalbeTra.LabelEngine.Core;

public static class Gs1
{
    public const byte GroupSeparator = 29;
    public const string FieldPartNumber = "PartNumber";
    public const string FieldColor = "Color";
    public const string FieldTimeStamp = "Timestamp";
}
