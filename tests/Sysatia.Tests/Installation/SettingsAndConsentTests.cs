/*
 * Tests a settings.json file and the consent store given its path. The appearance flag is saved
 * without disturbing other keys or leaving extra files. Unreadable settings read as false and are
 * never overwritten. The network port defaults when the file is absent and is range- and
 * schema-checked. An account port is taken from a complete preparation of the same application.
 * Consent to terms and consent to a certificate are tracked separately, and certificate removal
 * plans report whether they need confirmation or are resolved.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

public sealed class SettingsAndConsentTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("sysatia-settings-").FullName;
    private string Settings => Path.Combine(root, "settings.json");

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void AppearanceRoundTripKeepsTheOtherSettings()
    {
        File.WriteAllText(Settings, """{"SchemaVersion":1,"Revision":4,"Name":"Atelier","Port":50123,"Computers":[{"Name":"Salon"}]}""");

        // Only the appearance value changes; Port, Revision and a nested Computers name are read
        // back afterwards.
        AppearancePreference.Save(Settings, true);

        Assert.True(AppearancePreference.Read(Settings));
        Assert.Equal(50123, InstallationNetwork.ReadPort(Settings));
        var settings = JsonNode.Parse(File.ReadAllText(Settings))!.AsObject();
        Assert.Equal(4, settings["Revision"]!.GetValue<int>());
        Assert.Equal("Salon", settings["Computers"]![0]!["Name"]!.GetValue<string>());
        AppearancePreference.Save(Settings, false);
        Assert.False(AppearancePreference.Read(Settings));
        // No temporary or backup file is left beside settings.json.
        Assert.Single(Directory.GetFiles(root));
    }

    [Fact]
    public void UnreadableSettingsReadAsLightAndAreNeverOverwritten()
    {
        // A missing file reads as false, and so does an unparseable one.
        Assert.False(AppearancePreference.Read(Settings));
        File.WriteAllText(Settings, "{ pas du JSON");

        Assert.False(AppearancePreference.Read(Settings));
        // Save lets the JSON error propagate and leaves the broken content untouched.
        Assert.ThrowsAny<JsonException>(() => AppearancePreference.Save(Settings, true));
        Assert.Equal("{ pas du JSON", File.ReadAllText(Settings));
    }

    [Fact]
    public void PortIsTheDefaultWithoutSettingsAndAnInvalidOneIsRefused()
    {
        // With no file the default port 48732 is returned. 65536 is one past the highest TCP port,
        // and schema version 2 is refused even with a valid port.
        Assert.Equal(48732, InstallationNetwork.ReadPort(Settings));
        File.WriteAllText(Settings, """{"Port":65536}""");
        Assert.Throws<InvalidDataException>(() => InstallationNetwork.ReadPort(Settings));
        File.WriteAllText(Settings, """{"SchemaVersion":2,"Port":50123}""");
        Assert.Throws<InvalidDataException>(() => InstallationNetwork.ReadPort(Settings));
    }

    [Fact]
    public void AccountPortIsReadOnlyFromACompletePreparationOfThisApplication()
    {
        var application = Path.Combine(InstallationLayout.MachineVersion("1.2.0.0"), "app", "Sysatia.exe");
        Assert.Equal(50123, AccountNetworkEndpoint.Resolve(Path.Combine(root, "Sysatia.exe"), null, 50123));
        // An uppercased copy of the recorded application path is accepted, so paths compare
        // without case. The port text must be canonical, so a leading zero is refused, and the
        // phase must be NetworkPrepared.
        Assert.Equal(48732, AccountNetworkEndpoint.Validate("1", "NetworkPrepared", application.ToUpperInvariant(), "48732", application));
        Assert.Throws<IOException>(() => AccountNetworkEndpoint.Validate("1", "NetworkPrepared", application, "048732", application));
        Assert.Throws<IOException>(() => AccountNetworkEndpoint.Validate("1", "Preparing", application, "48732", application));
    }

    [Fact]
    public void ConsentTellsAcceptedTermsFromAcceptedCertificate()
    {
        var store = new InstallationConsentStore(Settings);
        var certificate = new string('C', 64);
        // Read returns terms accepted and certificate accepted, in that order, for a family, a
        // terms digest and a certificate digest.
        Assert.Equal((false, false), store.Read("Famille", DistributionTerms.Digest(), certificate));

        store.Remember("Famille", DistributionTerms.Digest(), certificate);

        Assert.Equal((true, true), store.Read("Famille", DistributionTerms.Digest(), certificate));
        // Another certificate keeps terms consent, other terms keep certificate consent, and
        // another family name has neither.
        Assert.Equal((true, false), store.Read("Famille", DistributionTerms.Digest(), new string('D', 64)));
        Assert.Equal((false, true), store.Read("Famille", new string('E', 64), certificate));
        Assert.Equal((false, false), store.Read("Autre", DistributionTerms.Digest(), certificate));
        // The lowercased form of the same terms digest is refused.
        Assert.Throws<ArgumentException>(() => store.Remember("Famille", DistributionTerms.Digest().ToLowerInvariant(), certificate));
    }

    [Fact]
    public void CertificateResultsNeedConfirmationOnlyWhileTheCertificateStaysUnresolved()
    {
        var request = Guid.NewGuid().ToString("N");
        var unconfirmed = new CertificateRetirementPlan(request, new(CertificateRemovalStatus.ConfirmationRequired));
        var failed = new CertificateRetirementPlan(request, new(CertificateRemovalStatus.Failed));
        var kept = new CertificateRetirementPlan(request, new(CertificateRemovalStatus.PreservedInventoryUnknown));

        // ConfirmationRequired and Failed both need confirmation and stay unresolved, while
        // PreservedInventoryUnknown counts as resolved. A Skipped result fails validation.
        Assert.True(unconfirmed.NeedsConfirmation && !unconfirmed.Resolved);
        Assert.True(failed.NeedsConfirmation && !failed.Resolved);
        Assert.True(kept.Resolved && !kept.NeedsConfirmation);
        Assert.Throws<IOException>(() => new CertificateRetirementPlan(request, new(CertificateRemovalStatus.Skipped)).Validate());
    }
}
