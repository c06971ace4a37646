/*
 * Fixed package identities for the laboratory and product channels, with checks that a manifest
 * matches the channel it declares and that two manifests belong to the same channel.
 */
namespace Sysatia.Installation;

public static class ReleaseIdentity
{
    public const string PackageName = "Sysatia.Desktop";
    public const string LaboratoryPublisher = "CN=Sysatia Laboratory";
    public const string LaboratoryFamily = "Sysatia.Desktop_xpa1j3kvf18x6";
    public const string ProductPublisher = "CN=Frérèche";
    public const string ProductFamily = "Sysatia.Desktop_tr8tyty5r1v8p";
    public const string ProductDisplayName = "Frérèche";

    /// <summary>
    /// LaboratoryOnly selects the expected publisher and family. Product builds also need a
    /// 40-hex-digit certificate thumbprint and machine network protocol 1, 2 or 3; laboratory
    /// builds skip both.
    /// </summary>
    internal static void Validate(PayloadManifest manifest)
    {
        var publisher = manifest.LaboratoryOnly ? LaboratoryPublisher : ProductPublisher;
        var family = manifest.LaboratoryOnly ? LaboratoryFamily : ProductFamily;
        if (manifest.PackageName != PackageName || manifest.Publisher != publisher || manifest.PackageFamilyName != family)
        {
            throw new InvalidDataException("L'identité de cette fabrication ne correspond pas à son canal de distribution.");
        }
        if (!manifest.LaboratoryOnly &&
            (manifest.CertificateThumbprint is not { Length: 40 } thumbprint ||
             !thumbprint.All(char.IsAsciiHexDigit)))
        {
            throw new InvalidDataException("Le certificat de cette fabrication n'est pas identifié.");
        }
        if (!manifest.LaboratoryOnly &&
            manifest.MachineNetworkProtocol is not (1 or 2 or 3))
        {
            throw new InvalidDataException("Cette fabrication nécessite le protocole réseau explicite.");
        }
    }

    /// <summary>
    /// Compares the two manifests with each other rather than with the constants, so laboratory and
    /// product releases can never be mixed in one history.
    /// </summary>
    internal static void RequireSameChannel(PayloadManifest current, PayloadManifest previous)
    {
        if (current.LaboratoryOnly != previous.LaboratoryOnly ||
            current.PackageName != previous.PackageName ||
            current.Publisher != previous.Publisher ||
            current.PackageFamilyName != previous.PackageFamilyName)
        {
            throw new InvalidDataException("Les versions de laboratoire et de distribution ne peuvent pas être mélangées. L'installation existante est conservée.");
        }
    }
}
