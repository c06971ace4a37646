/*
 * Reads the public key embedded as a manifest resource into a byte array and builds the catalogue
 * verifier from it, throwing InvalidDataException when the build carries no key.
 */
using System.IO;
using Sysatia.Installation.Updates;

namespace Sysatia.Desktop;

internal static class UpdateTrust
{
    internal static UpdateCatalogueVerifier CreateVerifier()
    {
        using Stream? stream = typeof(UpdateTrust).Assembly.GetManifestResourceStream("Sysatia.UpdatePublicKey.der")
            ?? throw new InvalidDataException("Cette fabrication ne contient pas de clé de mise à jour.");
        using MemoryStream copy = new();
        stream.CopyTo(copy);
        return new UpdateCatalogueVerifier(copy.ToArray());
    }
}
