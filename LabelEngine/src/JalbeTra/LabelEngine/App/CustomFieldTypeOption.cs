/*
 * Pairs a custom field type with the label and description shown for it.
 */
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App;

public sealed class CustomFieldTypeOption
{
    public required CustomFieldType Value { get; init; }
    public required string Label { get; init; }
    public required string Description { get; init; }
}
