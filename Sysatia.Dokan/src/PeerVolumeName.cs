/*
 * Turns a 64-hex-digit fingerprint into "\Sysatia\" followed by its 32 bytes in unpadded base32.
 * 256 bits give 51 full five-bit characters plus one leftover bit, which the last step shifts left
 * four places, so the name always has 52 characters after the prefix.
 */
namespace Sysatia.Dokan;

public static class PeerVolumeName
{
    public static string ForFingerprint(string fingerprint)
    {
        if (fingerprint.Length != 64 || !fingerprint.All(char.IsAsciiHexDigit))
            throw new ArgumentException("Empreinte de PC invalide.", nameof(fingerprint));
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var output = new System.Text.StringBuilder(@"\Sysatia\");
        var buffer = 0;
        var bits = 0;
        foreach (var b in Convert.FromHexString(fingerprint))
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                output.Append(alphabet[(buffer >> bits) & 31]);
            }
            buffer &= (1 << bits) - 1;
        }
        if (bits > 0) output.Append(alphabet[(buffer << (5 - bits)) & 31]);
        return output.ToString();
    }
}
