/*
 * Tests how the client checks a helper's replies. Request identifiers must be GUIDs in the "N"
 * form. Dokany removal receipts must agree with their status, codes, request and protocol.
 * Certificate removal receipts must name the requested certificate. Reply builds a JSON-lines
 * stream led by a context line for a fixed account and local app data path, then parses it and
 * applies an exit code. Removing wraps such a reply in a WindowsInstallationSystem, so
 * RemoveDokany and RemoveCertificate run against a reply the test chose.
 */
using System.Text;
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

public sealed class MachineClientTests
{
    /// <summary>
    /// Reply writes these into the context line and passes the same values to MachineReply.Read as
    /// the account and path it expects.
    /// </summary>
    internal const string Owner = "S-1-5-21-1000-2000-3000-1001";
    internal const string LocalAppData = @"C:\Users\test\AppData\Local";
    private const string Version = "1.4.0.0";
    /// <summary>
    /// Created once when the class is first used; the "N" format gives 32 lowercase hex digits, the
    /// form RequireDokanyRequest accepts.
    /// </summary>
    private static readonly string Request = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Sixty-four characters, the length of a SHA-256 digest in hex.
    /// </summary>
    private static readonly string Certificate = new('A', 64);

    /// <summary>
    /// A helper's reply as the client reads it: JSON lines after the context of the account that
    /// started it.
    /// </summary>
    internal static async Task<MachineResult> Reply(int exitCode, params string[] lines)
    {
        // Backslashes are doubled so the JSON string decodes back to the original path. Every
        // line, the last included, ends with a newline.
        string text = $"{{\"Phase\":\"context\",\"OwnerSid\":\"{Owner}\",\"LocalAppData\":\"{LocalAppData.Replace(@"\", @"\\")}\"}}\n"
            + string.Join("\n", lines) + "\n";
        using MemoryStream stream = new(Encoding.UTF8.GetBytes(text));
        // Finish applies the helper's exit code to the parsed lines, which lets a test pair a
        // receipt with a contradictory exit code.
        return (await MachineReply.Read(stream, Owner, LocalAppData)).Finish(exitCode);
    }

    /// <summary>
    /// Builds a complete-phase RemoveDokany receipt whose Code equals the exit code, so status,
    /// installer code and request vary independently.
    /// </summary>
    private static Task<MachineResult> Receipt(int exitCode, string status, int installerCode, string request) => Reply(exitCode,
        $"{{\"Phase\":\"complete\",\"Code\":{exitCode},\"Operation\":\"RemoveDokany\",\"Version\":\"{Version}\",\"Request\":\"{request}\",\"Status\":\"{status}\",\"InstallerCode\":{installerCode}}}");

    /// <summary>
    /// The delegate ignores helper, hash, operation and request and returns the supplied reply as
    /// is, so any mismatch must be caught by the client's own checks.
    /// </summary>
    private static WindowsInstallationSystem Removing(Func<Task<MachineResult>> reply) =>
        new(null, (helper, hash, operation, request) => reply());

    [Fact]
    public void RequestsMustBeCanonicalGuids()
    {
        MachineClient.RequireDokanyRequest(Request);
        // Each rejected form differs from the canonical one: uppercase digits, braces, the empty
        // GUID, and a trailing space.
        foreach (string bad in new[] { Request.ToUpperInvariant(), Guid.NewGuid().ToString("B"), Guid.Empty.ToString("N"), Request + " " })
            Assert.Throws<ArgumentException>(() => MachineClient.RequireDokanyRequest(bad));
    }

    [Fact]
    public void DokanyReceiptCodesMustMatchTheStatus()
    {
        // Accepted cases: Removed with both codes 0, RestartRequired with both 3010, and Failed
        // with 1603 and 0. Refused cases: Removed with 3010, AcceptedRestartRequired with 3010 and
        // 0, Failed with both 0, and an undefined enum value.
        Assert.True(MachineClient.IsDokanyReceiptConsistent(DokanyRemovalStatus.Removed, 0, 0));
        Assert.True(MachineClient.IsDokanyReceiptConsistent(DokanyRemovalStatus.RestartRequired, 3010, 3010));
        Assert.True(MachineClient.IsDokanyReceiptConsistent(DokanyRemovalStatus.Failed, 1603, 0));
        Assert.False(MachineClient.IsDokanyReceiptConsistent(DokanyRemovalStatus.Removed, 3010, 0));
        Assert.False(MachineClient.IsDokanyReceiptConsistent(DokanyRemovalStatus.AcceptedRestartRequired, 3010, 0));
        Assert.False(MachineClient.IsDokanyReceiptConsistent(DokanyRemovalStatus.Failed, 0, 0));
        Assert.False(MachineClient.IsDokanyReceiptConsistent((DokanyRemovalStatus)42, 0, 0));
    }

    [Fact]
    public void FirstRemovalProtocolKnowsNoAcceptedRestart()
    {
        // AcceptedRestartRequired is allowed under protocol 2 but refused under protocol 1.
        // Protocol 3 is refused even for a plain Removed result.
        DokanyRemovalResult accepted = new(DokanyRemovalStatus.AcceptedRestartRequired, 3010);
        MachineClient.RequireDokanyResultProtocol(accepted, 2);
        Assert.Throws<IOException>(() => MachineClient.RequireDokanyResultProtocol(accepted, 1));
        Assert.Throws<IOException>(() => MachineClient.RequireDokanyResultProtocol(new(DokanyRemovalStatus.Removed, 0), 3));
    }

    [Fact]
    public async Task DokanyRemovalRefusesAReceiptThatDoesNotFit()
    {
        // A restart status from a helper that exited with 0, then a receipt for another request.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Removing(() => Receipt(0, "RestartRequired", 3010, Request)).RemoveDokany("helper.exe", Certificate, Version, Request, 1));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Removing(() => Receipt(0, "Removed", 0, Guid.NewGuid().ToString("N"))).RemoveDokany("helper.exe", Certificate, Version, Request, 1));
    }

    [Fact]
    public async Task CertificateRemovalRefusesAReceiptForAnotherCertificate()
    {
        // Builds a RemoveCertificate receipt naming the given certificate digest, with everything
        // else matching the request.
        Task<MachineResult> For(string certificate) => Reply(0,
            $"{{\"Phase\":\"complete\",\"Code\":0,\"Operation\":\"RemoveCertificate\",\"Version\":\"{Version}\",\"Request\":\"{Request}\",\"Certificate\":\"{certificate}\",\"Status\":\"Removed\"}}");

        // The receipt names the digest in lowercase against an uppercase request and is still
        // accepted, so the comparison ignores case. A different digest throws.
        CertificateRemovalResult removed = await Removing(() => For(Certificate.ToLowerInvariant()))
            .RemoveCertificate("helper.exe", Certificate, Version, Certificate, Request);
        Assert.Equal(CertificateRemovalStatus.Removed, removed.Status);
        await Assert.ThrowsAsync<InvalidDataException>(() => Removing(() => For(new string('B', 64)))
            .RemoveCertificate("helper.exe", Certificate, Version, Certificate, Request));
    }
}
