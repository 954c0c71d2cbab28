/*
 * Holds the row field key from which QR and custom-field resolvers read the print timestamp.
 */
namespace JalbeTra.LabelEngine.Core;

public static class GeneratedFields
{
    public const string PrintDateTimeStamp = "_LabelEngine.PrintDateTimeStamp";
}
