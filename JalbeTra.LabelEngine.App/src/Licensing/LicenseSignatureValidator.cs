using System.Security.Cryptography;
using System.Text.Json;

namespace JalbeTra.LabelEngine.App.Licensing;

public static class LicenseSignatureValidator
{
    /// <summary>
    /// ECDSA P-256 public key, DER-encoded SubjectPublicKeyInfo, Base64.
    ///
    /// Paired with the private key held by the Cloudflare licensing backend -- the
    /// desktop app never touches it. Do not swap one without the other - mismatched
    /// keys fail every previously issued license / every future one signed with the
    /// "wrong" key.
    /// </summary>
    private const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9ShG7wCGHGG80CHQ3rW5MyvwHcx6zx5pV9u1/S5RwGHIdhzAvbq0rFPK97lCRl6zxXpXAbGK9fUsI2pz10VX+Q==";

    /// <summary>
    /// Verifies the envelope's signature and parses the signed payload's entitlement, with
    /// no installation-identity or expiry validation applied on top.
    ///
    /// Installation identity and expiry are the caller's policy decisions - this is what
    /// LicenseService's own validation applies those checks on top of. A still-expired but
    /// correctly-signed envelope parses fine here.
    /// </summary>
    public static bool TryVerifyAndParse(LicenseEnvelope envelope, out LicenseEntitlement? entitlement, out LicenseValidationResult failureReason)
    {
        entitlement = null;

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            // Malformed Base64 in either field is reported as Corrupt rather than as
            // InvalidSignature.
            payloadBytes = Convert.FromBase64String(envelope.Payload);
            signatureBytes = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException)
        {
            failureReason = LicenseValidationResult.Corrupt;
            return false;
        }

        using var ecdsa = ECDsa.Create();
        // The key is parsed again on every call; ECDsa is disposed when the method ends.
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);

        // The signature is checked over the raw decoded payload bytes with SHA-256, so any
        // re-encoding of the JSON breaks verification.
        if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
        {
            failureReason = LicenseValidationResult.InvalidSignature;
            return false;
        }

        try
        {
            // Parsed only after the signature passes, so unsigned content is never deserialized.
            entitlement = JsonSerializer.Deserialize<LicenseEntitlement>(payloadBytes, LicenseJson.Options);
        }
        catch (JsonException)
        {
            failureReason = LicenseValidationResult.Corrupt;
            return false;
        }

        // A JSON null payload that is correctly signed still fails as Corrupt.
        if (entitlement is null)
        {
            failureReason = LicenseValidationResult.Corrupt;
            return false;
        }

        failureReason = LicenseValidationResult.Valid;
        return true;
    }
}
