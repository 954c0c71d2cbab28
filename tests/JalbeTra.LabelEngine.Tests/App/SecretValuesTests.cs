using System.Text.Json;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Tests.App;

/// <summary>
/// SecretValues.Protector is process-wide, so these run in the collection whose tests save and load
/// settings.
/// </summary>
[Collection(SettingsDirectoryCollection.Name)]
public sealed class SecretValuesTests
{
    /// <summary>Reverses the text: enough to tell a protected value from its plaintext.</summary>
    private sealed class ReversingProtector : ISecretProtector
    {
        public string Protect(string plaintext) => new(plaintext.Reverse().ToArray());
        public string Unprotect(string protectedValue) =>
            protectedValue.StartsWith('!') ? throw new FormatException() : new(protectedValue.Reverse().ToArray());
    }

    [Fact]
    public void ApiKeyIsSavedEncryptedAndReadBackWhilePlaintextAndUndecryptableValuesAreFlagged()
    {
        SecretValues.Protector = new ReversingProtector();
        try
        {
            var json = JsonSerializer.Serialize(new ApiListenerSettings { ApiKey = "abc" });
            Assert.Contains("\"enc:v1:cba\"", json);
            Assert.Equal("abc", JsonSerializer.Deserialize<ApiListenerSettings>(json)!.ApiKey);

            SecretValues.PlaintextSecretsSeen = SecretValues.UndecryptableSecretsSeen = false;
            Assert.Equal("plain", SecretValues.Read("plain"));
            Assert.Equal("", SecretValues.Read("enc:v1:!bad"));
            Assert.True(SecretValues.PlaintextSecretsSeen && SecretValues.UndecryptableSecretsSeen);

            SecretValues.Protector = null;
            Assert.Throws<InvalidOperationException>(() => SecretValues.Read("enc:v1:cba"));
        }
        finally
        {
            SecretValues.Protector = null;
        }
    }
}
