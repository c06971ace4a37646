using System.Security.Cryptography;
using System.Text;

namespace Sysatia.Installation;

/// <summary>
/// The conditions shown before installation. Their digest is recorded with the consent, so
/// changed terms are shown and accepted again.
/// </summary>
public static class DistributionTerms
{
    /// <summary>
    /// Line endings are normalised, so the same terms give the same digest whatever the checkout.
    /// </summary>
    public static string Read()
    {
        using var stream = typeof(DistributionTerms).Assembly.GetManifestResourceStream("Sysatia.Installation.DistributionTerms.txt")
            ?? throw new InvalidDataException("Les conditions de Frérèche manquent dans cette fabrication.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd().ReplaceLineEndings("\n");
    }

    /// <summary>Uppercase hex SHA-256 of the terms in UTF-8.</summary>
    public static string Digest() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Read())));
}
