/*
 * Turns a recipient string into a chat address. Input is trimmed first, and any value already
 * containing '@' is returned as is. Otherwise groups get "@g.us", and private recipients get
 * "@c.us" after their digits are normalized toward a 12-digit "9677…" form. Input matching none of
 * the accepted digit patterns keeps its trimmed text and still gets the suffix.
 */
using System;
using System.Text;

namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    public static class ProviderChatAddress
    {
        public static string Normalize(string value, ProviderRecipientKind kind)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Recipient is required.", "value");
            }

            var candidate = value.Trim();
            // The '@' check runs before the kind is looked at, so no suffix is added to such a
            // value.
            if (candidate.IndexOf('@') >= 0)
            {
                return candidate;
            }

            return kind == ProviderRecipientKind.Group ? candidate + "@g.us" : NormalizeYemeniPrivateRecipient(candidate) + "@c.us";
        }

        private static string NormalizeYemeniPrivateRecipient(string recipient)
        {
            var digits = new StringBuilder(recipient.Length);
            foreach (var character in recipient)
            {
                if (character >= '0' && character <= '9')
                {
                    digits.Append(character);
                    continue;
                }

                if (character is '+' or '-' or '(' or ')' or '.' || char.IsWhiteSpace(character))
                {
                    continue;
                }

                // Any other character, such as a letter, stops normalization and returns the
                // trimmed input unchanged.
                return recipient;
            }

            var normalized = digits.ToString();
            // "00967712345678" has 14 digits and becomes "967712345678".
            if (normalized.StartsWith("00967", StringComparison.Ordinal) && normalized.Length == 14)
            {
                normalized = normalized.Substring(2);
            }

            if (normalized.StartsWith("9677", StringComparison.Ordinal) && normalized.Length == 12)
            {
                return normalized;
            }

            // "0712345678" becomes "712345678", which the final step turns into "967712345678".
            if (normalized.StartsWith("07", StringComparison.Ordinal) && normalized.Length == 10)
            {
                normalized = normalized.Substring(1);
            }

            // Only nine digits starting with '7' get the "967" prefix. Other shapes return the
            // trimmed input, separators included.
            return normalized.Length == 9 && normalized[0] == '7' ? "967" + normalized : recipient;
        }
    }
}
