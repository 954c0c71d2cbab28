/*
 * Checks license handling when no license file exists, and with envelopes whose payload or
 * signature cannot be accepted. The signature validator is called directly, so the second test
 * touches no file.
 */
using System.Text;
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.App.Licensing;

namespace JalbeTra.LabelEngine.Tests.App;

[Collection(SettingsDirectoryCollection.Name)]
public sealed class LicensingTests
{
    [Fact]
    public async Task WithoutLicenseNothingIsEnabledAndNothingIsRefreshed()
    {
        // This test expects the settings directory to hold no license file when it starts.
        Assert.False(File.Exists(AppPaths.LicensePath));
        var service = new LicenseService();
        service.Initialize();

        Assert.Equal(LicenseValidationResult.NoLicense, service.Status.Result);
        Assert.False(service.Status.IsValid);
        Assert.False(service.HasFeature("Automation"));
        // Even a forced refresh reports NotDue when no license is present.
        Assert.Equal(LicenseRefreshOutcome.NotDue, await service.RefreshAsync(force: true));
    }

    [Theory]
    [InlineData("eyJQcm9kdWN0Q29kZSI6IkxhYmVsRW5naW5lIn0=", LicenseValidationResult.InvalidSignature)]
    [InlineData("not base64!", LicenseValidationResult.Corrupt)]
    public void TamperedEnvelopeIsRefused(string payload, LicenseValidationResult expected)
    {
        var envelope = new LicenseEnvelope { Payload = payload, Signature = Convert.ToBase64String(new byte[64]) };

        Assert.False(LicenseSignatureValidator.TryVerifyAndParse(envelope, out var entitlement, out var reason));
        Assert.Null(entitlement);
        Assert.Equal(expected, reason);
    }
}
