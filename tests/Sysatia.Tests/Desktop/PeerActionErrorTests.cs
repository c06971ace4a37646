/*
 * Checks PeerActionError.Describe, which words an exception by its cause and by the computer and
 * folder names it is given. Without a computer name, the exception's own message is returned. With
 * one, a nested authentication failure becomes an identity message, a socket failure becomes a
 * connection message, and an access refusal keeps its message after a fixed heading.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using Sysatia.Desktop;

namespace Sysatia.Tests.Desktop;

public sealed class PeerActionErrorTests
{
    [Fact]
    public void AFailureOnAComputerIsToldByItsCause()
    {
        var identity = new IOException("échec", new AuthenticationException("certificat", new SocketException()));

        Assert.Contains("Dokany est absent", PeerActionError.Describe(new DllNotFoundException(), "Salon"));
        Assert.Equal("échec", PeerActionError.Describe(identity));
        Assert.StartsWith("L’identité de « Salon »", PeerActionError.Describe(identity, "Salon"));
        Assert.StartsWith("Impossible d’ouvrir « Photos » sur « Salon » : la connexion",
            PeerActionError.Describe(new IOException("x", new SocketException()), "Salon", "Photos"));
        Assert.Equal("Impossible d’ouvrir les dossiers de « Salon ».\n\nrefusé",
            PeerActionError.Describe(new UnauthorizedAccessException("refusé"), "Salon"));
    }
}
