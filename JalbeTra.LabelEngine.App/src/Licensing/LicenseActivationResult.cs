/*
 * Holds an activation outcome and optional error message; Success is one shared instance with no
 * message, while Failed builds a new result each call.
 */
namespace JalbeTra.LabelEngine.App.Licensing;

public sealed class LicenseActivationResult
{
    public static LicenseActivationResult Success { get; } = new() { Outcome = LicenseActivationOutcome.Success };

    public required LicenseActivationOutcome Outcome { get; init; }
    public string? ErrorMessage { get; init; }

    public static LicenseActivationResult Failed(LicenseActivationOutcome outcome, string message) =>
        new() { Outcome = outcome, ErrorMessage = message };
}
