/*
 * Encrypts and decrypts secret setting values as they pass through System.Text.Json. The
 * converters hand each string to SecretValues, which marks protected values with the enc:v1:
 * prefix and delegates to a process-wide ISecretProtector. That protector must be assigned before
 * any prefixed value is read. Reading also raises flags for plaintext secrets and for secrets that
 * fail to decrypt, which the app can check after loading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalbeTra.LabelEngine.Core;

/// <summary>Encrypts sensitive settings at the persistence boundary only.</summary>
public interface ISecretProtector
{
    string Protect(string plaintext);
    string Unprotect(string protectedValue);
}

/// <summary>Static accessor used by Core serialization converters. Set once at app startup.</summary>
public static class SecretValues
{
    public const string Prefix = "enc:v1:";
    /// <summary>
    /// While this is null, Write returns values unchanged, so secrets are saved as plaintext.
    /// </summary>
    public static ISecretProtector? Protector { get; set; }

    /// <summary>Set when any persisted secret is not encrypted yet (shown as one banner by the app).</summary>
    public static bool PlaintextSecretsSeen { get; set; }

    /// <summary>Set when an encrypted secret cannot be decrypted by this profile/key.</summary>
    public static bool UndecryptableSecretsSeen { get; set; }

    public static string? Read(string? value)
    {
        // Null and empty values pass through without setting either flag.
        if (string.IsNullOrEmpty(value)) return value;
        // A value without the prefix is returned as written and marks plaintext as seen.
        if (!value.StartsWith(Prefix, StringComparison.Ordinal)) { PlaintextSecretsSeen = true; return value; }
        if (Protector is null)
            throw new InvalidOperationException("An encrypted setting was read before SecretProtection was registered for this process.");
        // Example: "enc:v1:abc" is passed to Unprotect as "abc"; any failure yields "" so the load
        // continues.
        try { return Protector.Unprotect(value[Prefix.Length..]); }
        catch (Exception) { UndecryptableSecretsSeen = true; return ""; }
    }

    public static string? Write(string? value) =>
        string.IsNullOrEmpty(value) || Protector is null
            ? value
            : Prefix + Protector.Protect(value);
}

public sealed class SecretStringConverter : JsonConverter<string?>
{
    /// <summary>
    /// HandleNull lets Read see a JSON null and Write receive a null value, so both map to null.
    /// </summary>
    public override bool HandleNull => true;
    public override string? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        SecretValues.Read(reader.TokenType == JsonTokenType.Null ? null : reader.GetString());

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        var protectedValue = SecretValues.Write(value);
        if (protectedValue is null) writer.WriteNullValue();
        else writer.WriteStringValue(protectedValue);
    }
}

public sealed class SecretDictionaryConverter : JsonConverter<Dictionary<string, string>>
{
    public override Dictionary<string, string> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A JSON null gives an empty case-insensitive dictionary rather than null.
        if (reader.TokenType == JsonTokenType.Null) return values;
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected an object.");

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) break;
            // Each loop iteration reads a property name, then advances the reader to its value.
            var key = reader.GetString()!;
            reader.Read();
            values[key] = SecretValues.Read(reader.TokenType == JsonTokenType.Null ? null : reader.GetString())!;
        }

        return values;
    }

    public override void Write(
        Utf8JsonWriter writer,
        Dictionary<string, string> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (key, item) in value)
        {
            // Each value is protected on its own, while the keys are written as plaintext.
            var protectedValue = SecretValues.Write(item);
            if (protectedValue is null) writer.WriteNull(key);
            else writer.WriteString(key, protectedValue);
        }

        writer.WriteEndObject();
    }
}
