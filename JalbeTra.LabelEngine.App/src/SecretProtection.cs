/*
 * Register plugs a DPAPI-based protector into SecretValues.Protector.
 */
using System.Security.Cryptography;
using System.Text;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App;

public static class SecretProtection
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalbeTra.LabelEngine.Settings.v1");

    public static void Register()
    {
        SecretValues.Protector = new DpapiSecretProtector();
    }

    private sealed class DpapiSecretProtector : ISecretProtector
    {
        /// <summary>
        /// Encrypts the UTF-8 bytes with fixed extra entropy at machine scope, so any account on
        /// this machine can unprotect the value but another machine cannot; the result is Base64
        /// text.
        /// </summary>
        public string Protect(string plaintext)
        {
            return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy,
                DataProtectionScope.LocalMachine));
        }

        public string Unprotect(string protectedValue)
        {
            return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy,
                DataProtectionScope.LocalMachine));
        }
    }
}
