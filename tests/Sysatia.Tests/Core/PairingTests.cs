/*
 * Pairs two stores over loopback. The host's PairingService listens and issues an invitation
 * through Invite, and the joiner passes its Code to PairingService.Join. Both sides then report a
 * result with Complete, and each store remembers the other computer. The approval callback
 * receives the joiner as a KnownComputer. A wrong code makes Join throw an IOException, saves
 * nothing on either side and lowers the invitation's AttemptsRemaining.
 */
using System.Net;
using Sysatia.Core;

namespace Sysatia.Tests;

public sealed class PairingTests : IDisposable
{
    private readonly CoreFixture fixture = new();

    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 hostIdentity = CoreFixture.Certificate("host");
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 joinerIdentity = CoreFixture.Certificate("joiner");

    public void Dispose() { hostIdentity.Dispose(); joinerIdentity.Dispose(); fixture.Dispose(); }

    [Fact]
    public async Task TheCodeShownOnOneComputerPairsBothOverLoopback()
    {
        var hostStore = fixture.Store("Hôte", hostIdentity);
        var joinerStore = fixture.Store("Invité", joinerIdentity);
        KnownComputer? asked = null;
        // The callback records the joiner and approves; 48800 is the port the joiner then stores
        // for the host.
        await using var service = new PairingService(hostStore, hostIdentity, (peer, _) => { asked = peer; return Task.FromResult(true); }, 48800);
        service.Start(IPAddress.Loopback, 0);
        // The invitation is disposed when the test ends.
        using var invitation = service.Invite();

        // advertisedFilePort 48900 is what the host stores as the joiner's Port.
        var joined = await PairingService.Join(joinerStore, joinerIdentity, "127.0.0.1", service.Port, invitation.Code, advertisedFilePort: 48900);
        // The host's side finishes through the invitation's Completion, awaited after Join
        // returns.
        var hosted = await invitation.Completion;

        Assert.True(joined.Complete);
        Assert.True(hosted.Complete);
        Assert.Equal("Invité", asked?.Name);
        var host = hostStore.Read();
        var joiner = joinerStore.Read();
        var remembered = Assert.Single(host.Computers);
        Assert.Equal((CoreFixture.Fingerprint(joinerIdentity), 48900), (remembered.Fingerprint, remembered.Port));
        Assert.Equal((CoreFixture.Fingerprint(hostIdentity), 48800, "Hôte"), (joiner.Computers[0].Fingerprint, joiner.Computers[0].Port, joiner.Computers[0].Name));
        // Each side issued an association epoch for the computer it just paired.
        Assert.NotEqual(Guid.Empty, host.AssociationEpochs[remembered.Fingerprint]);
        Assert.NotEqual(Guid.Empty, joiner.AssociationEpochs[joiner.Computers[0].Fingerprint]);
    }

    [Fact]
    public async Task AWrongCodeSavesNothingAndSpendsOneAttempt()
    {
        var hostStore = fixture.Store("Hôte", hostIdentity);
        var joinerStore = fixture.Store("Invité", joinerIdentity);
        await using var service = new PairingService(hostStore, hostIdentity, (_, _) => Task.FromResult(true));
        service.Start(IPAddress.Loopback, 0);
        using var invitation = service.Invite();
        // Adds one to the eight-digit code modulo 100,000,000, so it always differs and keeps
        // eight digits; "99999999" becomes "00000000".
        var wrong = ((int.Parse(invitation.Code) + 1) % 100_000_000).ToString("D8");

        // The host refuses the proof by hanging up before its own proof.
        await Assert.ThrowsAnyAsync<IOException>(() =>
            PairingService.Join(joinerStore, joinerIdentity, "127.0.0.1", service.Port, wrong));

        Assert.Empty(hostStore.Read().Computers);
        Assert.Empty(joinerStore.Read().Computers);
        // The host counts the attempt once the failed proof is resolved.
        for (var wait = 0; invitation.AttemptsRemaining != 4 && wait < 100; wait++) await Task.Delay(20);
        // Four attempts remain after the one failed proof.
        Assert.Equal(4, invitation.AttemptsRemaining);
    }
}
