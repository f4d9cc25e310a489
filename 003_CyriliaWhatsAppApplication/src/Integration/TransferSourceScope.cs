/*
 * Builds a cursor code scoped to one source identity and variant pair.
 */
using System.Text;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Integration;

public static class TransferSourceScope
{
    public static string CursorCode(string sourceCode, string sourceIdentity, string sourceVariant)
    {
        byte[] hash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(sourceIdentity + "|" + sourceVariant));
        // The 32-byte hash becomes 64 uppercase hex characters after "sourceCode:".
        return sourceCode + ":" + Convert.ToHexString(hash);
    }
}
