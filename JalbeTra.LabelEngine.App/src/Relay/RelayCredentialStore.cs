/*
 * Persists this installation's pairing credential as JSON at AppPaths.RelayAgentCredentialPath.
 * Save encrypts the token with DPAPI and stores it as base64, and Load reverses both steps. Load
 * returns null only when the file is absent; a corrupt file or an undecryptable token throws
 * instead.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalbeTra.LabelEngine.App.Relay;

/// <summary>
/// The credential a successful pairing returns.
/// </summary>
public sealed record RelayAgentCredential(
#pragma warning disable CS1591 // documented once on the class, positionally
    string BaseUrl,
    Guid AgentId,
    Guid ProductLicenseId,
    string AgentToken,
    DateTime PairedAtUtc
#pragma warning restore CS1591
);

/// <summary>
/// Save, load, or delete this installation's RELAY pairing credential. The agent token is protected with DPAPI
/// (machine scope) before it is written to disk.
/// </summary>
public static class RelayCredentialStore
{
    /// <summary>
    /// Protect and Unprotect must receive the same bytes, so changing this makes every saved
    /// credential unreadable and forces re-pairing.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalbeTra.LabelEngine.RelayAgent.v1");

    /// <summary>
    /// On-disk shape; unlike the record, it holds the token only in protected, base64-encoded form.
    /// </summary>
    private sealed class StoredCredential
    {
        public string BaseUrl { get; set; } = "";
        public Guid AgentId { get; set; }
        public Guid ProductLicenseId { get; set; }
        public string ProtectedAgentToken { get; set; } = "";
        public DateTime PairedAtUtc { get; set; }
    }

    public static RelayAgentCredential? Load()
    {
        var path = AppPaths.RelayAgentCredentialPath;

        if (!File.Exists(path))
        {
            return null;
        }

        // A file containing the JSON literal null deserializes to null and is turned into this
        // exception; malformed JSON throws from Deserialize itself.
        StoredCredential stored = JsonSerializer.Deserialize<StoredCredential>(File.ReadAllText(path)) ??
                                  throw new InvalidDataException("relay-agent.json is empty.");

        var protectedBytes = Convert.FromBase64String(stored.ProtectedAgentToken);
        // With LocalMachine scope, any account on this machine can decrypt it, but a file copied
        // to another machine fails here with CryptographicException.
        var tokenBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);

        return new RelayAgentCredential(
            stored.BaseUrl,
            stored.AgentId,
            stored.ProductLicenseId,
            Encoding.UTF8.GetString(tokenBytes),
            stored.PairedAtUtc
        );
    }

    /// <summary>Writes the credential to relay-agent.json with the agent token protected.</summary>
    public static void Save(RelayAgentCredential credential)
    {
        var tokenBytes = Encoding.UTF8.GetBytes(credential.AgentToken);
        var protectedBytes = ProtectedData.Protect(tokenBytes, Entropy, DataProtectionScope.LocalMachine);

        var stored = new StoredCredential
        {
            BaseUrl = credential.BaseUrl,
            AgentId = credential.AgentId,
            ProductLicenseId = credential.ProductLicenseId,
            ProtectedAgentToken = Convert.ToBase64String(protectedBytes),
            PairedAtUtc = credential.PairedAtUtc
        };

        // Ensures the settings folder exists before the first write on a fresh install.
        Directory.CreateDirectory(AppPaths.SettingsDirectory);
        AtomicFileWriter.WriteAllText(AppPaths.RelayAgentCredentialPath, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Deletes relay-agent.json if it exists.</summary>
    public static void Delete()
    {
        // Deleting when no file exists is a no-op, so calling this repeatedly is harmless.
        if (File.Exists(AppPaths.RelayAgentCredentialPath))
        {
            File.Delete(AppPaths.RelayAgentCredentialPath);
        }
    }
}
